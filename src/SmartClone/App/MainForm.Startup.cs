/*
 * Builds the main window's menu bar, runs the background checks at startup, and manages the log
 * pane, theme switching and the serial-port connection loop. Slow work such as licence, integrity
 * and update checks, logout, and port probing runs in Task.Run. Results come back to the UI thread
 * through Ui or BeginInvokeSafe. Shared busy flags (_opRunning, _emBusy, _connecting,
 * _disconnecting, _scanBusy and others) decide whether scanning, probing, disconnecting or theme
 * switching may go ahead. _badPorts and _manualDisconnect steer which port OnScan picks and
 * whether it reconnects at all. Idle-time warm-up themes hidden tab pages and creates their
 * handles one page per idle event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SmartClone.Firmware;
using SmartClone.Protocol;

namespace SmartClone.App
{
    public partial class MainForm : Form
    {
        private void BuildMenu()
        {
            // Adds a top-level menu in the theme's foreground colour and returns it so items can
            // be hung under it.
            Func<string, ToolStripMenuItem> top = t =>
            {
                var mi = new ToolStripMenuItem(t) { ForeColor = Theme.Fg };
                _menu.Items.Add(mi);
                return mi;
            };
            // Builds a child item and sets a shortcut only when keys is not Keys.None. It returns
            // the item so callers can nest a submenu or set Checked and Tag on it.
            Func<ToolStripMenuItem, string, Keys, Action, ToolStripMenuItem> item =
                (parent, text, keys, act) =>
                {
                    var m = new ToolStripMenuItem(text) { ForeColor = Theme.Fg };
                    if (keys != Keys.None) m.ShortcutKeys = keys;
                    m.Click += (s, e) => act();
                    parent.DropDownItems.Add(m);
                    return m;
                };

            var file = top("File");
            item(file, "Open File…", Keys.Control | Keys.O, () =>
            {
                // If the hex editor is showing, opening goes there. If the IC page is locked, the
                // hex editor is shown and used instead. Otherwise the IC page opens the file.
                if (_tabs.SelectedTab == _hxPage) HxOpen(null);
                else if (IsLocked("IC PROGRAMMING")) { ShowPage("HEX EDITOR"); HxOpen(null); }
                else IcOpen();
            });
            item(file, "Save File…", Keys.Control | Keys.S, () =>
            {
                if (_tabs.SelectedTab == _hxPage) HxSave(false);
                else if (IsLocked("IC PROGRAMMING")) { ShowPage("HEX EDITOR"); HxSave(false); }
                else IcSave(null);
            });
            file.DropDownItems.Add(new ToolStripSeparator());
            item(file, "Exit", Keys.Alt | Keys.F4, () => Close());

            var edit = top("Edit");
            item(edit, "Find in Hex…", Keys.Control | Keys.F, () => { ShowPage("HEX EDITOR"); HxFindDialog(); });
            // When the hex editor is not selected and the IC page is locked, Goto does nothing.
            item(edit, "Goto Address…", Keys.Control | Keys.G, () =>
            {
                if (_tabs.SelectedTab == _hxPage) HxGoto();
                else if (!IsLocked("IC PROGRAMMING")) IcGoto();
            });
            edit.DropDownItems.Add(new ToolStripSeparator());
            item(edit, "Clear Log", Keys.None, () => _log.Clear());

            var tools = top("Tools");
            // Each IC action runs only when OpenTool returns true.
            item(tools, "Auto-Detect Chip", Keys.F2, () => { if (OpenTool("IC PROGRAMMING")) IcDetect(); });
            item(tools, "Manual Chip Select…", Keys.F3, () => { if (OpenTool("IC PROGRAMMING")) IcManualDialog(); });
            tools.DropDownItems.Add(new ToolStripSeparator());
            item(tools, "Read", Keys.Control | Keys.R, () => { if (OpenTool("IC PROGRAMMING")) IcRead(); });
            item(tools, "Write", Keys.Control | Keys.W, () =>
            {
                // Ctrl+W is ignored while the hex editor page is selected, so the shortcut never
                // starts a chip write from there.
                if (_tabs.SelectedTab == _hxPage) return;
                if (OpenTool("IC PROGRAMMING")) IcWrite();
            });
            item(tools, "Verify", Keys.None, () => { if (OpenTool("IC PROGRAMMING")) IcVerify(); });
            item(tools, "Erase", Keys.Control | Keys.E, () => { if (OpenTool("IC PROGRAMMING")) IcErase(); });
            item(tools, "Blank Check", Keys.None, () => { if (OpenTool("IC PROGRAMMING")) IcBlank(); });
            tools.DropDownItems.Add(new ToolStripSeparator());
            item(tools, "Hex Compare…", Keys.None, () => IcCompare());
            item(tools, "Hex Deep Analysis…", Keys.None, () => IcAnalyse());
            tools.DropDownItems.Add(new ToolStripSeparator());
            // Only asks the programmer to cancel and logs it; it does not wait for the operation
            // to stop.
            item(tools, "Cancel Operation", Keys.None, () => { _prog.Cancel(); LogWarn("Cancelling…"); });

            var view = top("View");
            item(view, "Home", Keys.Control | Keys.D0, () => ShowPage(SecHome));
            // n starts at 1, so the three pages get Ctrl+1, Ctrl+2 and Ctrl+3. The digit key codes
            // are consecutive, so D0 + 1 is D1, and so on.
            int n = 1;
            foreach (string key in new[] { "IC PROGRAMMING", "UART", "FIRMWARE UPDATE" })
            {
                // Each menu lambda captures its own copy of the page key.
                string p = key;
                item(view, p, Keys.Control | (Keys)((int)Keys.D0 + n++), () => ShowPage(p));
            }
            view.DropDownItems.Add(new ToolStripSeparator());
            // Clearing _badPorts lets ports rejected earlier be picked again by OnScan.
            item(view, "Refresh Ports", Keys.F5, () => { _badPorts.Clear(); AutoScan(); });
            // The click action is empty because CheckOnClick toggles the mark. CheckedChanged
            // stores the choice as "1" or "0".
            var colour = item(view, "Colour UART lines by keyword", Keys.None, () => { });
            colour.CheckOnClick = true;
            colour.Checked = _settings.GetBool("uart_colorize", true);
            colour.CheckedChanged += (s, e) => _settings.Set("uart_colorize", colour.Checked ? "1" : "0");
            view.DropDownItems.Add(new ToolStripSeparator());

            // Only a parent for the two theme items. Their check marks are set once here, because
            // switching theme rebuilds the whole form.
            var themeMenu = item(view, "Theme", Keys.None, () => { });
            var dk = item(themeMenu, "Dark", Keys.None, () => SwitchTheme(false));
            var lt = item(themeMenu, "Light (like the mobile app)", Keys.None, () => SwitchTheme(true));
            dk.Checked = !Theme.Light;
            lt.Checked = Theme.Light;

            // screen size setting for this machine
            var scale = item(view, "Text size", Keys.None, () => { });
            // An empty value means automatic scaling.
            string cur = _settings.Get("text_scale", "");
            string[][] opts = {
                new[] { "", "Automatic (same as Windows)" },
                new[] { "100", "Normal (100%)" },
                new[] { "115", "Large (115%)" },
                new[] { "130", "Larger (130%)" },
                new[] { "150", "Largest (150%)" }
            };
            foreach (var opt in opts)
            {
                // Each option keeps its value in a local for its click lambda and also in Tag, so
                // the check marks can be recomputed.
                string val = opt[0];
                var mi = item(scale, opt[1], Keys.None, () =>
                {
                    // Clicking the option that is already stored returns without saving or showing
                    // the message.
                    if (val == _settings.Get("text_scale", "")) return;
                    _settings.Set("text_scale", val);
                    // Works like radio buttons: only the item whose Tag equals the new value stays
                    // checked.
                    foreach (var x in scale.DropDownItems.OfType<ToolStripMenuItem>())
                        x.Checked = (string)x.Tag == val;
                    // The scale is only read at startup, so the user is told it applies after a
                    // restart.
                    MessageBox.Show(this, "The new text size is used the next time you open BRASALIA Repair Hub.",
                        "Text size", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
                mi.Tag = val;
                mi.Checked = val == cur;
            }

            var help = top("Help");
            item(help, "Keyboard Shortcuts", Keys.None, () => MessageBox.Show(this,
                "F2  Auto-detect chip\nF3  Manual chip select\nF5  Refresh ports\nCtrl+O  Open file\nCtrl+S  Save file\nCtrl+R  Read    Ctrl+W  Write    Ctrl+E  Erase\nCtrl+0  Home    Ctrl+1..3  IC / UART / Firmware\n\nHex editor: Ctrl+Z/Y undo/redo · Ctrl+F find · F3 next · Ctrl+G goto · Ctrl+A select all · Ctrl+B bookmark · Del delete · Insert INS/OVR",
                "Keyboard Shortcuts", MessageBoxButtons.OK, MessageBoxIcon.Information));
            item(help, "Open Settings Folder…", Keys.None, () => ShellOpen(Settings.Dir));
            item(help, "Check for Updates…", Keys.None, () => CheckForUpdates(true));
            help.DropDownItems.Add(new ToolStripSeparator());
            item(help, "Privacy Policy", Keys.None, () => ShellOpen("https://www.repairhub.example/privacy-policy"));
            // The doubled ampersand shows one literal '&'; a single one would mark a mnemonic.
            item(help, "Terms && Conditions", Keys.None, () => ShellOpen("https://www.repairhub.example/terms-and-conditions"));
            // Log Out is only offered when Register.GateEnabled() returns true.
            if (Register.GateEnabled())
            {
                help.DropDownItems.Add(new ToolStripSeparator());
                item(help, "Log Out…", Keys.None, () => DoLogout());
            }
            item(help, "About…", Keys.F1, () => MessageBox.Show(this,
                "BRASALIA Repair Hub 2.2\nJALDATEC Electronics Private Limited\n\nTools, videos and the technician community - everything for TV repair in one place.\nSmart Clone tools inside.\n\nwww.repairhub.example   ·   Privacy: www.repairhub.example/privacy-policy",
                "About", MessageBoxButtons.OK, MessageBoxIcon.Information));

        }

        // ---- small UI helpers ----
        // width 0: fit the button to its label; otherwise fixed.
        public static ToolButton MakeButton(string text, string kind, int width = 0)
        {
            var b = new ToolButton { Text = text, Kind = kind };
            // Any width of zero or less fits the button to its label.
            if (width > 0) b.Width = width;
            else b.FitWidth(40);   // fit to its label — no clipped edges
            return b;
        }

        /// <summary>
        /// Maps the colour by equality against the current theme colours, and anything unmatched
        /// becomes "accent". The default width here is 110, so these buttons are fixed width unless
        /// 0 is passed.
        /// </summary>
        public static ToolButton MakeButton(string text, Color color, int width = 110)
        {
            // old Color-based callers -> map to the nearest palette kind
            string k = color == Theme.Accent ? "primary"
                : color == Theme.Success ? "success"
                : color == Theme.Warning ? "warning"
                : color == Theme.Error ? "error"
                : color == Theme.Info ? "info"
                : color == Theme.Border ? "ghost"
                : "accent";
            return MakeButton(text, k, width);
        }

        private void OnTabChanged()
        {
            // Theme fixes are reapplied to the newly selected page on every tab change.
            if (_tabs.SelectedTab != null) ThemeFix.Apply(_tabs.SelectedTab);
            Page pg = _tabs.SelectedTab;
            string key = PageKey(pg);
            // Falls back to the page key when Crumbs has no label. Tool pages get a "Smart Clone
            // ›" prefix.
            Crumbs.TryGetValue(key, out var crumb);
            crumb = crumb ?? key;
            _crumb.Text = IsTool(key) ? "Smart Clone   ›   " + crumb : crumb;
            ChatCollapse();
            // Only the simulator page shows the web controls, wired to its host's Reload; every
            // other page hides them.
            if (key == "SIMULATOR" && _simHost != null)
                ShowWebControls(_simHost.Reload, null);
            else
                HideWebControls();
            HubOnPageChanged(key);
            // The firmware and UART pages run their on-shown logic only when the page is not
            // locked.
            if (pg == _fwPage && !IsLocked(key)) FwOnShown();
            if (pg == _uartPage && !IsLocked(key)) UartOnShown();
            if (pg == _notifPage) NotifOnShown();
        }

        private void CheckLicence()
        {
            // Does nothing when licensing is turned off.
            if (!_sec.LicenseEnabled) return;
            // Device identity is read on the UI thread once, so the background check and the
            // activation window get the same values.
            string serial = _prog.DevSerial, fw = _prog.DevVersion, hw = _prog.DevName;
            Task.Run(() => _sec.Establish(serial, fw, hw)).ContinueWith(t => Ui(() =>
            {
                // A faulted task or a false result both lead to the activation window. Success is
                // logged only if the window reports LicenceOk.
                if (!t.IsFaulted && t.Result)
                {
                    LogOk("Licence: " + _sec.Reason);
                    return;
                }
                LogWarn("Licence: " + _sec.Reason);
                using (var win = new ActivationWindow(_sec, serial, fw, hw))
                {
                    win.ShowDialog(this);
                    if (win.LicenceOk) LogOk("Licence: " + _sec.Reason);
                }
            }));
        }

        private void StartupChecks()
        {
            // A faulted or skipped check stays silent. A failure logs each changed file and then
            // shows a warning dialog.
            Task.Run(() => Integrity.Verify("")).ContinueWith(t => Ui(() =>
            {
                if (t.IsFaulted) return;
                var r = t.Result;
                if (r.Skipped) return;
                if (r.Ok) { Log("Integrity check passed", Theme.FgDim); return; }
                LogErr("Integrity check FAILED: " + r.Reason);
                foreach (var f in r.BadFiles) LogErr("   " + f);
                MessageBox.Show(this,
                    "Some program files have changed since installation:\n\n  " +
                    string.Join("\n  ", r.BadFiles) +
                    "\n\nReinstall Smart Clone if you did not change them yourself.",
                    "Integrity warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }));
            // Runs in automatic mode, which says nothing unless an update is found.
            CheckForUpdates(false);
        }

        private void DoLogout()
        {
            if (MessageBox.Show(this,
                "Log out this PC? You'll need to sign in again next time, and this frees the number up for another PC.",
                "Log Out", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The form is disabled while the logout call runs in the background, and re-enabled
            // before the messages appear.
            Enabled = false;
            Task.Run(() =>
            {
                Register.Logout(out string err);
                BeginInvokeSafe(() =>
                {
                    Enabled = true;
                    if (err != null)
                        MessageBox.Show(this, err, "Log Out", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    MessageBox.Show(this, "Logged out. BRASALIA Repair Hub will now close — sign in again to continue.",
                        "Log Out", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The form closes after logout even when an error message was shown.
                    Close();
                });
            });
        }

        /// <summary>
        /// Only https links open in the browser. Other links not starting with "/" are ignored.
        /// Paths are matched by keyword in a fixed order where the first match wins:
        /// "/forum/smartclone" goes to the clone section, because that test comes first. Anything
        /// unmatched goes home.
        /// </summary>
        private void OpenPopupLink(string link)
        {
            if (link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                ShellOpen(link);
                return;
            }
            if (!link.StartsWith("/")) return;
            string l = link.ToLowerInvariant();
            if (l.Contains("smartclone") || l.Contains("simulator")) ShowSection(SecClone);
            else if (l.Contains("community") || l.Contains("forum")) ShowSection(SecCommunity);
            else if (l.Contains("video") || l.Contains("lesson") || l.Contains("learn") || l.Contains("course")) ShowSection(SecVideos);
            else if (l.Contains("library") || l.Contains("fix")) ShowSection(SecLibrary);
            else if (l.Contains("profile") || l.Contains("account")) ShowSection(SecProfile);
            else ShowSection(SecHome);
        }

        // ---- page warm-up ----
        private void StartWarmUp()
        {
            // Queues every tab page except the one already showing.
            _warm = new Queue<Control>(_tabs.TabPages.Cast<Control>().Where(p => p != _tabs.SelectedTab));
            // Warming one page per idle event keeps the UI responsive. The handler also
            // unsubscribes on close in case the queue never drains.
            Application.Idle += WarmStep;
            FormClosed += delegate { Application.Idle -= WarmStep; };
        }

        private void WarmStep(object sender, EventArgs e)
        {
            // Unsubscribes once the queue is empty or the form is gone.
            if (_warm == null || _warm.Count == 0 || IsDisposed)
            {
                Application.Idle -= WarmStep;
                return;
            }
            // A skipped page has already been dequeued, so it is never retried.
            Control c = _warm.Dequeue();
            try
            {
                // never touch a page that has a browser attached
                if (c.Controls.OfType<WebPage>().Any()) return;
                // Any exception is swallowed, so one failing page does not stop the rest of the
                // warm-up.
                ThemeFix.Apply(c);
                WarmHandles(c);
            }
            catch
            {
            }
        }

        private static void WarmHandles(Control c)
        {
            // Reading Handle forces the window handle to be created. The recursion covers every
            // descendant control.
            _ = c.Handle;
            foreach (Control ch in c.Controls) WarmHandles(ch);
        }

        // ---- light / dark theme ----
        private void SwitchTheme(bool light)
        {
            // Does nothing when the theme is unchanged, and refuses while any operation flag is
            // set.
            if (light == Theme.Light) return;
            if (_opRunning || _fwRunning || _emBusy || _bsBusy || _nfBusy || _ecBusy)
            {
                MessageBox.Show(this, "Let the running operation finish first, then switch the theme.",
                    "Theme", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Saved before the replacement form is built.
            _settings.Set("theme", light ? "light" : "dark");
            Theme.Apply(light);
            _rebuildPage = PageKey(_tabs.SelectedTab);
            // A minimized window comes back as Normal. Bounds are used only in Normal state;
            // otherwise RestoreBounds keeps the restore size.
            _rebuildState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
            _rebuildBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _rebuilding = true;
            // The replacement form is shown before this one closes, and _replacingForTheme is set
            // just before Close.
            new MainForm(new string[0]).Show();
            _replacingForTheme = true;
            Close();
        }

        /// <summary>
        /// Queues DoLogout onto the UI thread, so it can be called from any thread.
        /// </summary>
        public void RequestLogout() => BeginInvokeSafe(DoLogout);

        // ---- updates + logging ----
        private void CheckForUpdates(bool manual)
        {
            // Defaults to on. When off, only a manual check tells the user.
            if (!_settings.GetBool("check_updates", true))
            {
                if (manual) AppDialog.Info(this, "Check for Updates", "Update checks are turned off (Settings > check_updates).");
                return;
            }
            if (manual) LogInfo("Checking for updates…");
            string manifest = "https://YOUR_PROJECT_ID.supabase.co/storage/v1/object/public/brasalia-downloads/version.json";
            string installer = "https://YOUR_PROJECT_ID.supabase.co/storage/v1/object/public/brasalia-downloads/BRASALIA%20Repair%20Hub%20v2.2%20Setup.exe";
            // Passes the current version and a build string. A fault or null result counts as
            // failure.
            Task.Run(() => Updater.Check(manifest, "2.2", "20261201")).ContinueWith(t => Ui(() =>
            {
                if (IsDisposed) return;
                if (t.IsFaulted || t.Result == null)
                {
                    // With a null result there is no exception, so "no valid answer" is shown
                    // instead.
                    if (manual) AppDialog.Info(this, "Check for Updates", "Could not check for updates right now (" + (t.Exception?.InnerException.Message ?? "no valid answer") + ").");
                    return;
                }
                var u = t.Result;
                // A non-empty Problem is logged before the availability test, whatever the
                // outcome.
                if (u.Problem.Length > 0) LogWarn("Update refused: " + u.Problem);
                if (!u.Available)
                {
                    if (manual) AppDialog.Info(this, "Up to date", "You have the latest version (2.2).");
                    return;
                }
                // Shows Latest, falling back to LatestBuild. Critical changes only the prompt
                // wording; both ask for Yes.
                string msg = "A newer version is available: " + (u.Latest ?? u.LatestBuild) +
                             "\nYou have 2.2.\n\n" +
                             (string.IsNullOrEmpty(u.Notes) ? "" : u.Notes + "\n\n") +
                             (u.Critical ? "This update is required. Download it now?" : "Download it now?");
                // Falls back to the fixed installer link when the answer has no Url.
                if (AppDialog.Confirm(this, "Update available", msg) == DialogResult.Yes)
                    ShellOpen(string.IsNullOrEmpty(u.Url) ? installer : u.Url);
            }));
        }

        public void Log(string msg, Color color)
        {
            // Calls from other threads re-enter Log on the UI thread. Errors from BeginInvoke are
            // swallowed, so logging never throws.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => Log(msg, color))); }
                catch
                {
                }
                return;
            }
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\n";
            // Moving the caret to the end with an empty selection makes SelectionColor apply only
            // to the appended line.
            _log.SelectionStart = _log.TextLength;
            _log.SelectionLength = 0;
            _log.SelectionColor = color;
            _log.AppendText(line);
            // Above 3000 lines, everything before line index 1000 is deleted: 3001 lines drop to
            // 2001. ReadOnly is lifted only for the deletion.
            if (_log.Lines.Length > 3000)
            {
                // stop before output gets too long: drop the oldest lines
                _log.Select(0, _log.GetFirstCharIndexFromLine(1000));
                _log.ReadOnly = false;
                _log.SelectedText = "";
                _log.ReadOnly = true;
            }
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
            // The file line gets a date prefix in front of the time and CRLF endings. Write errors
            // are ignored.
            if (_logFile != null)
            {
                try
                {
                    File.AppendAllText(_logFile,
                        DateTime.Now.ToString("yyyy-MM-dd ") + line.Replace("\n", "\r\n"));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Colour shorthands for Log.
        /// </summary>
        public void LogInfo(string m) => Log(m, Theme.Info);
        public void LogOk(string m) => Log(m, Theme.Success);
        public void LogWarn(string m) => Log(m, Theme.Warning);
        public void LogErr(string m) => Log(m, Theme.Error);

        /// <summary>
        /// Runs the action inline on the UI thread, otherwise queues it without waiting. Actions
        /// for a disposed form are dropped.
        /// </summary>
        public void Ui(Action a)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(a); }
                catch
                {
                }
            }
            else a();
        }

        // ---- connection state ----
        private void SetConnState(string text, Color color, string led)
        {
            // Updates the status label and LED together.
            _connLbl.Text = text;
            _connLbl.ForeColor = color;
            _led.State = led;
        }

        private void AutoScan()
        {
            // Prevents overlapping scans and scans during connect or disconnect; _scanBusy is
            // cleared in the continuation.
            if (_scanBusy || _connecting || _disconnecting) return;
            _scanBusy = true;
            // Connection state is captured on the UI thread before the background work.
            bool wasOnline = _prog.Connected;
            string prevPort = _prog.PortName;
            Task.Run(() =>
            {
                bool dropped = false;
                if (wasOnline)
                {
                    // The link counts as dropped if the port vanished or the link is not alive. A
                    // probe is tried only while no other user owns the link, and it gets a
                    // callback that reports whether the link is still free.
                    if (!CdcProgrammer.PortPresent(prevPort) || !_prog.LinkAlive) dropped = true;
                    else if (!LinkBusy())
                    {
                        if (!_prog.Probe(1000, () => !LinkBusy())) dropped = true;
                    }
                }
                List<PortEntry> ports = null;
                // Ports are listed only when offline or dropped; a listing error yields an empty
                // list. Both results travel back in an object array.
                if (!wasOnline || dropped) { try { ports = CdcProgrammer.GetPorts(); } catch { ports = new List<PortEntry>(); } }
                return new object[] { dropped, ports };
            }).ContinueWith(t => Ui(() =>
            {
                _scanBusy = false;
                if (t.IsFaulted || IsDisposed) return;
                bool dropped = (bool)t.Result[0];
                var ports = (List<PortEntry>)t.Result[1];
                // A drop cancels any running operation, disconnects, and skips auto-connect for
                // this round.
                if (dropped && _prog.Connected)
                {
                    // stop any operation still using the link before dropping it
                    if (_opRunning || _emBusy)
                        _prog.Cancel();
                    DoDisconnect(false);
                    return;
                }
                // ports stays null while a healthy link is online, so OnScan is not called.
                if (ports != null && !_prog.Connected) OnScan(ports);
            }));
        }

        // true while this tool, the UART terminal, the power supply or an operation owns the link
        private bool LinkBusy() => _uartOpen || _irRunning || _emBusy || _opRunning || _fwRunning || _connecting;

        // Called after a tool operation on every page: drop the port if the link went silent.
        private void DropIfLinkDead()
        {
            // Does nothing during connect or disconnect, when offline, or while the link is alive.
            if (_disconnecting || _connecting || !_prog.Connected || _prog.LinkAlive) return;
            DoDisconnect(false);
        }

        private void OnScan(List<PortEntry> ports)
        {
            if (_connecting || _prog.Connected || _disconnecting) return;
            // Keeps only bad ports that are still present (ignoring case), so an unplugged port is
            // retried when it returns.
            _badPorts.IntersectWith(new HashSet<string>(ports.Select(p => p.Port), StringComparer.OrdinalIgnoreCase));
            // After a manual disconnect, ports are listed but never connected automatically.
            if (_manualDisconnect || ports.Count == 0) return;
            // Order of choice: the last-used port, then the first STM port, then any port not
            // marked bad. With COM3 (plain) and COM5 (STM) present and last_port set to COM7, COM5
            // is chosen.
            string want = _settings.Get("last_port", "");
            string target = null;
            foreach (var p in ports)
                if (p.Port == want && !_badPorts.Contains(p.Port)) { target = p.Port; break; }
            if (target == null)
                foreach (var p in ports)
                    if (p.IsStm && !_badPorts.Contains(p.Port)) { target = p.Port; break; }
            if (target == null)
                foreach (var p in ports)
                    if (!_badPorts.Contains(p.Port)) { target = p.Port; break; }
            if (target != null) DoConnect(target, true);
        }

        private void ToggleConnect()
        {
            if (_connecting) return;
            if (_prog.Connected)
            {
                // Setting _manualDisconnect stops OnScan from reconnecting on its own. The UART
                // and IR capture are closed first.
                _manualDisconnect = true;
                if (_uartOpen) UartClose();
                if (_irRunning) IrStopCapture();   // close the port we would otherwise leave open
                // an operation may still own the link — stop it before closing the port
                if (_opRunning || _emBusy) _prog.Cancel();
                DoDisconnect(true);
            }
            else
            {
                // A manual connect clears the flag and the bad-port list, and lets DoConnect
                // choose the port.
                _manualDisconnect = false;
                _badPorts.Clear();
                DoConnect(null, false);
            }
        }
    }
}
