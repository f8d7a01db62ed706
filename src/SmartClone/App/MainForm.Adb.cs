// BRASALIA SmartClone - ADB Lab (v2.2): the TV's ADB over Wi-Fi or USB - apps, launchers and shell.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SmartClone.App;

public partial class MainForm
{
    /// <summary>
    /// Builds the apps card. The kind combo and the Find box both rerun AdbAppsFill on every
    /// change, so filtering works on the list already fetched. Only REFRESH goes back to the
    /// device, and double-clicking a row opens the same details as APP INFO.
    /// </summary>
    Card AdbAppsCard()
    {
        var c = new Card("APPS", "◉", Theme.Success) { Height = 454 };
        _adbAppKind = Themed.Combo(170);
        _adbAppKind.Items.AddRange(new object[] { "User apps", "System apps", "Disabled apps", "Removed for user", "All apps" });
        _adbAppKind.SelectedIndex = 0;
        _adbAppKind.Margin = new Padding(2, 6, 6, 0);
        _adbAppKind.SelectedIndexChanged += (_, _) => AdbAppsFill();
        _adbAppFind = Themed.Entry(170);
        _adbAppFind.Margin = new Padding(2, 7, 4, 0);
        _adbAppFind.TextChanged += (_, _) => AdbAppsFill();
        var lbl = new Label { Text = "Find", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UIBold, Margin = new Padding(6, 9, 0, 0) };
        // WrapContents is turned off so the kind combo, the label, the Find box and REFRESH stay
        // on one line and never drop into a second row inside the 38-pixel strip.
        var row1 = AdbRow(38, _adbAppKind, lbl, _adbAppFind, AdbBtn("REFRESH", "ghost", AdbAppsRefresh));
        row1.WrapContents = false;

        _adbApps = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, BackColor = Theme.HexBg, ForeColor = Theme.Fg, BorderStyle = BorderStyle.None, Font = Theme.UI, OwnerDraw = true };
        _adbApps.Columns.Add("Package", 330);
        _adbApps.Columns.Add("Type", 70);
        _adbApps.Columns.Add("State", 80);
        ListStyle.Apply(_adbApps, "No apps yet.\nConnect a TV and tap Refresh to list its apps.");
        BsHeaderFill.Attach(_adbApps, Theme.WellHead);
        _adbApps.DoubleClick += (_, _) => AdbAppInfo();

        // The bar is 132 pixels high and wraps, so the ten action buttons flow into several rows
        // at the bottom of the card instead of being clipped.
        var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 132, WrapContents = true, BackColor = Theme.Surface, Padding = new Padding(0, 4, 0, 0) };
        btns.Controls.AddRange(new Control[] {
            AdbBtn("INSTALL APK…", "primary", AdbInstall),
            AdbBtn("UNINSTALL", "error", AdbUninstall),
            AdbBtn("DISABLE", "warning", AdbDisableApp),
            AdbBtn("ENABLE", "success", AdbEnableApp),
            AdbBtn("FORCE STOP", "ghost", AdbForceStop),
            AdbBtn("CLEAR DATA", "ghost", AdbClearData),
            AdbBtn("OPEN", "accent", AdbOpenApp),
            AdbBtn("APP INFO", "ghost", AdbAppInfo),
            AdbBtn("SAVE APK…", "ghost", AdbSaveApk),
            AdbBtn("RESTORE", "success", AdbRestoreApp),
        });
        // The add order matters for docking. The Fill list goes in first, so it is laid out last
        // and takes whatever space the bottom buttons and the top row leave.
        c.Body.Controls.Add(_adbApps);
        c.Body.Controls.Add(btns);
        c.Body.Controls.Add(row1);
        return c;
    }

    Card AdbLauncherCard()
    {
        var c = new Card("LAUNCHER  (install + set home)", "◉", Theme.Info) { Height = 330 };
        // one-click launchers
        var press = AdbRow(40,
            AdbBtn("BRASALIA JARVIS", "accent", () => QlInstall("BRASALIA JARVIS", "com.brasalia.weboslauncher/.MainActivity", null, "SmartClone.brasalia_jarvis.apk"), 120),
            AdbBtn("BRASALIA KIOSK", "accent", () => QlInstall("BRASALIA Kiosk", "com.signage.tvkiosk/.MainActivity", null, "SmartClone.brasalia_kiosk.apk"), 110),
            AdbBtn("BRASALIA LEARN", "accent", () => QlInstall("BRASALIA Learn", "com.brasalia.learn/.MainActivity", null, "SmartClone.brasalia_learn.apk"), 110));
        // QlInstall takes either a download address or an embedded resource name. The first row
        // passes a resource name with a null address, while this row's first button does the
        // reverse.
        var press2 = AdbRow(40,
            AdbBtn("FLAUNCHER", "ghost", () => QlInstall("FLauncher", "me.efesser.flauncher/.MainActivity", "https://gitlab.com/flauncher/flauncher/-/releases/0.18.0/downloads/flauncher-0.18.0.apk", null), 110),
            AdbBtn("PROJECTIVY", "ghost", () => QlOpenPlay("com.spocky.projengmenu"), 118),
            AdbBtn("INSTALL APK…", "ghost", AdbInstall, 118));
        _adbHome = new Label { Dock = DockStyle.Top, Height = 22, Text = "Default launcher: —", ForeColor = Theme.Fg, Font = Theme.UIBold, BackColor = Theme.Surface, AutoEllipsis = true };

        var pick = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Theme.Surface, Padding = new Padding(0, 3, 0, 0) };
        _adbLaunchers = Themed.Combo(300);
        _adbLaunchers.Location = new Point(0, 3);
        var refresh = AdbBtn("REFRESH", "ghost", AdbLaunchersRefresh);
        refresh.Dock = DockStyle.Right;
        pick.Controls.Add(_adbLaunchers);
        pick.Controls.Add(refresh);
        // Keeps the combo filling the strip beside REFRESH with an 8-pixel gap and a 120-pixel
        // floor. For example, a 400-pixel panel with a 70-pixel button gives a 322-pixel combo.
        pick.Resize += (_, _) => { _adbLaunchers.Width = Math.Max(120, pick.Width - refresh.Width - 8); _adbLaunchers.Invalidate(); };

        var act = AdbRow(40,
            AdbBtn("SET AS DEFAULT", "primary", AdbSetLauncher, 136),
            AdbBtn("DISABLE", "warning", AdbDisableLauncher, 84),
            AdbBtn("ENABLE", "success", AdbEnableLauncher, 84),
            AdbBtn("GO HOME", "ghost", () => AdbKey(3), 92));
        var restartRow = AdbRow(40, AdbBtn("RESTART TV NOW", "warning", QlRestart, 180));
        var hint = AdbHint("Top: one-click install (offers set-home + restart). BRASALIA LEARN = your book assistant as the home (set its sign-in via Settings). Below: pick an installed launcher → SET AS DEFAULT. A new home applies after RESTART.", 72);
        // AdbStack receives the pieces top to bottom in the order they should appear in the card
        // body.
        AdbStack(c.Body, press, press2, _adbHome, pick, act, restartRow, hint);
        return c;
    }

    /// <summary>
    /// Builds the shell card: a command line with RUN, a row of tools, and a read-only log that
    /// AdbPrint appends to.
    /// </summary>
    Card AdbShellCard()
    {
        var c = new Card("SHELL & TOOLS", "◉", Theme.AccentHov) { Height = 308 };
        var row = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Theme.Surface, Padding = new Padding(0, 3, 0, 0) };
        _adbCmd = Themed.Entry(200);
        _adbCmd.Dock = DockStyle.Fill;
        _adbCmd.Font = Theme.MonoSm;
        // Enter runs the command like RUN. SuppressKeyPress keeps the key from also reaching the
        // single-line box.
        _adbCmd.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AdbRunShell(); } };
        var run = AdbBtn("RUN", "primary", AdbRunShell, 70);
        run.Dock = DockStyle.Right;
        row.Controls.Add(_adbCmd);
        row.Controls.Add(run);

        var tools = AdbRow(40,
            AdbBtn("SCREENSHOT…", "accent", AdbScreenshot),
            AdbBtn("SAVE LOGCAT…", "ghost", AdbLogcat),
            AdbBtn("TV SETTINGS", "ghost", () => AdbQuick("am start -a android.settings.SETTINGS", "TV settings opened.")),
            AdbBtn("CLEAR", "ghost", () => _adbOut.Clear()));

        _adbOut = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
            BackColor = Theme.LogBg, ForeColor = Theme.Fg, Font = Theme.MonoSm, BorderStyle = BorderStyle.None };
        // As in the apps card, the Fill log is added before the docked rows so it gets the space
        // left over.
        c.Body.Controls.Add(_adbOut);
        c.Body.Controls.Add(tools);
        c.Body.Controls.Add(row);
        return c;
    }

    // ---- tool: find adb (ours, beside the app, or in the Android SDK folder) --------
    static string AdbDownloadDir => Path.Combine(Settings.Dir, "adb");

    /// <summary>
    /// Searches candidate folders in list order, so the folder beside the app wins over the
    /// download folder and the SDK folder. The first pass accepts only a folder holding both
    /// adb.exe and fastboot.exe, and the second accepts adb.exe alone. Every hit must pass
    /// AdbTrusted.
    /// </summary>
    static string? FindAdb()
    {
        var hits = new List<string?> { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb"), AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform-tools"), AdbDownloadDir };
        var sdk = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The SDK path under local application data is added only when that folder path is
        // non-empty, and it is searched last.
        if (sdk.Length > 0) hits.Add(Path.Combine(sdk, "Android", "Sdk", "platform-tools"));
        // SECURITY: each candidate must be Google-signed - a planted look-alike is skipped.
        // First pass: a complete copy (adb + fastboot) only.
        foreach (var d in hits)
        {
            try
            {
                // Surrounding quotes are stripped from the folder before joining. Any folder whose
                // path or checks throw is skipped by the empty catch.
                var p = Path.Combine(d!.Trim('"'), "adb.exe");
                if (File.Exists(p) && File.Exists(Path.Combine(d.Trim('"'), "fastboot.exe")) && AdbTrusted(p)) return p;
            }
            catch { }
        }
        // second pass: adb alone will do, except in our own download folder
        foreach (var d in hits)
        {
            try
            {
                // Both paths go through GetFullPath, lose any trailing separator and are compared
                // case-insensitively. This way "C:\X\adb\" and "c:\x\adb" count as the same
                // folder.
                if (string.Equals(Path.GetFullPath(d!.Trim('"')).TrimEnd(Path.DirectorySeparatorChar),
                                  Path.GetFullPath(AdbDownloadDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    continue;   // our own download must be complete
                var p = Path.Combine(d!.Trim('"'), "adb.exe");
                if (File.Exists(p) && AdbTrusted(p)) return p;
            }
            catch { }
        }
        // Null here means no candidate folder held an acceptable adb. Callers show the download
        // offer or an error.
        return null;
    }

    // adb.exe and any Windows USB-API DLLs beside it must be signed by Google.
    static bool AdbTrusted(string adbExe)
    {
        // adb.exe itself is checked first. Each of the two DLLs is checked only if it exists, so a
        // folder without them can still pass.
        var dir = Path.GetDirectoryName(adbExe)!;
        if (!Security.TrustedTool.Ok(adbExe, GoogleSigner)) return false;
        foreach (var dll in new[] { "AdbWinApi.dll", "AdbWinUsbApi.dll" })
        {
            var p = Path.Combine(dir, dll);
            if (File.Exists(p) && !Security.TrustedTool.Ok(p, GoogleSigner)) return false;
        }
        return true;
    }

    /// <summary>
    /// Rescans the folders on every call, so each RunAdb picks up a freshly downloaded copy without
    /// restarting.
    /// </summary>
    static string AdbPath() => FindAdb()!;

    /// <summary>
    /// Rejects null or empty names and names over 255 characters before the PkgRx match runs.
    /// </summary>
    static bool SafePkg(string p) => !string.IsNullOrEmpty(p) && p.Length <= 255 && PkgRx.IsMatch(p);

    // make sure adb exists before ADB Lab does anything - offer the Google download if not
    void AdbWithAdb(Action then)
    {
        // When adb is found, the action runs at once on the calling thread. Otherwise it runs only
        // after a successful download.
        if (FindAdb() is not null) { then(); return; }
        // While a download is in progress, a second request returns silently instead of starting
        // another download.
        if (_adbDownloading) return;
        var r = MessageBox.Show(this,
            "ADB Lab needs Android SDK Platform-Tools (adb) from Google. It isn't on this PC yet.\n\n" +
            "BRASALIA Repair Hub can download it now from Google (one time, about 7 MB). By clicking Yes you agree to Google's " +
            "Android SDK terms:\nhttps://developer.android.com/studio/terms\n\nDownload it now?",
            "Download Android Platform-Tools", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (r != DialogResult.Yes) { AdbSay("ADB Lab needs adb — click Connect again to download it from Google.", Theme.Warning); return; }

        _adbDownloading = true;
        AdbSay("Downloading Android Platform-Tools from Google…", Theme.Dim);
        // The Progress object is created on the UI thread, so its callback updates the status
        // label there. p[0] holds the bytes received and p[1] the total. With 3,500,000 of
        // 7,000,000 the label shows 50%, and nothing is shown when the total is unknown (0).
        var prog = new Progress<long[]>(p => { if (p[1] > 0) _adbStatus.Text = $"Downloading Android Platform-Tools from Google… {p[0] * 100 / p[1]}%"; });
        // The continuation is marshalled through Ui and clears the flag on both success and
        // failure. On failure the action is dropped, and it is not repeated after a success.
        Task.Run(() => DownloadAdbAsync(prog)).ContinueWith(t => Ui(() =>
        {
            _adbDownloading = false;
            if (t.IsFaulted)
            {
                AdbSay("Error: couldn't download adb (" + t.Exception!.GetBaseException().Message + "). Check the internet connection and try again.", Theme.Error);
                return;
            }
            then();
        }));
    }

    /// <summary>
    /// Streams the zip to a uniquely named temp file, then extracts each entry of AdbFiles into a
    /// ".new" folder beside the download folder. Every file must pass the signer check before that
    /// folder replaces the download folder.
    /// </summary>
    static async Task DownloadAdbAsync(IProgress<long[]>? progress)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "brasalia_adb_" + Guid.NewGuid().ToString("N") + ".zip");
        var dir = AdbDownloadDir;
        var staging = dir + ".new";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };   // 7 MB - even on a slow link
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SmartClone/1.0");
            using (var resp = await http.GetAsync(AdbZipUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // When the server sends no length the total is 0, and AdbWithAdb then skips the
                // percentage.
                var total = resp.Content.Headers.ContentLength ?? 0;
                using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var dst = File.Create(tmp);
                var buf = new byte[81920]; long got = 0; int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n).ConfigureAwait(false);
                    got += n;
                    // The cap is 300 × 1024 × 1024 = 314,572,800 bytes. Reaching it throws, and
                    // the finally block deletes the partial file.
                    if (got > 300 * 1024 * 1024) throw new IOException("the download is unexpectedly large");   // (real zip is ~7 MB)
                    progress?.Report(new[] { got, total });
                }
            }
            // Build the new copy aside first; adb only switches once every file is Google-signed.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            using (var z = ZipFile.OpenRead(tmp))
                foreach (var name in AdbFiles)
                {
                    // Each file is looked up under the zip's "platform-tools/" folder. A missing
                    // entry aborts before anything is installed.
                    var e = z.GetEntry("platform-tools/" + name) ?? throw new IOException("the download doesn't contain " + name);
                    e.ExtractToFile(Path.Combine(staging, name), true);
                }
            // Every extracted file is checked, and one failure throws while the old folder is
            // still untouched.
            foreach (var name in AdbFiles)
                if (!Security.TrustedTool.Ok(Path.Combine(staging, name), GoogleSigner))
                    throw new IOException(name + " in the download is not signed by Google - not installed");
            // switch: replace the old tree only after the new one fully checked out
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.Move(staging, dir);
        }
        finally
        {
            // Cleanup runs on success and failure alike. Its own errors are swallowed so they
            // can't replace the exception that is already propagating.
            try { File.Delete(tmp); } catch { }
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        }
    }

    /// <summary>
    /// Runs adb with the given arguments. It returns true only when the process exits with code 0,
    /// and output always ends up holding a message.
    /// </summary>
    static bool RunAdb(string args, string? serial, out string output, int timeoutMs = 15000)
    {
        try
        {
            var bin = AdbPath();
            if (bin is null) { output = "adb isn't installed yet (or isn't signed by Google)."; return false; }
            // Only the serial is quoted here. The caller's args are appended as they are, so
            // callers quote their own values, as AdbShell does.
            using var p = Process.Start(new ProcessStartInfo(bin, (serial != null ? "-s " + WinQuote(serial) + " " : "") + args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 })!;
            // Both streams are read asynchronously before waiting, so a full pipe on either one
            // can't stall the child until the timeout.
            var so = p.StandardOutput.ReadToEndAsync();
            var se = p.StandardError.ReadToEndAsync();
            // On timeout the process is killed, and any kill error is ignored.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } output = "adb timed out."; return false; }
            // Stdout is preferred, and stderr is used only when stdout is blank after trimming.
            var o = so.Result.Trim(); output = o.Length > 0 ? o : se.Result.Trim();
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { output = "adb not found — click Connect again to download it from Google."; return false; }
        catch (Exception e) { output = e.Message; return false; }
    }

    // Quote an argument so Windows CreateProcess hands it through as ONE argv string:
    // backslashes before a quote (or the closing quote) are doubled and the quote escaped.
    static string WinQuote(string s)
    {
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (var c in s)
        {
            if (c == '\\') { backslashes++; continue; }
            if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
            else { sb.Append('\\', backslashes); sb.Append(c); }
            backslashes = 0;
        }
        sb.Append('\\', backslashes * 2);
        return sb.Append('"').ToString();
    }

    // run a command in the device shell; failures come back as "!" + message
    static string AdbShell(string? ser, string cmd, int timeoutMs = 15000)
    {
        // The output counts as failed when adb fails or the text starts or contains one of these
        // markers. Callers tell failure apart by the leading "!", and "!failed" stands in when
        // there is no text.
        if (!RunAdb("shell " + WinQuote(cmd), ser, out var o, timeoutMs) ||
            o.StartsWith("Failure") || o.StartsWith("Error") || o.StartsWith("error:") ||
            o.Contains("Can't find service") || o.StartsWith("Unknown command")) return "!" + (o.Length > 0 ? o : "failed");
        return o;
    }

    /// <summary>
    /// Writes the label directly, so it must run on the UI thread, either from a handler or inside
    /// Ui.
    /// </summary>
    void AdbSay(string text, Color c) { _adbStatus.Text = text; _adbStatus.ForeColor = c; }
    /// <summary>
    /// Marshals through Ui, so worker threads can call it.
    /// </summary>
    void AdbPrint(string text) => Ui(() =>
    {
        // Once the log passes 300,000 characters it is wiped before the next append, which keeps
        // the box from growing without bound.
        if (_adbOut.TextLength > 300_000) _adbOut.Clear();
        // Every line ending is normalised to CRLF for the multiline TextBox. For example, "a\nb"
        // is shown as "a\r\nb" followed by a line break.
        _adbOut.AppendText(((text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n")) + "\r\n");
    });

    /// <summary>Run <paramref name="job"/> off the UI thread; report in the status line (red on error).</summary>
    void AdbWork(Func<string> job, string doneMsg, Action<bool>? after = null)
    {
        // A job returns null or "" for plain success, "!message" for failure, or other text that
        // is shown after doneMsg. A job that throws is turned into "!" plus its base message. For
        // example, "Success" with "Installed." shows "Installed.  Success".
        Task.Run(job).ContinueWith(t => Ui(() =>
        {
            var r = t.IsFaulted ? "!" + t.Exception!.GetBaseException().Message : t.Result;
            // Null counts as success; AdbDisconnect's job relies on this.
            var ok = r is null || !r.StartsWith("!");
            // The "!" is cut off, and line breaks become spaces so the message fits the one-line
            // status.
            if (!ok) AdbSay("Error: " + r![1..].Replace("\r", " ").Replace("\n", " "), Theme.Error);
            else AdbSay(doneMsg + (string.IsNullOrEmpty(r) ? "" : "  " + r.Replace("\r", " ").Replace("\n", " ")), Theme.Success);
            after?.Invoke(ok);
        }));
    }

    /// <summary>
    /// A null serial means no device is selected. Every device action checks this first.
    /// </summary>
    bool AdbCheck() { if (_adbSerial is null) { AdbSay("Connect to a TV first.", Theme.Warning); return false; } return true; }

    /// <summary>True (and explains) while an install/sideload runs.</summary>
    bool AdbIsBusy()
    {
        // Only reads _adbBusy. The install and sideload code sets and clears it.
        if (!_adbBusy) return false;
        AdbSay("Wait - an install / sideload is still running.", Theme.Warning);
        return true;
    }

    /// <summary>Run a device shell command in the background and report the outcome.</summary>
    void AdbQuick(string cmd, string doneMsg)
    {
        if (!AdbCheck()) return;
        // The serial is copied before the background job starts, so a disconnect mid-job can't
        // change which device the command targets.
        var ser = _adbSerial;
        AdbWork(() => AdbShell(ser, cmd), doneMsg);
    }

    void AdbConnect()
    {
        var ip = _adbIp.Text.Trim();
        var port = _adbPortBox.Text.Trim();
        // A blank port falls back to 5555. A port that is typed in must still pass the check
        // below.
        if (port.Length == 0) port = "5555";
        // A trailing dot catches an address typed only partly, such as "192.168.1.".
        if (ip.Length == 0 || ip.EndsWith("."))
        {
            AdbSay("Enter the TV's IP address.", Theme.Warning);
            return;
        }
        // An IP literal is accepted, as is a dotted host name made of labels up to 63 characters,
        // such as "tv.local". Anything with spaces or other symbols is rejected.
        if (!(IPAddress.TryParse(ip, out _) || Regex.IsMatch(ip, @"^[A-Za-z0-9]([A-Za-z0-9-]{0,62}\.)*[A-Za-z0-9-]{1,63}$")))
        {
            AdbSay("That doesn't look like an IP address (example: 192.168.1.29).", Theme.Warning);
            return;
        }
        if (!int.TryParse(port, out var pn) || pn < 1 || pn > 65535)
        {
            AdbSay("The port must be a number (usually 5555).", Theme.Warning);
            return;
        }
        // The address is saved before connecting, so it is kept even if the connection fails.
        _settings.Set("tv_ip", ip);
        var target = ip + ":" + port;
        AdbWithAdb(() =>
        {
            AdbSay("Connecting to " + target + "…", Theme.Dim);
            AdbWork(() =>
            {
                var done = RunAdb("connect " + target, null, out var o);
                var bl = o.ToLowerInvariant();
                // Success needs exit code 0 and "connected" in the text, with neither "cannot" nor
                // "failed". For example, "already connected to x" passes, while "failed to connect
                // to x" does not.
                if (done && bl.Contains("connected") && !bl.Contains("cannot") && !bl.Contains("failed"))
                {
                    // The serial is set on the worker thread, and only on success.
                    _adbSerial = target;
                    return o;
                }
                return "!" + (o.Length > 0 ? o : "failed") + "  (is Network debugging ON in the TV's Developer options?)";
            }, "Connected to " + target + ".", ok => { if (ok) AdbAfterConnect(); });
        });
    }

    void AdbUsb()
    {
        AdbWithAdb(() =>
        {
            AdbSay("Looking for a USB device…", Theme.Dim);
            AdbWork(() =>
            {
                RunAdb("devices", null, out var o);
                string? other = null;
                var lines = o.Replace("\r", "").Split('\n');
                for (var i = 1; i < lines.Length; i++)
                {
                    var parts = lines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2) continue;
                    // The first entry in the "device" state becomes the serial, and any other
                    // entries are ignored.
                    if (parts[1] == "device") { _adbSerial = parts[0]; return "USB device: " + parts[0]; }
                    // Only the last entry in some other state is remembered, and its state chooses
                    // the hint below.
                    other = parts[0] + " is '" + parts[1] + "'";
                }
                // Passes RunAdb's own "adb not found" message through instead of reporting that no
                // device was found.
                if (o.Contains("adb not found")) return "!" + o;
                if (other is null) return "!No device found. Check the USB cable and that USB debugging is ON.";
                if (other.EndsWith("'unauthorized'")) return "!" + other + " - accept \"Allow USB debugging?\" on the TV screen, then try again.";
                if (other.EndsWith("'sideload'")) return "!" + other + " - it is waiting for an update: use SIDELOAD update.zip.";
                return "!" + other + ".";
            }, "USB device connected.", ok => { if (ok) AdbAfterConnect(); });
        });
    }

    void AdbDisconnect()
    {
        // The serial is cleared before anything else, so later actions report "Connect to a TV
        // first.". The cached lists and labels are reset to their empty state.
        if (_adbSerial is null) { AdbSay("Not connected.", Theme.Muted); return; }
        var ser = _adbSerial;
        _adbSerial = null;
        _adbAppList.Clear(); _adbApps.Items.Clear();
        _adbLauncherList.Clear(); _adbLaunchers.Items.Clear();
        _adbHome.Text = "Default launcher: —";
        _adbCur.Text = "Current rotation: —";
        // A serial with a colon is a network target, which adb is told to drop in the background.
        // A USB device is just forgotten locally.
        if (ser.Contains(":"))
            AdbWork(() => { RunAdb("disconnect " + ser, null, out _); return null!; }, "Disconnected from " + ser + ".");
        else AdbSay("Disconnected from " + ser + ".", Theme.Muted);
    }

    /// <summary>
    /// Called on the UI thread from AdbWork's callback after a connect succeeds. It fills the
    /// device info without printing it, then refreshes rotation, apps and launchers.
    /// </summary>
    void AdbAfterConnect()
    {
        AdbInfoRefresh(false);
        TvRefreshRot();
        AdbAppsRefresh();
        AdbLaunchersRefresh();
    }

    void AdbInfoRefresh(bool print)
    {
        if (!AdbCheck()) return;
        var ser = _adbSerial;
        Task.Run(() => AdbShell(ser, "getprop ro.product.manufacturer; getprop ro.product.model; getprop ro.build.version.release; getprop ro.build.version.sdk; getprop ro.product.cpu.abi; getprop ro.build.display.id; wm size")).ContinueWith(t => Ui(() =>
        {
            var o = t.Result;
            if (o.StartsWith("!"))
            {
                // An "unauthorized" failure gets a prompt to accept the dialog on the TV. Any
                // other failure is shown without its "!".
                _adbInfo.Text = o.Contains("unauthorized") ? "The TV has not allowed this PC yet - accept \"Allow debugging?\" on the TV screen, then press Connect again." : "Device info: " + o[1..];
                _adbInfo.ForeColor = Theme.Warning;
                return;
            }
            var l = o.Replace("\r", "").Split('\n').Select(x => x.Trim()).ToArray();
            // G returns "" for a missing line, so short output leaves blanks instead of throwing.
            string G(int i) => i < l.Length ? l[i] : "";
            // "Physical size: 1920x1080" followed by "Override size: 1280x720" becomes "1920x1080
            // / 1280x720".
            var sz = string.Join(" ", l.Skip(6)).Replace("Physical size:", "").Replace("Override size:", "/").Trim();
            _adbInfo.Text = $"{G(0)} {G(1)}".Trim() + $"   ·   Android {G(2)} (API {G(3)})   ·   {sz}   ·   {G(4)}\n{G(5)}   ·   {ser}";
            _adbInfo.ForeColor = Theme.Fg;
            // With print set, the same values are also written to the shell log as a block.
            if (print) AdbPrint($"── DEVICE ──\nManufacturer: {G(0)}\nModel: {G(1)}\nAndroid: {G(2)} (API {G(3)})\nCPU: {G(4)}\nBuild: {G(5)}\nScreen: {sz}\nConnection: {ser}");
        }));
    }
}
