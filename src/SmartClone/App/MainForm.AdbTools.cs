/*
 * Drives an Android TV over adb from the main window: screen rotation, restart and power-off,
 * recovery sideload, remote keys and typed text, and app management. Each action copies
 * `_adbSerial` into a local on the UI thread and hands a background lambda to `AdbWork` or
 * `Task.Run`. That lambda runs adb through `RunAdb` (a bool plus output) or `AdbShell` (text with
 * a leading "!" on failure), and returns a message in which a leading "!" marks failure. App
 * actions work on the `AdbApp` stored in the selected list item; `AdbAppsRefresh` builds
 * `_adbAppList` and `AdbAppsFill` filters it into the list view. Actions that change apps refresh
 * both the app list and the launchers when they finish.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Management;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace SmartClone.App;

public partial class MainForm : Form
{
    // .. Android TV: screen rotation ........................................

    // TvSetRot: put the screen in one fixed position (stops automatic rotation).
    private void TvSetRot(int deg)
    {
        if (!AdbCheck()) return;
        // The serial is copied to a local so the background lambda talks to the device chosen now,
        // even if `_adbSerial` changes before the lambda runs.
        string s = _adbSerial;
        AdbWork(() =>
        {
            string o;
            // Auto-rotate goes off first so the fixed user_rotation value below is the one Android
            // uses.
            RunAdb("shell settings put system accelerometer_rotation 0", s, out o);
            // user_rotation stores an index, not degrees, so deg is replaced by its position in
            // `TvDegrees`; a deg that is not in the array gives -1.
            if (!RunAdb("shell settings put system user_rotation " + Array.IndexOf(TvDegrees, deg), s, out o))
                return "!" + o;
            return o;
        }, "Rotation set to " + deg + "°.", ok => TvRefreshRot());
    }

    // TvRotateStep: one 90° step clockwise, and lock it there.
    private void TvRotateStep()
    {
        if (!AdbCheck()) return;
        string s = _adbSerial;
        AdbWork(() =>
        {
            RunAdb("shell settings get system user_rotation", s, out string o);
            // Output that is empty or not a number counts as rotation 0.
            int cur; if (!int.TryParse(o.Trim(), out cur)) cur = 0;
            RunAdb("shell settings put system accelerometer_rotation 0", s, out o);
            // Steps wrap modulo 4: a current value of 3 becomes 0, so four presses bring the
            // screen back to where it started.
            if (!RunAdb("shell settings put system user_rotation " + ((cur + 1) % 4), s, out o))
                return "!" + o;
            return o;
        }, "Rotated 90°.", ok => TvRefreshRot());
    }

    /// <summary>
    /// Only switches auto-rotate off; user_rotation itself is not written here.
    /// </summary>
    private void TvLock()
    {
        if (!AdbCheck()) return;
        string s = _adbSerial;
        AdbWork(() => RunAdb("shell settings put system accelerometer_rotation 0", s, out string o) ? o : "!" + o,
            "Rotation locked (auto-rotate off).",
            ok => TvRefreshRot());
    }

    /// <summary>
    /// Reads user_rotation on a worker thread and shows it in `_adbCur` as degrees via `TvDegrees`;
    /// with no serial the label is left as it was.
    /// </summary>
    private void TvRefreshRot()
    {
        if (_adbSerial == null) return;
        string s = _adbSerial;
        Task.Run(() =>
        {
            bool ok = RunAdb("shell settings get system user_rotation", s, out string o);
            int n;
            // A failed adb call gives null (shown as a dash), while an answer outside 0..3 or not
            // numeric gives "?"; for example an answer of "1" shows as `TvDegrees[1]` followed by
            // "°".
            if (!ok || !int.TryParse(o.Trim(), out n) || n < 0 || n >= 4) return ok ? "?" : null;
            return TvDegrees[n] + "°";
        }).ContinueWith(t => Ui(() =>
            _adbCur.Text = "Current rotation: " + (t.IsFaulted || t.Result == null ? "—" : t.Result)));
    }

    // .. Android TV: restart / power off ...................................
    private void AdbReboot(string mode, string what)
    {
        // An empty mode means a plain restart and skips the dialog; any other mode is named in a
        // confirmation box first.
        if (!AdbCheck() || AdbIsBusy()) return;
        if (mode.Length > 0 &&
            MessageBox.Show(this, "Restart the TV into " + what + "?\n\n" +
                "Over Wi-Fi the connection drops while the TV restarts.",
                "ADB Lab", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        string s = _adbSerial;
        // No confirm box for a plain restart - the TV is about to vanish anyway,
        // so a slow dialog box only makes people press the button twice.
        AdbSay("Restarting the TV…", Theme.Warning);
        // Sends "reboot" or "reboot <mode>" with a 15-second timeout.
        AdbWork(() => RunAdb("reboot" + (mode.Length > 0 ? " " + mode : ""), s, out string o, 15000)
            ? o : "!" + o, "Restart command sent (" + what + ").");
    }

    private void AdbPowerOff()
    {
        if (!AdbCheck() || AdbIsBusy()) return;
        if (MessageBox.Show(this, "Switch the TV off?\n\n" +
            "It has to be switched on again by hand (or with its remote).",
            "ADB Lab", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        string s = _adbSerial;
        // "reboot -p" is the power-off form of reboot, so the TV stays off afterwards.
        AdbWork(() => AdbShell(s, "reboot -p", 15000), "Power-off command sent.");
    }

    // .. Android TV: sideload (recovery) ...................................
    private void AdbSideload()
    {
        // There is no `AdbCheck` here: the target device is found below by its sideload state, not
        // taken from `_adbSerial`.
        if (AdbIsBusy()) return;
        string zip;
        using (var fd = new OpenFileDialog())
        {
            fd.Filter = "Update package (*.zip)|*.zip|All files (*.*)|*.*";
            fd.Title = "Choose the update.zip for this TV";
            if (fd.ShowDialog(this) != DialogResult.OK) return;
            zip = fd.FileName;
        }
        if (MessageBox.Show(this, "Send this update to the TV?\n\n" + Path.GetFileName(zip) + "\n\n" +
            "This FLASHES FIRMWARE. Use only the update made for this exact model - a wrong " +
            "file can leave the TV unable to start. Keep the USB cable connected and the TV " +
            "powered until it finishes.",
            "Sideload update", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

        AdbWithAdb(() =>
        {
            // Busy is set before the work starts and cleared in the completion callback whatever
            // the result, so other busy-checked actions stay blocked while firmware is sent.
            _adbBusy = true;
            AdbSay("Looking for a TV in sideload mode…", Theme.Dim);
            AdbWork(() =>
            {
                RunAdb("devices", null, out string list, 15000);
                string serial = null;
                // The first line of `adb devices` is a header and is skipped; each remaining line
                // is "serial<whitespace>state", so "ABC\tsideload" gives serial ABC, and the first
                // such device wins.
                foreach (string l in list.Replace("\r", "").Split('\n').Skip(1))
                {
                    string[] f = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length >= 2 && f[1] == "sideload") { serial = f[0]; break; }
                }
                if (serial == null)
                    return "!No TV in sideload mode. In recovery choose " +
                        "\"Apply update from ADB\" (or press SIDELOAD MODE), keep the USB cable in, then try again.";
                Ui(() => AdbSay("Sending the update - do NOT unplug or switch off the TV (this takes several minutes)…", Theme.Warning));
                // Sideloading can take minutes, so the timeout here is one hour.
                bool ok = RunAdb("sideload " + WinQuote(zip), serial, out string o, 3600000);
                // Only the last 1500 characters are kept for the log and the error, since that is
                // where the final result appears.
                string tail = o.Length > 1500 ? o.Substring(o.Length - 1500) : o;
                AdbPrint("── SIDELOAD " + Path.GetFileName(zip) + " ──\n" + tail);
                return ok ? "Follow the TV screen to finish." : "!" + tail;
            }, "Update sent.", ok => _adbBusy = false);
        });
    }

    // .. Android TV: remote control ........................................
    private void AdbKey(int code)
    {
        if (!AdbCheck()) return;
        string s = _adbSerial;
        // Fire-and-forget: nothing is shown on success, and only a "!"-prefixed result is reported
        // as an error.
        Task.Run(() => AdbShell(s, "input keyevent " + code, 15000))
            .ContinueWith(t => Ui(() => { if (t.Result.StartsWith("!")) AdbSay("Error: " + t.Result.Substring(1), Theme.Error); }));
    }

    // Type text on the TV. `input text` takes it as shell words, so quote it
    // and turn spaces into %s; only plain text is accepted.
    private void AdbType()
    {
        if (!AdbCheck()) return;
        string t = _adbText.Text;
        if (t.Length == 0) return;
        var sb = new StringBuilder();
        // Spaces become %s, which `input text` reads as a space; a single quote becomes '\'' to
        // close, escape and reopen the shell quoting. Any character outside printable ASCII
        // (32..126) is silently dropped, so "it's on" is sent as 'it'\''s%son'.
        foreach (char c in t)
        {
            if (c == ' ') sb.Append("%s");
            else if (c == '\'') sb.Append(@"'\''");
            else if (c >= 32 && c < 127) sb.Append(c);
        }
        // Warns when nothing typeable remains after filtering, for example when the text is only
        // non-ASCII letters.
        if (sb.Length == 0) { AdbSay("Only plain English letters, digits and symbols can be typed.", Theme.Warning); return; }
        string s = _adbSerial;
        // The text box is cleared only when the command succeeded, so failed text can be retried.
        AdbWork(() => AdbShell(s, "input text '" + sb + "'", 15000), "Text typed on the TV.", ok => { if (ok) _adbText.Clear(); });
    }

    // .. Android TV: applications ..........................................
    // Apps are pm packages; status comes from further listings: -d for disabled
    // apps and -u, which includes uninstalled system apps.
    private void AdbAppsRefresh()
    {
        if (!AdbCheck()) return;
        string s = _adbSerial;
        AdbSay("Reading the app list…", Theme.Dim);
        Task.Run(() =>
        {
            // Runs `pm list packages` with one flag, strips the 8-character "package:" prefix and
            // keeps only names that pass `SafePkg`; "!" output throws, which faults the whole
            // task.
            Func<string, HashSet<string>> list = flag =>
            {
                string o = AdbShell(s, "pm list packages" + flag, 60000);
                if (o.StartsWith("!")) throw new InvalidOperationException(o.Substring(1));
                return new HashSet<string>(o.Replace("\r", "").Split('\n')
                    .Select(l => l.Trim()).Where(l => l.StartsWith("package:")).Select(l => l.Substring(8))
                    .Where(SafePkg));
            };
            // -3 lists third-party apps, -s system apps, and -d disabled ones; these three must
            // succeed or the refresh fails.
            HashSet<string> user = list(" -3"), sys = list(" -s"), dis = list(" -d");
            HashSet<string> all = null;
            // A failing -u listing is tolerated: `all` stays null and no "removed for user"
            // entries are added.
            try { all = list(" -u"); } catch (InvalidOperationException) { } // older Android
            // An app counts as system purely by its presence in the -s set, and as disabled by its
            // presence in -d.
            var apps = user.Concat(sys).Distinct()
                .Select(p => new AdbApp { Pkg = p, System = sys.Contains(p), Disabled = dis.Contains(p) }).ToList();
            // Packages that -u reports but that are in neither the user nor the system set are
            // uninstalled for the user; they are added as removed system apps with Disabled left
            // false.
            if (all != null) // apps removed for the user
                apps.AddRange(all.Where(p => !user.Contains(p) && !sys.Contains(p))
                    .Select(p => new AdbApp { Pkg = p, System = true, Removed = true }));
            // Ordinal sorting keeps the order stable and independent of culture.
            return apps.OrderBy(a => a.Pkg, StringComparer.Ordinal).ToList();
        }).ContinueWith(t => Ui(() =>
        {
            // On failure the old `_adbAppList` and list view stay as they were.
            if (t.IsFaulted) { AdbSay("Error: " + t.Exception.GetBaseException().Message, Theme.Error); return; }
            _adbAppList = t.Result;
            AdbAppsFill();
            AdbSay("Apps: " + _adbAppList.Count(a => !a.System) + " user, " +
                _adbAppList.Count(a => a.System && !a.Removed) + " system, " +
                _adbAppList.Count(a => a.Disabled) + " disabled, " +
                _adbAppList.Count(a => a.Removed) + " removed for user.", Theme.Success);
        }));
    }

    private void AdbAppsFill()
    {
        // No selection or an unknown entry falls through to the last branch, which shows user apps
        // only; "All apps" still hides removed ones.
        string k = _adbAppKind.SelectedItem as string ?? "";
        string f = _adbAppFind.Text.Trim().ToLowerInvariant();
        _adbApps.BeginUpdate();
        _adbApps.Items.Clear();
        foreach (AdbApp a in _adbAppList)
        {
            bool show = k == "All apps" ? !a.Removed
                : k == "System apps" ? a.System && !a.Removed
                : k == "Disabled apps" ? a.Disabled
                : k == "Removed for user" ? a.Removed
                : !a.System;
            if (!show) continue;
            // The search is a case-insensitive substring match on the package name; an empty box
            // matches everything.
            if (f.Length > 0 && !a.Pkg.ToLowerInvariant().Contains(f)) continue;
            // Removed takes precedence over disabled, which takes precedence over enabled.
            string status = a.Removed ? "removed" : a.Disabled ? "disabled" : "enabled";
            _adbApps.Items.Add(new ListViewItem(new[] { a.Pkg, a.System ? "system" : "user", status })
            { Tag = a, ForeColor = a.Removed || a.Disabled ? Theme.Warning : Theme.Fg });
        }
        _adbApps.EndUpdate();
    }

    /// <summary>
    /// Returns null, after a warning where needed, when no device is ready or nothing is selected;
    /// with several rows selected, only the first is used.
    /// </summary>
    private AdbApp AdbSelApp()
    {
        if (!AdbCheck()) return null;
        if (_adbApps.SelectedItems.Count == 0)
        {
            AdbSay("Select an app in the list first.", Theme.Warning);
            return null;
        }
        return (AdbApp)_adbApps.SelectedItems[0].Tag;
    }

    private bool AdbRefuseCritical(AdbApp a)
    {
        // Membership is an exact match on the package name in `AdbCritical`.
        if (!AdbCritical.Contains(a.Pkg)) return false;
        MessageBox.Show(this, a.Pkg + " is a core part of Android. Removing or disabling it stops " +
            "the TV from working, so ADB Lab does not do it.", "ADB Lab", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return true;
    }

    // Reason an `adb install` failed, in plain words (Android prints error codes).
    private static string AdbInstallHint(string o)
    {
        if (o.Contains("VERSION_DOWNGRADE"))
            return "a newer version is already on the TV - uninstall it first";
        if (o.Contains("UPDATE_INCOMPATIBLE") || o.Contains("INCONSISTENT_CERTIFICATES"))
            return "the app on the TV is signed differently - uninstall it first";
        if (o.Contains("INSUFFICIENT_STORAGE"))
            return "not enough free space on the TV";
        if (o.Contains("NO_MATCHING_ABIS"))
            return "made for another processor type (arm / arm64 / x86)";
        if (o.Contains("OLDER_SDK"))
            return "needs a newer Android version than the TV has";
        if (o.Contains("TEST_ONLY"))
            return "test-only build";
        if (o.Contains("PARSE_FAILED") || o.Contains("INVALID_APK"))
            return "not a valid APK (split APK bundles need all parts)";
        Match m = Regex.Match(o, @"Failure \[([^\]]+)\]");
        return m.Success ? m.Groups[1].Value : (o.Length > 160 ? o.Substring(0, 160) : o);
    }

    // Install one or more APK files. `adb install -r` keeps existing data when
    // the app is already there; version problems are reported per file.
    private void AdbInstall()
    {
        if (!AdbCheck() || AdbIsBusy()) return;
        string[] files;
        using (var fd = new OpenFileDialog())
        {
            fd.Filter = "Android app (*.apk)|*.apk";
            fd.Multiselect = true;
            fd.Title = "Choose the APK file(s) to install";
            if (fd.ShowDialog(this) != DialogResult.OK) return;
            files = fd.FileNames;
        }
        string s = _adbSerial;
        _adbBusy = true;
        AdbSay("Installing " + files.Length + " app(s)…", Theme.Dim);
        AdbWork(() =>
        {
            var problems = new List<string>();
            int ok = 0;
            // Files are installed one after another, and a failure does not stop the remaining
            // ones.
            foreach (string f in files)
            {
                string name = Path.GetFileName(f);
                Ui(() => AdbSay("Installing " + name + "…", Theme.Dim));
                string o;
                // Success needs both a good adb result and "Success" in the output; each file gets
                // 10 minutes.
                if (RunAdb("install -r " + WinQuote(f), s, out o, 600000) && o.Contains("Success")) ok++;
                else problems.Add(name + ": " + AdbInstallHint(o));
                AdbPrint("── INSTALL " + name + " ──\n" + o);
            }
            if (problems.Count == 0) return ok + " app(s) installed.";
            // A partial result still counts as failure: 2 of 3 succeeding gives "!2 installed,
            // x.apk: <hint>".
            return "!" + (ok > 0 ? ok + " installed, " : "") + string.Join("; ", problems);
        }, "Install finished.", ok => { _adbBusy = false; AdbAppsRefresh(); AdbLaunchersRefresh(); });
    }

    private void AdbUninstall()
    {
        AdbApp a = AdbSelApp();
        if (a == null || AdbRefuseCritical(a) || AdbIsBusy()) return;
        if (a.Removed)
        {
            AdbSay(a.Pkg + " is already removed - use RESTORE to bring it back.", Theme.Warning);
            return;
        }
        string msg = a.System
            ? "Remove the system app\n\n" + a.Pkg + "\n\nfor the TV user?\n\nAndroid keeps a copy, so it can " +
              "come back with RESTORE (list: Removed for user). Removing the wrong system app can break the TV."
            : "Uninstall\n\n" + a.Pkg + "\n\nand delete all its data?";
        if (MessageBox.Show(this, msg, "Uninstall app", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        string s = _adbSerial;
        AdbWork(() =>
        {
            string o;
            // User apps go through `adb uninstall`, which deletes their data. System apps use `pm
            // uninstall -k --user 0`, which keeps the data and removes the app only for user 0, so
            // `install-existing` can bring it back.
            if (!a.System)
                return RunAdb("uninstall " + a.Pkg, s, out o, 60000) && o.Contains("Success") ? o : "!" + o;
            return AdbShell(s, "pm uninstall -k --user 0 " + a.Pkg, 60000);
        }, "Uninstalled " + a.Pkg + ".", ok => { AdbAppsRefresh(); AdbLaunchersRefresh(); });
    }

    private void AdbDisableApp()
    {
        AdbApp a = AdbSelApp();
        if (a == null || AdbRefuseCritical(a)) return;
        if (a.Disabled || a.Removed)
        {
            AdbSay(a.Pkg + " is already " + (a.Removed ? "removed." : "disabled."), Theme.Warning);
            return;
        }
        if (MessageBox.Show(this, "Disable\n\n" + a.Pkg + "\n\nIt stops and disappears until you ENABLE it again." +
            (a.System ? "\n\nThis is a system app - disabling the wrong one can stop parts of the TV from working." : ""),
            "Disable app", MessageBoxButtons.OKCancel, a.System ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.OK)
            return;
        string s = _adbSerial;
        // disable-user acts for user 0 only; `pm enable` in `AdbEnableApp` reverses it.
        AdbWork(() => AdbShell(s, "pm disable-user --user 0 " + a.Pkg, 15000), "Disabled " + a.Pkg + ".",
            ok => { AdbAppsRefresh(); AdbLaunchersRefresh(); });
    }

    private void AdbEnableApp()
    {
        AdbApp a = AdbSelApp();
        if (a == null) return;
        if (a.Removed)
        {
            AdbSay(a.Pkg + " is removed for the user - use RESTORE.", Theme.Warning);
            return;
        }
        string s = _adbSerial;
        AdbWork(() => AdbShell(s, "pm enable " + a.Pkg, 15000), "Enabled " + a.Pkg + ".",
            ok => { AdbAppsRefresh(); AdbLaunchersRefresh(); });
    }

    private void AdbRestoreApp()
    {
        AdbApp a = AdbSelApp();
        if (a == null) return;
        if (!a.Removed)
        {
            AdbSay("RESTORE is for system apps removed for the user (list: Removed for user).", Theme.Warning);
            return;
        }
        string s = _adbSerial;
        // install-existing reinstates, for the user, a package the system still holds; this is the
        // counterpart of the system-app removal above.
        AdbWork(() => AdbShell(s, "cmd package install-existing " + a.Pkg, 15000), "Restored " + a.Pkg + ".",
            ok => { AdbAppsRefresh(); AdbLaunchersRefresh(); });
    }

    private void AdbForceStop()
    {
        AdbApp a = AdbSelApp();
        if (a == null) return;
        string s = _adbSerial;
        AdbWork(() => AdbShell(s, "am force-stop " + a.Pkg, 15000), "Stopped " + a.Pkg + ".");
    }

    private void AdbClearData()
    {
        AdbApp a = AdbSelApp();
        if (a == null || AdbRefuseCritical(a)) return;
        if (MessageBox.Show(this, "Delete ALL data of\n\n" + a.Pkg + "\n\n(logins, settings, downloads)? " +
            "The app starts like new.", "Clear app data", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        string s = _adbSerial;
        AdbWork(() => AdbShell(s, "pm clear " + a.Pkg, 60000), "Data cleared: " + a.Pkg + ".");
    }

    private void AdbOpenApp()
    {
        AdbApp a = AdbSelApp();
        if (a == null) return;
        string s = _adbSerial;
        AdbWork(() =>
        {
            // The standard launcher category is tried first, then the Android TV leanback one;
            // monkey sends a single event to start the app.
            foreach (string cat in new[] { "android.intent.category.LAUNCHER", "android.intent.category.LEANBACK_LAUNCHER" })
            {
                string o = AdbShell(s, "monkey -p " + a.Pkg + " -c " + cat + " 1", 15000);
                // Success is judged only by the absence of an error marker or monkey's failure
                // texts in the output.
                if (!o.StartsWith("!") && !o.Contains("No activities found") && !o.Contains("aborted")) return null;
            }
            return "!" + a.Pkg + " has no screen to open.";
        }, "Opened " + a.Pkg + ".");
    }

    private void AdbAppInfo()
    {
        AdbApp a = AdbSelApp();
        if (a == null) return;
        string s = _adbSerial;
        Task.Run(() =>
        {
            // grep runs on the TV inside the same shell command, so only the version, install-time
            // and target-SDK lines come back.
            string ver = AdbShell(s, "dumpsys package " + a.Pkg + " | grep -e versionName -e versionCode " +
                "-e firstInstallTime -e lastUpdateTime -e targetSdk", 15000);
            string path = AdbShell(s, "pm path " + a.Pkg, 15000);
            return "── " + a.Pkg + " (" + (a.System ? "system" : "user") + ", " +
                (a.Removed ? "removed" : a.Disabled ? "disabled" : "enabled") + ") ──\n" +
                string.Join("\n", ver.TrimStart('!').Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Distinct()) + "\n" +
                path.TrimStart('!');
        }).ContinueWith(t => AdbPrint(t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result));
    }

    // Pull an installed app's APK off the TV.
    private void AdbSaveApk()
    {
        AdbApp a = AdbSelApp();
        if (a == null) return;
        string dest;
        using (var fd = new SaveFileDialog())
        {
            fd.Filter = "Android app (*.apk)|*.apk";
            fd.FileName = a.Pkg + ".apk";
            fd.Title = "Save the app's APK";
            if (fd.ShowDialog(this) != DialogResult.OK) return;
            dest = fd.FileName;
        }
        string s = _adbSerial;
        AdbWork(() =>
        {
            // `pm path` prints one "package:" line per APK file of the app.
            string o = AdbShell(s, "pm path " + a.Pkg, 15000);
            if (o.StartsWith("!")) return o;
            var paths = o.Replace("\r", "").Split('\n').Select(l => l.Trim())
                .Where(l => l.StartsWith("package:")).Select(l => l.Substring(8)).ToList();
            if (paths.Count == 0) return "!No APK found for " + a.Pkg + ".";
            string pu;
            // Success needs both a good adb result and the file actually being present at dest;
            // only the first listed path is pulled.
            if (!RunAdb("pull " + WinQuote(paths[0]) + " " + WinQuote(dest), s, out pu, 300000) || !File.Exists(dest))
                return "!" + pu;
            // The returned file name follows the "APK saved:" message; split apps add a note that
            // only the base was saved.
            return Path.GetFileName(dest) + (paths.Count > 1
                ? "  (this app is split into " + paths.Count + " APKs - only the base was saved)" : "");
        }, "APK saved:");
    }
}
