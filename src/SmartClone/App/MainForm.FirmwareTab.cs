/*
 * Builds the firmware-update tab of the main form and runs the flow around the external programmer
 * engine that it relies on: finding and test-launching the engine, downloading it, installing the
 * USB driver, and animating the progress ring. BuildFwTab lays out a fixed left column (device
 * line, step guide, file picker, update-mode help, engine row) and a centred ring, status text,
 * bar and percentage, then calls FwFindEngine and FwSync. FwAnimTick reads the shared fields
 * _fwState, _fwPhase, _fwTarget and _fwPctValue to ease the displayed percentage. Engine tests,
 * downloads and driver installs run on background tasks whose continuations go through Ui(...)
 * before touching controls. Finding or downloading an engine leads on to FwEnsureDriver, and the
 * settings key "stm32_prog_path" carries the chosen engine path between these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using SmartClone.Firmware;
using SmartClone.Protocol;

namespace SmartClone.App
{
    public partial class MainForm : Form
    {
        // ---------------------------------------------------------------------------
        // FIRMWARE UPDATE
        // ---------------------------------------------------------------------------
        void BuildFwTab()
        {
            // The page is added to _tabs before any of its contents are built, so the tab exists
            // even while it is still being filled.
            _fwPage = MakePage("FIRMWARE UPDATE");
            _tabs.Add(_fwPage);
            var left = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 404,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, BackColor = Theme.Bg,
                Padding = new Padding(0, 0, 8, 0) };

            // --- Device line
            var devCard = new BoxPanel { Width = 362, Height = 44, Margin = new Padding(0, 0, 0, 12) };
            // The dot starts in the error colour with a "not detected" label, so the device line
            // shows no board until FwCheckDevice reports one.
            _fwDevDot = new Label { Text = "●", Font = Theme.F("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Theme.Error, AutoSize = true, Location = new Point(10, 8), BackColor = Theme.Surface };
            _fwDevLbl = new Label { Text = "Not detected — enter USB UPDATE mode", Font = Theme.UIBold,
                ForeColor = Theme.Muted, AutoSize = false, Size = new Size(226, OutcomeMinLines),
                Location = new Point(34, 12), AutoEllipsis = true, BackColor = Theme.Surface };
            _fwBtnDevice = new ToolButton { Text = "CHECK", Icon = "⟳", Kind = "ghost",
                Font = Theme.BtnSm, Size = new Size(88, 30), Location = new Point(266, 7) };
            // CHECK doesn't start the update — it only checks whether the board is in update
            // mode, and reports what it finds.
            _fwBtnDevice.Click += (s, e) => FwCheckDevice(null);
            // All three controls sit at fixed pixel positions inside the 44 px high card: dot at
            // x=10, label from x=34 and 226 wide, button from x=266.
            devCard.Controls.AddRange(new Control[] { _fwDevDot, _fwDevLbl, _fwBtnDevice });
            left.Controls.Add(devCard);

            // --- Steps card
            var stepsCard = new Card("UPDATE STEPS", "⬆", Theme.AccentHov, 12) { Width = 362, Height = 184, Margin = new Padding(0, 0, 0, 12) };
            // Each entry pairs a title with a one-line description, and the loop below reads
            // exactly three entries by index.
            string[][] steps = { new[] { "LOAD", "Pick your firmware (.bin) file" },
                             new[] { "FLASH", "Tap UPDATE to start flashing" },
                             new[] { "DONE", "Wait for the ring to fill — keep USB connected" } };
            for (int i = 0; i < 3; i++)
            {
                // Rows are 42 px apart, so step 1 starts at y=0, step 2 at y=42 and step 3 at
                // y=84, with each description 19 px below its title.
                int y = i * 42;
                var num = new Label { Text = (i + 1).ToString(), Font = Theme.Big, BackColor = Theme.Overlay,
                    ForeColor = Theme.Muted, Size = new Size(30, 30), Location = new Point(0, y + 2), TextAlign = ContentAlignment.MiddleCenter };
                var t = new Label { Text = steps[i][0], Font = Theme.F("Segoe UI", 10f, FontStyle.Bold),
                    ForeColor = Theme.Fg, AutoSize = true, Location = new Point(42, y), BackColor = Theme.Surface };
                var d = new Label { Text = steps[i][1], Font = Theme.Small, ForeColor = Theme.FgDim,
                    AutoSize = true, Location = new Point(42, y + 19), BackColor = Theme.Surface };
                stepsCard.Body.Controls.AddRange(new Control[] { num, t, d });
                // The controls of each row are stored as a triple in the order number, title,
                // description, and the list index matches the step index.
                _fwSteps.Add(new[] { num, t, d });
            }
            left.Controls.Add(stepsCard);

            // --- File row
            var fileCard = new BoxPanel { Width = 362, Height = 56, Cursor = Cursors.Hand };
            fileCard.Controls.Add(new Label { Text = "📄", Font = Theme.F("Segoe UI", 15f, FontStyle.Regular),
                AutoSize = true, Location = new Point(10, 12), BackColor = Theme.Surface });
            fileCard.Controls.Add(new Label { Text = "FIRMWARE FILE", Font = Theme.BtnSm, ForeColor = Theme.FgDim,
                AutoSize = true, Location = new Point(46, 9), BackColor = Theme.Surface });
            _fwFileLbl = new Label { Text = "No file selected", Font = Theme.Mono, ForeColor = Theme.Muted,
                AutoSize = false, Size = new Size(306, 18), Location = new Point(46, 28),
                AutoEllipsis = true, BackColor = Theme.Surface };
            fileCard.Controls.Add(_fwFileLbl);
            // Picking is ignored while _fwRunning is set, so the firmware file cannot change
            // during a flash.
            EventHandler pick = (s, e) => { if (!_fwRunning) FwPickFile(); };
            fileCard.Click += pick;
            // A click on a child label does not raise the panel's Click, so the same handler is
            // attached to every child as well; this runs after _fwFileLbl is added, so that label
            // is covered too.
            foreach (Control ctl in fileCard.Controls)
            {
                ctl.Click += pick; ctl.Cursor = Cursors.Hand;
            }
            new ToolTip().SetToolTip(_fwFileLbl, "Click to choose a different firmware file");
            left.Controls.Add(fileCard);

            // --- How to enter update mode
            var howCard = new Card("HOW TO ENTER UPDATE MODE", "⚡", Theme.WarningHov, 12) { Width = 362, Height = 434, Margin = new Padding(0, 12, 0, 0) };
            var how = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Surface };
            how.Controls.Add(new Label { Text = "Method 1 — From Device Menu", Font = Theme.UIBold, ForeColor = Theme.Info, AutoSize = true });
            how.Controls.Add(new Label { Text = "Settings  →  USB UPDATE  →  OK", ForeColor = Theme.Fg, AutoSize = true, Margin = new Padding(16, 2, 0, 6) });
            how.Controls.Add(new Label { BackColor = Theme.Border, Size = new Size(332, 1), Margin = new Padding(0, 2, 0, 6) });
            how.Controls.Add(new Label { Text = "Method 2 — Hardware Buttons", Font = Theme.UIBold, ForeColor = Theme.WarningHov, AutoSize = true, Margin = new Padding(3, 0, 0, 4) });
            // The animation sits between the Method 2 heading and the numbered steps because the
            // FlowLayoutPanel stacks controls in the order they are added.
            var anim = new DeviceAnim { Size = new Size(320, 150) }; how.Controls.Add(anim);
            string[][] hb = { new[] { "❶", "Hold BOOT button" },
                              new[] { "❷", "While holding BOOT, press RESET" },
                              new[] { "❸", "Release both — screen goes blank (normal!)" },
                              new[] { "❹", "Connect USB to PC — ready to flash" } };
            // Colours are matched to hb by index, so the first step uses WarningHov and the fourth
            // uses AccentHov.
            Color[] bc = { Theme.WarningHov, Theme.Info, Theme.SuccessHov, Theme.AccentHov };
            for (int i = 0; i < 4; i++)
            {
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 1, 0, 0) };
                row.Controls.Add(new Label { Text = hb[i][0], Font = Theme.F("Segoe UI", 11f, FontStyle.Regular), ForeColor = bc[i], AutoSize = true });
                row.Controls.Add(new Label { Text = hb[i][1], Font = Theme.Small, ForeColor = Theme.Fg, AutoSize = true, Margin = new Padding(0, 5, 0, 0) });
                how.Controls.Add(row);
            }
            how.Controls.Add(new Label
            {
                Text = "⚠  Screen goes blank in boot mode — this is normal.\n    The device is ready for firmware update.",
                Font = Theme.Small, ForeColor = Theme.FgDim, AutoSize = true, Margin = new Padding(3, 4, 0, 0)
            });
            howCard.Body.Controls.Add(how);
            left.Controls.Add(howCard);

            // --- Engine location (download or point at STM32 CubeProgrammer)
            _fwServerLbl = new Label { Text = "", Font = Theme.Small, ForeColor = Theme.FgDim,
                AutoSize = true, MaximumSize = new Size(362, 0), Margin = new Padding(3, 12, 0, 0), Cursor = Cursors.Hand };
            // The label only acts as a link while its text contains "click", so any wording set
            // elsewhere without that word turns the download action off.
            _fwServerLbl.Click += (s, e) => { if (!_fwRunning && _fwServerLbl.Text.Contains("click")) FwDownload(); };
            left.Controls.Add(_fwServerLbl);
            var engRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
            _fwBtnEngine = new ToolButton { Text = "LOCATE ENGINE…", Kind = "ghost", Font = Theme.BtnSm, Height = 28 };
            // FitWidth is called after Text and Font are set, because the width it chooses depends
            // on them.
            _fwBtnEngine.FitWidth(40);
            _fwBtnEngine.Click += (s, e) => FwLocateEngine();
            _fwBtnFixEngine = new ToolButton { Text = "FIX ENGINE…", Kind = "warning", Font = Theme.BtnSm, Height = 28, Visible = false };
            _fwBtnFixEngine.FitWidth(40);
            _fwBtnFixEngine.Click += (s, e) => FwFixEngine();
            _fwEngineLbl = new Label { AutoSize = true, Font = Theme.Small, ForeColor = Theme.FgDim,
                MaximumSize = new Size(232, 0), Margin = new Padding(4, 6, 0, 0) };
            engRow.Controls.AddRange(new Control[] { _fwBtnEngine, _fwBtnFixEngine, _fwEngineLbl });
            left.Controls.Add(engRow);

            // The right side is a Fill panel that holds a fixed-size centre group of MascotW by
            // 440 px.
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            var centre = new Panel { Size = new Size(MascotW, 440), BackColor = Theme.Bg };
            _fwRing = new FwRing { Size = new Size(300, 300), Location = new Point(30, 4) };
            _fwRing.Click += (s, e) => FwRingClick();
            _fwStatus = new Label { Text = "Tap  LOAD  to choose a firmware file", Font = Theme.Big, ForeColor = Theme.Muted,
                Size = new Size(MascotW, 48), Location = new Point(0, 314), TextAlign = ContentAlignment.TopCenter };
            _fwBar = new FlatBar { Size = new Size(300, 10), Location = new Point(30, 366), Fill = Theme.Success };
            _fwPct = new Label { Text = "", Font = Theme.Mono, ForeColor = Theme.FgDim, Size = new Size(MascotW, OutcomeMinLines), Location = new Point(0, 380), TextAlign = ContentAlignment.TopCenter };
            centre.Controls.AddRange(new Control[] { _fwRing, _fwStatus, _fwBar, _fwPct });
            right.Controls.Add(centre);
            // Recentres the group on every resize and clamps at 0, so a panel 100 px narrower than
            // the group puts it at x=0 instead of x=-50.
            right.Resize += (s, e) => centre.Location = new Point(Math.Max(0, (right.Width - centre.Width) / 2),
                                                                  Math.Max(0, (right.Height - centre.Height) / 2));
            // The tick handler is attached here, but nothing in this method starts the timer.
            _fwAnim.Tick += (s, e) => FwAnimTick();
            // The Fill panel is added before the left column so the column is docked first and the
            // Fill panel only takes the space that is left over.
            _fwPage.Controls.Add(right);
            _fwPage.Controls.Add(left);

            // The engine lookup runs while the tab is being built, so the engine label and FIX
            // ENGINE button already reflect the engine when the tab is first shown.
            FwFindEngine();
            FwSync();
        }
        void FwAnimTick()
        {
            // Each tick moves the shown value a fraction of the remaining gap, so large jumps slow
            // down as they close in.
            const double speed = 0.12;          // ease toward the target, like a resistive needle
            double d = _fwTarget - _fwPctValue;
            // Inside 0.05 of the target the value snaps onto it; outside that it steps toward the
            // target and is clamped so it never overshoots.
            if (Math.Abs(d) > 0.05)
            {
                // The step has a floor of 0.3: a gap of 50 gives max(0.3, 6) = 6, while a gap of 1
                // gives 0.3 instead of 0.12.
                double step = Math.Max(0.3, Math.Abs(d) * speed);
                _fwPctValue = d > 0 ? Math.Min(_fwTarget, _fwPctValue + step) : Math.Max(_fwTarget, _fwPctValue - step);
            }
            else
            {
                _fwPctValue = _fwTarget;
                // while the programmer is flashing across sectors, keep a thin motion on the
                // gauge up to a cap just short of the text phase, so it always feels alive
                if (_fwPctValue < 95 && (_fwPhase == "erase" || _fwPhase == "write" || _fwPhase == "verify"))
                {
                    // Each phase has its own ceiling: erase stops at 28, write at 78 and verify at
                    // 95.
                    double cap = _fwPhase == "erase" ? 28 : (_fwPhase == "write" ? 78 : 95);
                    if (_fwPctValue < cap) _fwTarget = Math.Min(cap, _fwPctValue + 0.05);
                }
            }
            _fwRing.Set(_fwState, _fwPctValue);
            // The bar gets the percentage times ten as an int, so 42.37% becomes 423.
            _fwBar.Value = (int)(_fwPctValue * 10);
            // The percentage text is shown only in the busy and done states; every other state
            // clears it.
            _fwPct.Text = _fwState == "busy" ? ((int)_fwPctValue) + "%  flashing…" : _fwState == "done" ? "100%  complete" : "";
            // The timer keeps running during a flash, which is what keeps the creep going; it
            // stops only when not running and the value has settled on its target.
            if (!_fwRunning && Math.Abs(_fwTarget - _fwPctValue) < 0.05) _fwAnim.Stop();
        }

        // The ring is the main button now: click it to move the flow forward.
        void FwRingClick()
        {
            // What a click does depends on _fwState: load picks a file, update starts flashing,
            // done resets; a click in any other state, such as busy, does nothing.
            if (_fwState == "load") FwPickFile();
            else if (_fwState == "update") FwStart();
            else if (_fwState == "done")
            {
                // After a finished flash the state goes back to update and the shown value to 0,
                // so the next board can be flashed without reloading the file.
                _fwState = "update"; _fwPctValue = 0; FwStatus("Ready — tap  UPDATE  to flash the next board", Theme.Fg); FwSync();
            }
        }
        void FwFindEngine()
        {
            // The saved path, or an empty string if none is saved, is passed to Find; a null
            // result means no engine could be found.
            _stm32 = Stm32Flasher.Find(_settings.Get("stm32_prog_path", ""));
            if (_stm32 == null)
            {
                // There are three outcomes: no engine, engine with missing support files, or files
                // present and then test-launched in the background.
                _fwEngineProblem = "The firmware update engine (STM32_Programmer_CLI.exe) was not found on this PC.\n\n" +
                                   "Press DOWNLOAD ENGINE to download it (about 70 MB, one time only).\n" +
                                   "Or, if STM32CubeProgrammer is already installed, press SEARCH THIS PC / LOCATE ENGINE.";
                _fwEngineLbl.Text = "Update engine not found"; _fwEngineLbl.ForeColor = Theme.Warning;
                _fwBtnFixEngine.Visible = true;
                new ToolTip().SetToolTip(_fwEngineLbl, _fwEngineProblem);
                return;
            }
            // Only this branch writes the missing file names to the log; the no-engine branch only
            // updates the label and tooltip.
            var missing = Stm32Flasher.MissingDlls(_stm32);
            if (missing.Count > 0)
            {
                _fwEngineProblem = Stm32Flasher.MissingMessage(_stm32);
                _fwEngineLbl.Text = "Engine incomplete — " + missing.Count + " support file(s) missing";
                _fwEngineLbl.ForeColor = Theme.Error;
                _fwBtnFixEngine.Visible = true;
                new ToolTip().SetToolTip(_fwEngineLbl, _fwEngineProblem);
                LogErr("Firmware engine incomplete — missing: " + string.Join(", ", missing));
                return;
            }
            // Files present — but the engine can still fail to launch. Test it once, in the background.
            _fwEngineLbl.Text = "Checking engine…";
            _fwEngineLbl.ForeColor = Theme.Muted;
            // The path is copied into a local so the background test and its result tooltip refer
            // to the engine that was actually tested.
            var prog = _stm32;
            // A lambda cannot hand back an out parameter, so the task returns an object array with
            // the result at index 0 and the reason at index 1.
            _ = System.Threading.Tasks.Task.Run(() => { var ok = Stm32Flasher.EngineWorks(prog, out var why); return new object[] { ok, why }; })
                  .ContinueWith(t => Ui(() =>
                  {
                      // IsFaulted is checked before t.Result because reading Result on a faulted
                      // task throws; a fault counts as not working and its base exception message
                      // becomes the reason.
                      bool ok = !t.IsFaulted && (bool)t.Result[0];
                      string why = t.IsFaulted ? t.Exception.GetBaseException().Message : (string)t.Result[1];
                      _fwEngineLbl.Text = ok ? "Engine ready" : "Engine cannot run";
                      _fwEngineLbl.ForeColor = ok ? Theme.FgDim : Theme.Error;
                      // Clearing _fwEngineProblem on success makes FwFixEngine fall back to its
                      // generic message.
                      _fwEngineProblem = ok ? null : why;
                      _fwBtnFixEngine.Visible = !ok;
                      new ToolTip().SetToolTip(_fwEngineLbl, ok ? prog : why);
                      if (!ok) LogErr("Firmware engine: " + why.Replace("\n", " "));
                  }));
        }

        // Opens the engine diagnostic window if the engine is incomplete or won't launch.
        void FwFixEngine()
        {
            // If no problem text was recorded, the dialog shows this general message instead.
            var msg = _fwEngineProblem ?? "The firmware update engine is not working.";
            var fd = new Form { Text = "Firmware update engine", ClientSize = new Size(820, 440), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                BackColor = Theme.Bg, ForeColor = Theme.Fg, Font = Theme.UI,
                AutoScaleDimensions = Theme.AutoScaleDims, AutoScaleMode = AutoScaleMode.Dpi };
            // ShowDialog does not dispose the form, so the finally block does it whether the
            // dialog closes normally or throws.
            try
            {
                Brand.Apply(fd);
                var body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    BackColor = Theme.HexBg, ForeColor = Theme.Fg, Font = Theme.Mono,
                    BorderStyle = BorderStyle.None, Text = msg.Replace("\n", "\r\n"), TabStop = false };
                // Once the dialog is shown, a background task calls DismissBlockingDialog every
                // 300 ms, up to 8 times (about 2.4 s), and stops at the first false result or
                // exception.
                fd.Shown += (_, __) => System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 8; i++)
                    {
                        System.Threading.Thread.Sleep(300);
                        try { if (!SafeIO.DismissBlockingDialog()) break; } catch { break; }
                    }
                });
                var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = RailW, FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(0, 8, 10, 0), BackColor = Theme.Bg };
                var btnClose = new ToolButton { Text = "CLOSE", Kind = "ghost", Width = 90 };
                btnClose.Click += (s, e) => fd.Close();
                var btnPick = new ToolButton { Text = "LOCATE ENGINE…", Kind = "primary", Width = 150 };
                btnPick.Click += (s, e) => FwLocateEngine();
                var btnOpen = new ToolButton { Text = "OPEN ENGINE FOLDER", Kind = "ghost", Width = 170 };
                // If no engine path is known, MainExe may return null; it is replaced with an
                // empty string before the directory is taken.
                btnOpen.Click += (s, e) => ShellOpen(System.IO.Path.GetDirectoryName(Stm32Flasher.MainExe(_stm32) ?? "") ?? "");
                var btnSearch = new ToolButton { Text = "SEARCH THIS PC", Kind = "success", Width = 150 };
                // This flag and the disabled button both stop a second search from starting while
                // one is running.
                bool searching = false;
                btnSearch.Click += async (s, e) =>
                {
                    if (searching) return; searching = true; btnSearch.Text = "SEARCHING…"; btnSearch.Enabled = false;
                    // Progress is created on the UI thread, so each reported directory updates the
                    // text box through the context captured there.
                    IProgress<string> prog = new Progress<string>(dir => body.Text = "Searching this PC for STM32CubeProgrammer…\r\n" + dir);
                    try
                    {
                        // The search runs off the UI thread and is given fd.IsDisposed as a stop
                        // check, so closing the dialog can end the walk early.
                        var found = await System.Threading.Tasks.Task.Run(() => Stm32Flasher.SearchPc(() => fd.IsDisposed, prog.Report));
                        if (found == null)
                        {
                            body.Text = "No installed STM32CubeProgrammer was found on this PC.\r\n\r\nTry DOWNLOAD ENGINE or LOCATE ENGINE.";
                            return;
                        }
                        // The found path is saved first so FwFindEngine reads it, then the driver
                        // step runs without forcing.
                        _settings.Set("stm32_prog_path", found);
                        body.Text = "Engine found:\r\n" + found + "\r\n\r\nPress ✕.";
                        LogOk("Firmware engine located: " + found);
                        FwFindEngine(); FwEnsureDriver(force: false);
                    }
                    catch (Exception ex)
                    {
                        body.Text = "Search failed:\r\n" + ex.Message + "\r\n\r\nTry GET STM32CUBEPROGRAMMER or LOCATE ENGINE.";
                        LogErr("Engine search failed: " + ex.Message);
                    }
                    finally { searching = false; btnSearch.Text = "SEARCH THIS PC"; btnSearch.Enabled = true; }
                };
                var btnGet = new ToolButton { Text = "GET STM32CUBEPROGRAMMER", Kind = "warning", Width = 210 };
                btnGet.Click += (s, e) => ShellOpen("https://www.st.com/en/development-tools/stm32cubeprog.html");
                var btnDownload = new ToolButton { Text = "DOWNLOAD ENGINE", Kind = "primary", Width = 170 };
                btnDownload.Click += (s, e) => FwDownloadEngine();
                // The STM32 DFU device only appears in Device Manager once its driver is installed —
                // offer it here too, so the driver never blocks the engine diagnostic flow.
                var drvPath = Stm32Flasher.DriverInstaller(_stm32);
                var btnDriver = new ToolButton { Text = "INSTALL USB DRIVER", Kind = "ghost", Width = 170, Enabled = drvPath != null };
                btnDriver.Click += (s, e) => FwInstallDriver();
                // The bar flows right to left, so CLOSE sits at the right edge and the buttons
                // appear in reverse of this list.
                bar.Controls.AddRange(new Control[] { btnClose, btnDownload, btnSearch, btnPick, btnOpen, btnDriver, btnGet });
                fd.Controls.Add(body); fd.Controls.Add(bar);
                fd.Controls.Add(Brand.Band("Firmware update engine", "STM32_Programmer_CLI support files", HoldRepeatMs));
                fd.ShowDialog(this);
            }
            finally { (fd as IDisposable)?.Dispose(); }
        }
        static void ShellOpen(string target)
        {
            // Any launch failure is swallowed, so a bad path or unopenable target simply does
            // nothing.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
        }

        /// <summary>Downloads the engine ZIP and installs it automatically.</summary>
        void FwDownloadEngine()
        {
            // Only one download runs at a time; the flag is cleared in the continuation on both
            // success and failure.
            if (_engineDownloading) return;
            _engineDownloading = true;
            _fwBtnFixEngine.Enabled = false;
            _fwEngineLbl.Text = "Downloading update engine…";
            _fwEngineLbl.ForeColor = Theme.Info;
            LogInfo("Downloading the firmware update engine…");
            var prog = new Progress<long[]>(p =>
            {
                // p[0] is bytes received and p[1] the total; with no known total the percent is
                // left out. For example, 35,000,000 of 70,000,000 gives "50%  " through long
                // division.
                var pct = p[1] > 0 ? (p[0] * 100 / p[1]) + "%  " : "";
                _fwEngineLbl.Text = "Downloading update engine… " + pct + "(" + Protocol.ChipDb.FmtSize(p[0]) + ")";
            });
            // The task's result is the installed engine path, which the success branch saves and
            // then checks again.
            _ = EngineDownloader.InstallAsync(AppInfo.EngineZipUrls, "8252636c0129b8e77333f57290b612166b28589a2123a7231ec6672d24fdd422", prog)
                .ContinueWith(t => Ui(() =>
                {
                    _engineDownloading = false;
                    _fwBtnFixEngine.Enabled = true;
                    // On failure the fixed-engine button was already re-enabled above, so the
                    // retry named in the message is available straight away.
                    if (t.IsFaulted)
                    {
                        var why = t.Exception.GetBaseException().Message;
                        _fwEngineLbl.Text = "Engine download failed — press FIX ENGINE to retry";
                        _fwEngineLbl.ForeColor = Theme.Error;
                        LogErr("Engine download failed: " + why);
                        MessageBox.Show(this, "Couldn't download the firmware update engine:\n\n" + why +
                            "\n\nCheck your internet connection and press FIX ENGINE → DOWNLOAD ENGINE to retry.",
                            "Engine download failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The new path replaces any earlier one before FwFindEngine re-runs the
                    // missing-file check and the test launch.
                    _settings.Set("stm32_prog_path", t.Result);
                    LogOk("Firmware update engine installed: " + t.Result);
                    FwFindEngine();
                    // a fresh engine may also mean a fresh driver set — (re)install it once
                    FwEnsureDriver(false);
                }));
        }

        /// <summary>Installs the STM32 DFU driver if it isn't installed yet, and remembers a successful
        /// install so later update sessions skip it. Runs in the background; safe to call repeatedly.</summary>
        void FwEnsureDriver(bool force, bool thenRecheck = false)
        {
            // Checks are made in order: an install already running, an attempt already made this
            // session unless forced, and no engine at all.
            if (_driverBusy || (_driverTried && !force) || _stm32 == null) return;
            // A successful install is remembered in settings, so later sessions skip this unless
            // forced.
            if (!force && _settings.GetBool("dfu_driver_ok")) return;
            // The driver file path is read on the UI thread before the task starts and is captured
            // by the lambda.
            var inf = Stm32Flasher.DriverInf(_stm32);
            _driverBusy = true;
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                // already installed in the driver store? then there's nothing to do
                if (!force && Stm32Flasher.DfuDriverInstalled()) return new object[] { true, null, true };
                if (inf == null) return new object[] { false, "No USB driver files next to the engine — use FIX ENGINE → DOWNLOAD ENGINE", false };
                var ok = Stm32Flasher.InstallDfuDriver(inf, out var why);
                return new object[] { ok, why, false };
            }).ContinueWith(t => Ui(() =>
            {
                // _driverTried is set whatever the outcome, so a failed automatic attempt is not
                // repeated this session; only a forced call runs again.
                _driverBusy = false; _driverTried = true;
                bool ok = (bool)t.Result[0]; string why = (string)t.Result[1]!; bool already = (bool)t.Result[2];
                if (ok) _settings.Set("dfu_driver_ok", "1");
                if (why != null) Log(why, ok ? Theme.Success : Theme.Warning);
                if (!ok)
                {
                    _fwDevLbl.Text = "USB update driver not installed — press UPDATE to try again";
                    _fwDevLbl.ForeColor = Theme.Warning;
                }
                else if (!already && thenRecheck) FwCheckDevice(null);   // first install: find the now-visible board
            }));
        }

        /// <summary>Fix-engine window action: install the USB driver only.</summary>
        void FwInstallDriver() => FwEnsureDriver(force: true, thenRecheck: true);

        void FwLocateEngine()
        {
            // The using declaration disposes the dialog when the method returns, including on the
            // early return after Cancel.
            using var ofd = new OpenFileDialog
            {
                Title = "Locate STM32_Programmer_CLI.exe",
                Filter = "STM32_Programmer_CLI.exe|STM32_Programmer_CLI.exe|All files|*.*",
                RestoreDirectory = true
            };
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            // The chosen path is saved before it is checked, and FwFindEngine then shows any
            // missing files or launch failure on the label.
            _settings.Set("stm32_prog_path", ofd.FileName);
            FwFindEngine();
            // The missing-file check is repeated here only so the log line names the missing files
            // for the chosen path.
            var missing = Stm32Flasher.MissingDlls(ofd.FileName);
            if (missing.Count > 0) { LogWarn("Selected engine is missing: " + string.Join(", ", missing)); return; }
            LogOk("Firmware engine located: " + ofd.FileName);
        }
    }
}
