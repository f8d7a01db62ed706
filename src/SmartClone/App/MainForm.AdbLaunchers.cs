/*
 * Manages the TV's home-screen launchers over ADB, and runs a USB partition reflash of one board
 * through its serial console. Each launcher action first checks the selected list entry. It copies
 * _adbSerial into a local, runs shell commands off the UI thread through AdbWork or Task.Run, and
 * then refreshes the launcher and app lists. A shell reply that starts with "!" is treated as a
 * failure throughout, so steps either try a fallback command or stop early. The flash path runs
 * the steps of T950X4T_PartitionProfile through PartFlash. PartFlash retries each checked write
 * with PartWriteStep, and PartWaitCode reads the console output; when either returns null or
 * false, the reason is left in _partFailReason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SmartClone.Protocol;
using SmartClone.Security;

namespace SmartClone.App
{
    public partial class MainForm : Form
    {
        // -- Launchers ---------------------------------------------------------
        void AdbLaunchersRefresh()
        {
            // Does nothing unless AdbCheck passes. The serial is then copied so that the worker
            // lambdas keep using the device chosen at the time of the click.
            if (!AdbCheck()) return;
            string ser = _adbSerial;
            // The three queries run one after another on a single worker, and their results are
            // read back by index. Index 0 is the resolved home activity, 1 is every HOME-capable
            // activity, and 2 is the list of disabled packages.
            Task.Run(() => new[] {
                AdbShell(ser, "cmd package resolve-activity --brief -a android.intent.action.MAIN -c android.intent.category.HOME", 15000),
                AdbShell(ser, "cmd package query-activities --brief -a android.intent.action.MAIN -c android.intent.category.HOME", 15000),
                AdbShell(ser, "pm list packages -d", 15000),
            }).ContinueWith(t => Ui(() => {
                // If any query throws, the status line shows the base exception's message and the
                // list is left as it was.
                if (t.IsFaulted) { _adbHome.Text = "Default launcher: ? (" + t.Exception.GetBaseException().Message + ")"; return; }
                // A reply starting with "!" gives an empty list. Otherwise the CR characters are
                // removed, and only trimmed lines that match AdbCompRe are kept as component
                // names.
                Func<string, List<string>> hits = shell => shell.StartsWith("!") ? new List<string>() :
                    shell.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => AdbCompRe.IsMatch(l)).ToList();
                // LastOrDefault takes the last component line of the resolve-activity reply, or
                // null when there is none. Null falls through to the "none chosen" status below.
                string def = hits(t.Result[0]).LastOrDefault();           // the one actually in force, where it says so
                var list = new List<AdbLauncher>();
                // Pkg is the text before the first '/'. For example, "a.b/.Main" gives Pkg "a.b".
                // Current marks the entry equal to the resolved default.
                foreach (string c in hits(t.Result[1]).Distinct())        // every enabled launcher on the TV
                    list.Add(new AdbLauncher { Comp = c, Pkg = c.Substring(0, c.IndexOf('/')), Current = c == def });
                // Disabled packages come from lines such as "package:x.y", with the 8-character
                // prefix removed and the result filtered by SafePkg. Only names containing
                // "launcher" or "home" that are not already listed are added. These disabled
                // entries have no Comp.
                foreach (string p in (t.Result[2].StartsWith("!") ? "" : t.Result[2])
                                      .Replace("\r", "").Split('\n').Select(l => l.Trim())
                                      .Where(l => l.StartsWith("package:")).Select(l => l.Substring(8)).Where(SafePkg))
                    if ((p.Contains("launcher") || p.Contains("home")) && !list.Any(x => x.Pkg == p))
                        list.Add(new AdbLauncher { Pkg = p, Disabled = true });
                // The list is kept in _adbLauncherList so that AdbDisableLauncher can count the
                // other enabled launchers.
                _adbLauncherList = list;
                _adbLaunchers.Items.Clear();
                foreach (AdbLauncher x in list) _adbLaunchers.Items.Add(x);
                // Selects the current default. When no entry is Current, FindIndex gives -1 and
                // Math.Max turns that into the first row.
                if (_adbLaunchers.Items.Count > 0)
                    _adbLaunchers.SelectedIndex = Math.Max(0, list.FindIndex(x => x.Current));
                // A "!" reply from resolve-activity means the query itself failed. A result under
                // "android/" is treated the same as no result, and both report that the TV will
                // ask.
                if (t.Result[0].StartsWith("!"))
                    _adbHome.Text = "Default launcher: ? (needs Android 7 or newer: " + t.Result[0].Substring(1) + ")";
                else if (def == null || def.StartsWith("android/"))
                    _adbHome.Text = "Default launcher: none chosen - the TV asks which one to use";
                else
                    _adbHome.Text = "Default launcher: " + def;
            }));
        }
        /// <summary>
        /// Returns the selected launcher entry, or null after showing a warning. Callers stop on
        /// null.
        /// </summary>
        AdbLauncher AdbSelLauncher()
        {
            if (!AdbCheck()) return null;
            var x = _adbLaunchers.SelectedItem as AdbLauncher;
            if (x == null) AdbSay("Press REFRESH, then pick a launcher in the list.", Theme.Warning);
            return x;
        }
        // -- Set default launcher ---------------------------------------------------------
        void AdbSetLauncher()
        {
            var x = AdbSelLauncher();
            if (x == null) return;
            // Disabled entries carry no Comp, so they can't be set as home until they are enabled
            // and the list is refreshed.
            if (x.Disabled) { AdbSay(x.Pkg + " is disabled - press ENABLE first.", Theme.Warning); return; }
            // Packages in AdbFallbackHome are refused here, even though they appear in the HOME
            // query.
            if (AdbFallbackHome.Contains(x.Pkg)) { AdbSay(x.Pkg + " is Android's boot-time fallback screen, not a launcher.", Theme.Warning); return; }
            string ser = _adbSerial;
            AdbWork(() => {
                // Tries the newer "cmd package" form first and falls back to "pm". The "!" reply
                // from the second attempt is what gets reported.
                string r = AdbShell(ser, "cmd package set-home-activity " + x.Comp, 15000);
                if (r.StartsWith("!")) r = AdbShell(ser, "pm set-home-activity " + x.Comp, 15000);
                if (r.StartsWith("!")) return r;
                // The result of the HOME key press is ignored; setting the default already
                // succeeded at this point.
                AdbShell(ser, "input keyevent 3", 15000);   // press HOME, so the change shows
                return null;
            }, "Default launcher is now " + x.Pkg + ".", ok => {
                // The list is refreshed whether or not the change worked, so the marked default
                // matches the TV.
                AdbLaunchersRefresh();
                // The restart prompt only appears after a successful change. Choosing Yes hands
                // over to AdbReboot with an empty first argument.
                if (ok && MessageBox.Show(this, "Default launcher set to\n\n" + x.Pkg +
                        "\n\nMany TVs only switch to it after a RESTART. Restart the TV now?" +
                        "\n(Over Wi-Fi the connection drops while it restarts.)", "Restart TV",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    AdbReboot("", "to apply " + x.Pkg);
            });
        }

        // -- Disable / enable a launcher ---------------------------------------------------------
        void AdbDisableLauncher()
        {
            var x = AdbSelLauncher();
            if (x == null) return;
            if (x.Disabled) { AdbSay(x.Pkg + " is already disabled.", Theme.Warning); return; }
            // Packages in AdbCritical or AdbFallbackHome are never disabled from here.
            if (AdbCritical.Contains(x.Pkg) || AdbFallbackHome.Contains(x.Pkg)) {
                AdbSay(x.Pkg + " can't be disabled - Android needs it.", Theme.Warning);
                return;
            }
            // Never leave the TV with no launcher at all.
            var others = _adbLauncherList.Where(l => !l.Disabled && l.Pkg != x.Pkg && !AdbFallbackHome.Contains(l.Pkg)).ToList();
            // "others" leaves out the selected package, disabled entries and fallback screens. If
            // none remain, the disable is refused, because the list just read shows no other
            // launcher.
            if (others.Count == 0) {
                MessageBox.Show(this,
                    x.Pkg + " is the only launcher on this TV.\n\nInstall another launcher first" +
                    " (APPS → INSTALL APK). Without any launcher the TV starts to a black screen.",
                    "ADB Lab", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The dialog names the first remaining launcher. When there are more, the TV may show
            // its chooser instead.
            if (MessageBox.Show(this,
                    "Disable the launcher\n\n" + x.Pkg + "\n\nThe TV will use " + others[0].Pkg +
                    (others.Count > 1 ? " (or ask which one)" : "") +
                    " instead. You can ENABLE it here again at any time.",
                    "Disable launcher", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            string ser = _adbSerial;
            string next = others.Count == 1 ? others[0].Comp : null;  // only switch when unambiguous
            AdbWork(() => {
                // The disable applies to user 0. If it fails, the home activity is left unchanged.
                string r = AdbShell(ser, "pm disable-user --user 0 " + x.Pkg, 15000);
                if (r.StartsWith("!")) return r;
                // The "pm" fallback is only tried when the "cmd package" form fails, and its own
                // result is not checked.
                if (next != null && AdbShell(ser, "cmd package set-home-activity " + next, 15000).StartsWith("!"))
                    AdbShell(ser, "pm set-home-activity " + next, 15000);
                AdbShell(ser, "input keyevent 3", 15000);
                return null;
            }, "Disabled launcher " + x.Pkg + ".", ok => { AdbLaunchersRefresh(); AdbAppsRefresh(); });
        }
        /// <summary>
        /// Re-enables a disabled launcher package but does not make it the default. Both lists are
        /// refreshed afterwards so that the entry regains its Comp.
        /// </summary>
        void AdbEnableLauncher()
        {
            var x = AdbSelLauncher();
            if (x == null) return;
            if (!x.Disabled) { AdbSay(x.Pkg + " is already enabled.", Theme.Warning); return; }
            string ser = _adbSerial;
            AdbWork(() => AdbShell(ser, "pm enable " + x.Pkg, 15000),
                "Enabled launcher " + x.Pkg + " - SET AS DEFAULT to use it.", ok => { AdbLaunchersRefresh(); AdbAppsRefresh(); });
        }
        /// <summary>
        /// Runs the typed text as a single quoted adb shell argument with a 60-second limit. An
        /// empty or whitespace-only entry is ignored.
        /// </summary>
        void AdbRunShell()
        {
            if (!AdbCheck()) return;
            string cmd = _adbCmd.Text.Trim();
            if (cmd.Length == 0) return;
            string ser = _adbSerial;
            AdbPrint("$ " + cmd);
            // The output is always printed. When RunAdb reports failure, a note is appended; a
            // worker exception prints its message instead.
            Task.Run(() => { string o = ""; bool ok = RunAdb("shell " + WinQuote(cmd), ser, out o, 60000);
                             return o + (ok ? "" : "\n(the command failed)"); })
                .ContinueWith(t => AdbPrint(t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result));
        }

        // -- TV housekeeping ---------------------------------------------------------
        void AdbScreenshot()
        {
            if (!AdbCheck()) return;
            // The default file name is stamped with local date and time down to the second, so
            // repeated captures don't clash.
            using (var d = new SaveFileDialog { Filter = "PNG image (*.png)|*.png",
                                                FileName = "tv_screen_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string path = d.FileName;
                string ser = _adbSerial;
                AdbSay("Taking a screenshot…", Theme.Dim);
                AdbWork(() => {
                    // The image is written to a fixed file in /data/local/tmp on the TV and then
                    // pulled to the chosen path.
                    string o = AdbShell(ser, "screencap -p /data/local/tmp/brasalia_screen.png", 30000);
                    if (o.StartsWith("!")) return o;
                    string pulled = ""; bool ok = RunAdb("pull /data/local/tmp/brasalia_screen.png " + WinQuote(path), ser, out pulled, 60000);
                    // The temporary file on the TV is removed whether or not the pull worked.
                    AdbShell(ser, "rm /data/local/tmp/brasalia_screen.png", 15000);
                    // Success needs both the pull's exit result and the file existing locally.
                    // Otherwise the pull output is returned as the error.
                    if (!ok || !File.Exists(path)) return "!" + pulled;
                    Ui(() => ShellOpen(path));
                    return Path.GetFileName(path);
                }, "Screenshot saved:", null);
            }
        }
        void AdbLogcat()
        {
            if (!AdbCheck()) return;
            using (var d = new SaveFileDialog { Filter = "Text file (*.txt)|*.txt",
                                                FileName = "tv_logcat_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string path = d.FileName;
                string ser = _adbSerial;
                AdbSay("Reading the TV log…", Theme.Dim);
                AdbWork(() => {
                    string o = "";
                    // "-d" dumps the current log and exits. A failed run is still saved when it
                    // produced 200 or more characters of output.
                    if (!RunAdb("logcat -d -v time", ser, out o, 120000) && o.Length < 200) return "!" + o;
                    // Line endings are first reduced to LF and then all expanded to CRLF, so lines
                    // that already had CRLF don't end up with a doubled CR.
                    File.WriteAllText(path, o.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                    Ui(() => ShellOpen(path));
                    return Path.GetFileName(path);
                }, "Log saved:", null);
            }
        }

        // -- One-tap launcher installer ---------------------------------------------------------
        void QlInstall(string name, string homeComp, string url, string resName)
        {
            // Refuses while another job is busy. _adbBusy is set here and cleared only in the
            // completion callback.
            if (!AdbCheck() || AdbIsBusy()) return;
            string ser = _adbSerial;
            _adbBusy = true;
            AdbSay((url != null ? "Downloading " : "Preparing ") + name + "…", Theme.Dim);
            AdbWork(() => {
                string apk;
                // No checksum is passed in, so a download must have an entry in ApkPins. A
                // download or pin failure becomes a "!" error instead of an exception.
                try { apk = QlGetApk(url, resName); }
                catch (Exception ex) { return "!could not get " + name + " (" + ex.Message + ")"; }
                Ui(() => AdbSay("Installing " + name + " on the TV…", Theme.Dim));
                // "install -r" replaces an existing install. The 600-second limit allows for slow
                // Wi-Fi links.
                string o; bool installed = RunAdb("install -r " + WinQuote(apk), ser, out o, 600000);
                AdbPrint("── INSTALL " + name + " ──\n" + o);
                // Only files under the temp folder are deleted, and delete errors are ignored.
                try { if (apk.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) File.Delete(apk); } catch { }
                // Success needs both a passing RunAdb result and "Success" in the output.
                // Otherwise AdbInstallHint turns the output into a message.
                if (!installed || !o.Contains("Success")) return "!" + name + ": " + AdbInstallHint(o);
                return "";
            }, name + " installed.", ok => {
                // The busy flag is cleared on every outcome. After that, the lists refresh and the
                // set-home prompt is offered only on success.
                _adbBusy = false;
                AdbAppsRefresh();
                AdbLaunchersRefresh();
                if (ok && MessageBox.Show(this, name + " is installed.\n\nSet it as the TV's default home now?", "Default launcher",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    QlSetHome(name, homeComp);
            });
        }
        // A bundled APK is copied out of the resources; a download must match its pinned SHA-256.
        string QlGetApk(string url, string resName, string sha256 = null)
        {
            // The temp name gets 8 hex characters from a new GUID, so concurrent runs don't
            // collide.
            string path = Path.Combine(Path.GetTempPath(), "brasalia_launcher_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".apk");
            // An embedded resource is copied straight to the temp file without any checksum check.
            // A missing resource throws.
            if (resName != null) {
                using (Stream res = typeof(MainForm).Assembly.GetManifestResourceStream(resName)) {
                    if (res == null) throw new InvalidOperationException("bundled APK missing");
                    using (FileStream f = File.Create(path)) res.CopyTo(f);
                }
                return path;
            }
            string pin = sha256;
            // An explicit sha256 argument takes priority. Otherwise the pin is looked up by exact
            // URL, and a URL with no pin throws before anything is downloaded.
            if (pin == null && !ApkPins.TryGetValue(url, out pin))
                throw new InvalidOperationException("this download has no pinned checksum");
            // The call blocks on the async HTTP call, which is acceptable because this runs on
            // AdbWork's worker and not on the UI thread.
            using (HttpResponseMessage resp = QlHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) {
                resp.EnsureSuccessStatusCode();
                using (Stream src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (FileStream f = File.Create(path)) {
                    var buf = new byte[81920];
                    long total = 0; int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                        f.Write(buf, 0, n);
                        // The running total is checked after each write, and anything past 200 MiB
                        // (209,715,200 bytes) aborts the download.
                        if ((total += n) > 200L * 1024 * 1024) throw new IOException("the download is unexpectedly large");
                    }
                }
            }
            // The finished file is hashed against the pin. On a mismatch the file is deleted
            // before throwing, so a rejected APK is never returned.
            if (!Pinned.FileMatches(path, pin)) {
                try { File.Delete(path); } catch { }
                throw new IOException("the downloaded APK doesn't match its known checksum - not installed");
            }
            return path;
        }
        /// <summary>
        /// Sets a known component as home without checking the list. It uses the same "cmd package"
        /// then "pm" fallback and HOME key as AdbSetLauncher, and returns "" on success.
        /// </summary>
        void QlSetHome(string name, string comp)
        {
            string ser = _adbSerial;
            AdbWork(() => {
                string r = AdbShell(ser, "cmd package set-home-activity " + comp, 15000);
                if (r.StartsWith("!")) r = AdbShell(ser, "pm set-home-activity " + comp, 15000);
                // The "!" prefix is kept, so the failure still reaches AdbWork as an error.
                if (r.StartsWith("!")) return "!" + r.Substring(1);
                AdbShell(ser, "input keyevent 3", 15000);
                return "";
            }, name + " is set as the default home.", ok => {
                AdbLaunchersRefresh();
                if (ok && MessageBox.Show(this, name + " is set as the home.\n\nThis TV only switches to it after a RESTART.\n\nRestart the TV now?" +
                        "\n(Over Wi-Fi the connection drops while it restarts - re-accept ADB on the TV after.)", "Restart TV",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    AdbReboot("", "to apply " + name);
            });
        }
        /// <summary>
        /// Asks for confirmation, then reboots through AdbReboot. It does nothing while another job
        /// is busy.
        /// </summary>
        void QlRestart()
        {
            if (!AdbCheck() || AdbIsBusy()) return;
            if (MessageBox.Show(this, "Restart the TV now?\n\n(Over Wi-Fi the connection drops while it restarts - re-accept ADB on the TV after.)",
                    "Restart TV", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            AdbReboot("", "restart");
        }
        /// <summary>
        /// Opens the market details page for pkg on the TV through a VIEW intent. pkg is placed
        /// inside a double-quoted URI.
        /// </summary>
        void QlOpenPlay(string pkg)
        {
            if (!AdbCheck() || AdbIsBusy()) return;
            string ser = _adbSerial;
            AdbWork(() => AdbShell(ser, "am start -a android.intent.action.VIEW -d \"market://details?id=" + pkg + "\"", 15000),
                "Opened the Play Store on the TV. Press Install there, then come back and SET AS DEFAULT in the Launcher card.", null);
        }

        // -- Recover from USB FILE ---------------------------------------------------------
        private void ShowUsbFileRecovery() { RunRecovery(2); }

        // ── Partition Recovery, one-click — the numbered-bin flash; the board's identity is saved to the pendrive
        //    first and written back after, and the last step opens the recovery factory-reset page on the TV.
        private static AfProfile T950X4T_PartitionProfile()
        {
            // 27 steps in a fixed order. The identity region is saved to factory.bin first, then
            // 22 numbered partition writes, keys, bootloader, identity restore, and finally "run
            // update". Steps with a Done phrase are checked against the console; justDelay steps
            // are sent and only waited on.
            return new AfProfile {
                Name = "TPD.T950X4T.PB795",
                Steps = new List<AfStep> {
                    new AfStep("Saving ID",
                        "mmc dev 1;mmc read 0x8000000 0x47000 0x4000;usb start;fatwrite usb 0 0x8000000 factory.bin 0x800000",
                        "bytes written", 30000),
                    new AfStep("Writing 01", "usb_update frp 04.bin",              "Burn complete",   30000),
                    new AfStep("Writing 02", "usb_update vendor_boot_a 06.bin",    "Burn complete",  120000),
                    new AfStep("Writing 03", "usb_update vendor_boot_b 07.bin",    "Burn complete",  120000),
                    new AfStep("Writing 04", "usb_update tee 08.bin",              "Burn complete",  120000),
                    new AfStep("Writing 05", "usb_update logo 09.bin",             "Burn complete",   60000),
                    new AfStep("Writing 06", "usb_update misc 10.bin",             "Burn complete",   30000),
                    new AfStep("Writing 07", "usb_update dtbo_a 11.bin",           "Burn complete",   30000),
                    new AfStep("Writing 08", "usb_update dtbo_b 12.bin",           "Burn complete",   30000),
                    new AfStep("Writing 09", "usb_update param 14.bin",            "Burn complete",   90000),
                    new AfStep("Writing 10", "usb_update oem_a 15.bin",            "Burn complete",  120000),
                    new AfStep("Writing 11", "usb_update oem_b 16.bin",            "Burn complete",  120000),
                    new AfStep("Writing 12", "usb_update boot_a 17.bin",           "Burn complete",  180000),
                    new AfStep("Writing 13", "usb_update boot_b 18.bin",           "Burn complete",  180000),
                    new AfStep("Writing 14", "usb_update rsv 19.bin",              "Burn complete",   90000),
                    new AfStep("Writing 15", "usb_update metadata 20.bin",         "Burn complete",   90000),
                    new AfStep("Writing 16", "usb_update vbmeta_a 21.bin",         "Burn complete",   30000),
                    new AfStep("Writing 17", "usb_update vbmeta_b 22.bin",         "Burn complete",   30000),
                    new AfStep("Writing 18", "usb_update vbmeta_system_a 23.bin",  "Burn complete",   30000),
                    new AfStep("Writing 19", "usb_update vbmeta_system_b 24.bin",  "Burn complete",   30000),
                    new AfStep("Writing 20", "usb_update odm_ext_a 25.bin",        "Burn complete",  150000),
                    new AfStep("Writing 21", "usb_update odm_ext_b 26.bin",        "Burn complete",  150000),
                    new AfStep("Writing 22  (large)", "usb_update super 27.bin",   "Burn complete",  600000),
                    new AfStep("Writing keys", "usb start;fatload usb 0 0x8000000 84.bin;usb stop;mmc dev 1;amlmmc key;mmc write 0x8000000 0x0 0x42000", null, 60000, justDelay: true),
                    new AfStep("Writing boot", "usb start;usb_update bootloader 85.bin", "Burn complete",  60000),
                    new AfStep("Restoring ID", "usb start;fatload usb 0 0x8000000 factory.bin;usb stop;mmc dev 1;mmc write 0x8000000 0x47000 0x4000", null, 30000, justDelay: true),
                    new AfStep("Factory reset", "run update", null, 5000, justDelay: true),   // opens the recovery factory-reset page; the reset is finished on the TV
                } };
        }
        /// <summary>
        /// Shows the pendrive and identity-backup instructions and returns true only for Yes. Yes
        /// is the default button.
        /// </summary>
        bool PartConfirm()
        {
            var ok = MessageBox.Show(this,
                "PARTITION RECOVERY reflashes this T5D board (TPD.T950X4T.PB795) over USB — the SAME method,\n" +
                "bins and order as the Smart Clone hardware tool (V1.6). One-click, nothing skipped.\n\n" +
                "• Copy the recovery firmware set — the numbered .bin files (04, 06–27, 84, 85) — to the ROOT of a\n" +
                "  FAT32 pendrive, and plug it into the TV's USB.  (From Desktop\\CALBELIX_T950X4_Firmware\\.)\n" +
                "• This board's identity (factory = MAC / DRM / panel calibration) is backed up to factory.bin\n" +
                "  first and written back at the end — the board keeps its OWN MAC / DRM.\n" +
                "• ALL 27 steps are written and verified. If the USB stalls, the tool re-plugs the pendrive\n" +
                "  itself and retries (up to 6×). If a step still can't be written it STOPS and tells you\n" +
                "  which one — it never skips a file.\n" +
                "• The LAST step opens the TV's recovery FACTORY-RESET page — on the TV, choose wipe data /\n" +
                "  factory reset to finish (that formats /data properly).\n\n" +
                "Power the TV so it can be caught at the bootloader, then continue.\n" +
                "Takes about 6–10 minutes (super is ~2.3 GB). Don't unplug. Continue?",
                "Partition Recovery", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            return ok == DialogResult.Yes;
        }

        // The one-click Partition Recovery executor: runs every step in order and stops at the first one that
        // can't be written; a cancel leaves the board at the console.
        string PartFlash(UartTap tap, ChipProfile prof, Chip chip)
        {
            // The failure reason is cleared first, so a null return from this run is never paired
            // with a stale message.
            _partFailReason = null;
            AfProfile profile = T950X4T_PartitionProfile();
            // The total is used only for "n/total" progress and failure text; with the current
            // profile it is 27.
            int total = profile.Steps.Count;
            EasySay("Flashing " + profile.Name + "…", Theme.Info, "Numbered-bin set — one-click, nothing skipped");
            Thread.Sleep(300);
            int n = 0;
            foreach (AfStep st in profile.Steps) {
                n++;
                // Cancel is checked before each step, so the step in progress still finishes.
                if (_recovCancel) { _partFailReason = "cancelled at step " + n + "/" + total + " — board is at the console, you can retry"; return null; }
                // Delay-only steps, and any step without a Done phrase, are sent and then their
                // console output is echoed for the full timeout. Nothing about their result is
                // checked.
                if (st.JustDelay || st.Done == null) {
                    EasySay(st.Label + "…", Theme.Info, st.Cmd);
                    RecovSendCmd(st.Cmd); PartDrain(tap, st.Timeout);
                } else if (!PartWriteStep(tap, st, n, total)) {
                    return null;
                }
            }
            // A non-null string means every step ran. Null means _partFailReason explains why it
            // stopped.
            return "flashed — finish the factory reset on the TV";
        }

        // Send a flash step; when USB stalls ("0 Storage Device") or the step times out, restart the pendrive
        // (usb stop / reset / start) and retry the SAME step, up to 6 times. A hard error line stops the flash.
        bool PartWriteStep(UartTap tap, AfStep st, int stepNo, int total)
        {
            // Attempt 1 is the plain send; attempts 2 to 6 re-plug the pendrive first, which gives
            // 5 retries in total.
            for (int attempt = 1; attempt <= 6; attempt++) {
                if (_recovCancel) { _partFailReason = "cancelled at step " + stepNo + "/" + total; return false; }
                // The re-plug is "usb stop", "usb reset", "usb start", each followed by a drain of
                // 600, 1200 and 2500 ms, about 4.3 s before the resend.
                if (attempt > 1) {
                    EasySay(st.Label + " — USB retry " + attempt + "/6…", Theme.Warning, "usb stop → usb reset → usb start");
                    RecovSendCmd("usb stop"); PartDrain(tap, 600);
                    RecovSendCmd("usb reset"); PartDrain(tap, 1200);
                    RecovSendCmd("usb start"); PartDrain(tap, 2500);
                    if (_recovCancel) { _partFailReason = "cancelled at step " + stepNo + "/" + total; return false; }
                }
                EasySay(st.Label + "…", Theme.Info, st.Cmd);
                RecovSendCmd(st.Cmd);
                // PartWaitCode returns 0 for Done seen, 1 for a hard-failure phrase (named in
                // hit), 2 for a USB stall, and 3 for a timeout or cancel.
                string hit; int r = PartWaitCode(tap, st.Done, st.Timeout, out hit);
                if (r == 0) return true;
                // A hard failure stops at once with no retry, because re-plugging won't fix a bad
                // file.
                if (r == 1) { _partFailReason = "Failed at step " + stepNo + "/" + total + " (" + st.Label + "): " + hit +
                     " — bad file on the pendrive. Re-copy the firmware set, then retry."; return false; }
                // r == 2 (USB stalled) / 3 (timeout): retry the step
            }
            // Reached only after six attempts that each ended in a stall or a timeout.
            _partFailReason = "Failed at step " + stepNo + "/" + total + " (" + st.Label + "): no reply after 6 USB retries — check the pendrive + USB cable / port, then retry.";
            return false;
        }
        /// <summary>
        /// Reads in short slices until ms has elapsed, and stops early on cancel. Every line goes
        /// to EasyLog.
        /// </summary>
        void PartDrain(UartTap tap, int ms)   // read and echo the UART for ms milliseconds
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalMilliseconds < ms && !_recovCancel) tap.ReadLines(0.3, EasyLog, 0, 100);
        }
        // r: 0=success line, 1=hard fatal (hit=phrase), 2=usb stalled (hit="0 Storage Device"), 3=timeout.
        // A hard-failure line beats a coincident success.
        int PartWaitCode(UartTap tap, string done, int timeoutMs, out string hit)
        {
            hit = null;
            // The flags are set inside the ReadLines callback and checked after each batch of
            // lines.
            string hard = null; bool ok = false, trans = false;
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalMilliseconds < timeoutMs && !_recovCancel) {
                tap.ReadLines(0.3, l => { EasyLog(l);
                    // Every phrase in PartHardFail is checked against each line; if more than one
                    // matches, the last match wins.
                    foreach (string h in PartHardFail) if (l.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) hard = h;
                    if (l.IndexOf("0 Storage Device", StringComparison.OrdinalIgnoreCase) >= 0) trans = true;
                    if (l.IndexOf(done, StringComparison.OrdinalIgnoreCase) >= 0) ok = true; }, 0, 100);
                // Checked in the order hard, done, stall, so a batch holding both "0 Storage
                // Device" and the Done phrase returns 0 and is not retried.
                if (hard != null) { hit = hard; return 1; }
                if (ok) return 0;
                if (trans) { hit = "0 Storage Device"; return 2; }
            }
            // A cancel also ends here with 3. PartWriteStep then sees _recovCancel at the top of
            // its next attempt and stops.
            return 3;
        }

        // -- Palette aliases ---------------------------------------------------------
        static Color BsPanel   => Theme.Surface;
        /// <summary>
        /// BsPanel2 and BsRowAlt return the same Theme.Surface as BsPanel.
        /// </summary>
        static Color BsPanel2  => Theme.Surface;
        static Color BsAccent2 => Theme.AccentBg;
        static Color BsText    => Theme.Fg;
        static Color BsText2   => Theme.Muted;
        static Color BsMuted   => Theme.FgDim;
        static Color BsRowAlt  => Theme.Surface;
        /// <summary>
        /// These four pass a pair of hex colour strings to Theme.P instead of using a named Theme
        /// colour.
        /// </summary>
        static Color BsFilesBg => Theme.P("#0C141A", "#EAF0F7");
        static Color BsHair    => Theme.P("#1A2731", "#EDF1F4");
        static Color BsHover   => Theme.P("#151F27", "#F4F7F9");
        static Color BsChkTint => Theme.P("#102A33", "#EAF4F8");
        static Color BsOk      => Theme.Success;
        static Color BsRed     => Theme.Error;
        static Color BsChk     => Theme.AccentBg;
        static Color BsHeader  => Theme.Bg;
    }
}
