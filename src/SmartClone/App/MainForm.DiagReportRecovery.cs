/*
 * Shows a boot-log diagnose report and runs the three recovery wizards: easy, super and partition.
 * The report window turns a BootLogAnalyzer's findings into severity pills and one card per
 * finding, and can save or copy the same content as plain text. RunRecovery builds one modal
 * wizard window, sets the shared _recov* flags and _easy* controls, and starts a background thread
 * when the window is shown. That thread opens a UartTap and calls EasyRun, which works in three
 * steps: detect the processor from boot lines, open the bootloader console, then recover, wipe or
 * flash. Worker-side UI changes go through Ui(...), and every loop polls _recovCancel so the
 * wizard can be cancelled.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using SmartClone.Protocol;

namespace SmartClone.App;

// =====================================================================
// MainForm: Diagnose report, Easy Auto / Super / Partition Recovery wizards.
// =====================================================================
public partial class MainForm
{
    // Per-finding report of what the boot log says, worst first.
    void ShowDiagReport(BootLogAnalyzer a)
    {
        // The chip name feeds the header, the text report's title and the suggested file name.
        var chip = Diag.ChipNames[a.Chipset];
        var win = ToolWindow("Diagnose Report", 640, 640);
        win.FormBorderStyle = FormBorderStyle.Sizable;
        var head = new Panel { Dock = DockStyle.Top, Height = 34 };
        head.Controls.Add(new Label { Text = "🔍 DIAGNOSE REPORT", Font = Theme.Big, ForeColor = Theme.Accent, AutoSize = true, Left = 12, Top = 6 });
        head.Controls.Add(new Label { Text = "Chipset: " + chip, Font = Theme.UIBold, ForeColor = Theme.Info, AutoSize = true, Left = 440, Top = 8, Anchor = AnchorStyles.Top | AnchorStyles.Right });
        var pills = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, Padding = new Padding(10, 2, 0, 0) };
        // A zero or negative count adds no pill, so only severities that actually occur are shown;
        // the bootloop flag passes 1 so its pill appears whenever the flag is set.
        void Pill(int n, string label, Color c)
        {
            if (n <= 0) return;
            pills.Controls.Add(new Label { Text = $" {n} {label} ", BackColor = c, ForeColor = Color.White, Font = Theme.UIBold, AutoSize = true, Margin = new Padding(0, 4, 6, 0), Padding = new Padding(2) });
        }
        Pill(a.Count(Sev.Crit), "CRITICAL", SevColor(Sev.Crit));
        Pill(a.Count(Sev.Fail), "FAIL", SevColor(Sev.Fail));
        Pill(a.Count(Sev.Warn), "WARN", SevColor(Sev.Warn));
        Pill(a.Count(Sev.Ok), "OK", SevColor(Sev.Ok));
        Pill(a.Count(Sev.Info), "INFO", SevColor(Sev.Info));
        if (a.Bootloop) Pill(1, "BOOTLOOP", SevColor(Sev.Crit));

        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(8) };
        if (a.Results.Count == 0)
        {
            list.Controls.Add(new Label
            {
                Text = "No boot data was received.\n\n• Make sure the TV powered on while reading\n• Check the UART wiring and baud rate\n• Some boards need UART enabled in service mode",
                ForeColor = Theme.Dim, AutoSize = true, Margin = new Padding(8, 20, 0, 0)
            });
        }
        // Cards are added in WorstFirst order, so the most severe findings sit at the top of the
        // scrolling list.
        foreach (var r in a.WorstFirst())
        {
            var card = new Panel { Width = 580, BackColor = Theme.Surface, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(0) };
            var bar = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = SevColor(r.Severity) };
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(10, 6, 6, 6) };
            body.Controls.Add(new Label
            {
                Text = "[" + Diag.SevLabel(r.Severity) + "]  " + r.Component + (r.Hits > 1 ? "   ×" + r.Hits : ""),
                ForeColor = SevColor(r.Severity), Font = Theme.UIBold, AutoSize = true
            });
            body.Controls.Add(new Label { Text = r.Problem, ForeColor = Theme.Fg, Font = Theme.Big, AutoSize = true, MaximumSize = new Size(550, 0) });
            if (r.Cause.Length > 0)
                body.Controls.Add(new Label { Text = "Cause: " + r.Cause, ForeColor = Theme.Dim, AutoSize = true, MaximumSize = new Size(550, 0), Margin = new Padding(0, 4, 0, 0) });
            if (r.Solution.Length > 0)
                body.Controls.Add(new Label { Text = "Fix:\n" + r.Solution, ForeColor = Theme.Success, AutoSize = true, MaximumSize = new Size(550, 0), Margin = new Padding(0, 4, 0, 0) });
            // The bar is added after the body. Docking then places the left bar first, and the
            // Fill body takes the remaining width.
            card.Controls.Add(body);
            card.Controls.Add(bar);
            // The card does not autosize, so its height comes from the body's preferred height at
            // a 566 px width plus 14 px.
            card.Height = body.GetPreferredSize(new Size(566, 0)).Height + 14;
            list.Controls.Add(card);
        }

        // The plain-text form of the report is built on demand, so saving and copying produce the
        // same content.
        string ReportText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== DIAGNOSE REPORT (" + chip + ") ===  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine(a.Summary() + (a.Bootloop ? ", BOOTLOOP" : ""));
            sb.AppendLine();
            foreach (var r in a.WorstFirst())
            {
                sb.AppendLine("[" + Diag.SevLabel(r.Severity) + "] " + r.Component + ": " + r.Problem);
                if (r.Cause.Length > 0) sb.AppendLine("   Cause: " + r.Cause);
                // Continuation lines of a multi-line fix are indented so they line up under the
                // "Fix:" text.
                if (r.Solution.Length > 0) sb.AppendLine("   Fix: " + r.Solution.Replace("\n", "\n        "));
                sb.AppendLine();
            }
            // CRLF is first collapsed to LF so the second replace does not produce "\r\r\n"; every
            // line ending comes out as CRLF.
            return sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 4, 8, 0) };
        var close = MakeButton("CLOSE", Theme.Border, 90);
        close.Click += (s, e) => win.Close();
        var save = MakeButton("SAVE REPORT…", Theme.Border, 130);
        save.Click += (s, e) =>
        {
            using var dlg = new SaveFileDialog
            {
                Filter = "Text (*.txt)|*.txt",
                FileName = "diagnose_" + chip + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".txt",
                InitialDirectory = _settings.SaveDir
            };
            if (dlg.ShowDialog(win) != DialogResult.OK) return;
            // The saved file also has the raw boot log appended after the report; the clipboard
            // copy holds only the report.
            File.WriteAllText(dlg.FileName, ReportText() + "\r\n--- boot log ---\r\n" + string.Join("\r\n", a.Lines), Encoding.UTF8);
            LogOk("Diagnose report saved: " + dlg.FileName);
        };
        var copy = MakeButton("COPY REPORT", Theme.Accent, 120);
        copy.Click += (s, e) =>
        {
            // Clipboard errors are swallowed. In that case the button keeps its original caption,
            // which is the only sign the copy failed.
            try
            {
                Clipboard.SetText(ReportText());
                copy.Text = "COPIED ✓";
            }
            catch { }
        };
        // The buttons flow right to left, so CLOSE ends up rightmost, then SAVE, then COPY.
        buttons.Controls.AddRange(new Control[] { close, save, copy });
        // The Fill list is added first and the brand band last. Because the last-added control
        // docks first, the top stacks as band, header, then pills, and the list fills whatever is
        // left.
        win.Controls.Add(list);
        win.Controls.Add(buttons);
        win.Controls.Add(pills);
        win.Controls.Add(head);
        win.Controls.Add(Brand.Band("Diagnose Report", "what the board's boot log says", 50));
        LogInfo("Smart Diagnose: " + chip + " — " + a.Summary() + (a.Bootloop ? ", bootloop" : ""));
        // The report opens non-modally, unlike the recovery wizards, which block in ShowDialog.
        win.Show(this);
    }

    // Easy Auto Recovery wizard: every step plain-language, big status,
    // raw log tucked away behind "Show details".
    void ShowEasyRecovery() => RunRecovery(0);

    // Super Recovery = easy auto-detect + the destructive factory-reset wipe.
    void ShowSuperRecovery() => RunRecovery(1);

    /// <summary>
    /// The mode selects the confirmation dialog, accent colour, titles, third-step label and the
    /// Step 3 action run in EasyRun.
    /// </summary>
    void RunRecovery(int mode)  // 0=easy 1=super 2=partition
    {
        // If a guard or a confirmation dialog refuses, the method returns before any shared flag
        // is touched.
        if (!RecovCanStart()) return;
        if (mode == 1 && !SuperConfirm()) return;
        if (mode == 2 && !PartConfirm()) return;
        // The baud rate is read here on the UI thread, before the worker starts, and the worker
        // captures it.
        int baud = UartBaudValue();
        _recovSuper = mode == 1;
        // The cancel flag is reset for each run; otherwise a STOP from the previous run would end
        // this one at once.
        _recovRunning = true; _recovCancel = false;
        var accent = mode == 1 ? Theme.Error : mode == 2 ? Theme.Info : Theme.Accent;
        var title = mode == 2 ? "Partition Recovery" : mode == 1 ? "Super Recovery" : "Easy Auto Recovery";
        var tbanner = mode == 2 ? "🧩  PARTITION RECOVERY" : mode == 1 ? "🔥  SUPER RECOVERY" : "⚡  EASY AUTO RECOVERY";
        var win = ToolWindow(title, 560, 492);
        win.Controls.Add(new Label { Text = tbanner, Font = Theme.Title, ForeColor = accent, Width = 540, Height = 32, Top = 58, TextAlign = ContentAlignment.MiddleCenter });
        var steps = new FlowLayoutPanel { Left = 14, Top = 96, Width = 530, Height = 36, WrapContents = false };
        string[] sn = { "1 PROCESSOR", "2 CONSOLE", mode == 2 ? "3 FLASH" : mode == 1 ? "3 ERASE" : "3 COMMAND" };
        // There are exactly three step labels; EasyStep indexes 0 to 2 into this array.
        _easySteps = new Label[3];
        for (int i = 0; i < 3; i++)
        {
            _easySteps![i] = new Label { Text = sn[i], Width = 170, Height = 28, TextAlign = ContentAlignment.MiddleCenter, BackColor = Theme.Field, ForeColor = Theme.Dim, Font = Theme.UIBold, Margin = new Padding(0, 0, 6, 0) };
            steps.Controls.Add(_easySteps[i]);
        }
        _easyStatus = new Label { Text = "Starting…", Font = Theme.Big, ForeColor = Theme.Accent, Width = 530, Height = 28, Left = 14, Top = 140, TextAlign = ContentAlignment.MiddleCenter };
        _easyDetail = new Label { Text = "", ForeColor = Theme.Dim, Width = 530, Height = 22, Left = 14, Top = 168, TextAlign = ContentAlignment.MiddleCenter };
        _easyTail = new RichTextBox { Left = 14, Top = 198, Width = 520, Height = 170, ReadOnly = true, BackColor = Theme.LogBg, ForeColor = Theme.Muted, Font = Theme.Mono, BorderStyle = BorderStyle.None, WordWrap = false };
        _easyBtn = MakeButton("STOP", Theme.Error, 120);
        _easyBtn.Left = 214; _easyBtn.Top = 382;
        // While a run is active, the button only raises the cancel flag and disables itself. Once
        // the worker's finally block has renamed it CLOSE, the same click closes the window.
        _easyBtn.Click += (s, e) => { if (_recovRunning) { _recovCancel = true; _easyBtn.Enabled = false; } else win.Close(); };
        _easyShowDetails = new CheckBox { Text = "Show details (debug)", ForeColor = Theme.Dim, AutoSize = true, Left = 360, Top = 386, Checked = _recovVerbose };
        // The checkbox writes straight into _recovVerbose, which EasySay and EasyLog read on every
        // call.
        _easyShowDetails.CheckedChanged += (s, e) => _recovVerbose = _easyShowDetails.Checked;
        _easyT0 = DateTime.Now;
        // The timer ticks once per second with elapsed mm:ss and the received-line count. Minutes
        // are not wrapped at 60, so 75 minutes shows as "75:03".
        _easyTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _easyTimer.Tick += (s, e) =>
        {
            if (_easyDetail == null || _easyDetail.IsDisposed) return;
            var e2 = DateTime.Now - _easyT0;
            _easyDetail.Text = $"⏱ {(int)e2.TotalMinutes:00}:{e2.Seconds:00}   ·   {_recovRxLines} lines";
        };
        win.Controls.AddRange(new Control[] { steps, _easyStatus, _easyDetail, _easyTail, _easyBtn, _easyShowDetails });
        win.Controls.Add(Brand.Band(title, mode == 2 ? "model firmware flash over USB" : mode == 1 ? "destructive factory-reset wipe" : "automatic bootloader rescue", 50));
        // Closing during a run is refused and turned into a cancel request. The window can only
        // close after the worker has finished and cleared _recovRunning.
        win.FormClosing += (s, e) => { if (_recovRunning) { _recovCancel = true; e.Cancel = true; } };
        var worker = new Thread(() =>
        {
            // abTapOpen is filled in by RecovEnsureUart and handed to RecovRelease, so the release
            // step knows what the ensure step opened.
            bool abTapOpen = false;
            // _uartCatchSuspended stays true for the whole worker run and is cleared in finally,
            // even after an error or cancel.
            _uartCatchSuspended = true;
            try
            {
                using var tap = new UartTap(this);   // before the bridge opens: the boot log's first lines name the chip
                var abErr = RecovEnsureUart(baud, out abTapOpen);
                // A UART setup error is shown and aborts before EasyRun; the finally block still
                // resets the window.
                if (abErr != null) { EasySay(abErr, Theme.Error); return; }
                EasyRun(tap, mode);
            }
            catch (Exception ex) { EasySay("Error: " + ex.Message, Theme.Error); }
            finally
            {
                _uartCatchSuspended = false;
                RecovRelease(abTapOpen);
                // The final reset runs through Ui(...): the running flag is cleared, the button
                // turns into a primary CLOSE, and the timer's live text is replaced with the total
                // time.
                Ui(() =>
                {
                    _recovRunning = false;
                    _easyBtn.Enabled = true; _easyBtn.Text = "CLOSE"; ((ToolButton)_easyBtn).Kind = "primary";
                    if (_easyTimer != null) _easyTimer.Stop();
                    if (_easyDetail != null && !_easyDetail.IsDisposed)
                    {
                        var e2 = DateTime.Now - _easyT0;
                        _easyDetail.Text = $"⏱ Total {(int)e2.TotalMinutes:00}:{e2.Seconds:00}";
                    }
                });
            }
        })
        { IsBackground = true, Name = "easy-recovery" };
        // The clock is reset and the timer and worker are started only once the window is shown.
        // The elapsed time therefore excludes window construction, and the controls exist before
        // the worker touches them.
        win.Shown += (s, e) => { _easyT0 = DateTime.Now; _easyTimer.Start(); worker.Start(); };
        win.ShowDialog(this);
    }

    /// <summary>
    /// Steps before idx turn green; step idx turns accent, green or red for "active", "done" or
    /// "fail"; later steps go back to grey. For example, EasyStep(1, "fail") gives green, red,
    /// grey. An unknown state leaves step idx unchanged.
    /// </summary>
    void EasyStep(int idx, string state)  // 'active' | 'done' | 'fail'
    {
        Ui(() =>
        {
            for (int i = 0; i < 3; i++)
            {
                var l = _easySteps![i];
                if (i == idx && state == "active") { l.BackColor = Theme.Accent; l.ForeColor = Color.White; }
                else if (i < idx || (i == idx && state == "done")) { l.BackColor = Theme.Success; l.ForeColor = Color.White; }
                else if (i == idx && state == "fail") { l.BackColor = Theme.Error; l.ForeColor = Color.White; }
                else if (i > idx) { l.BackColor = Theme.Field; l.ForeColor = Theme.Dim; }
            }
        });
    }

    /// <summary>
    /// The status line shows only the message. The tail shows the bulleted message, plus the detail
    /// line when verbose mode is on. LogInfo runs outside Ui(...) on the calling thread.
    /// </summary>
    void EasySay(string msg, Color c, string? detail = null)
    {
        Ui(() =>
        {
            if (_easyStatus == null || _easyStatus.IsDisposed) return;
            _easyStatus.Text = msg; _easyStatus.ForeColor = c;
            EasyTailPush("• " + msg);
            if (_recovVerbose && !string.IsNullOrEmpty(detail)) EasyTailPush("      → " + detail);
        });
        LogInfo("Easy Recovery: " + msg);
    }

    /// <summary>
    /// Every received line is counted for the timer's "lines" figure, even when verbose is off and
    /// the line is not displayed.
    /// </summary>
    void EasyLog(string line)
    {
        _recovRxLines++;
        if (_recovVerbose && !string.IsNullOrWhiteSpace(line))
            Ui(() => EasyTailPush(line.TrimEnd()));
    }

    /// <summary>
    /// Must run on the UI thread, since it touches the RichTextBox directly; callers reach it
    /// through Ui(...).
    /// </summary>
    void EasyTailPush(string text)
    {
        if (_easyTail == null || _easyTail.IsDisposed) return;
        _easyTail.AppendText(text + "\n");
        // Once the tail passes 220 lines, everything before line OutcomeMinLines is deleted. The
        // box is briefly made writable for the deletion, then the caret is moved to the end and
        // scrolled into view.
        if (_easyTail.Lines.Length > 220)
        {
            _easyTail.Select(0, _easyTail.GetFirstCharIndexFromLine(OutcomeMinLines));
            _easyTail.ReadOnly = false;
            _easyTail.SelectedText = "";
            _easyTail.ReadOnly = true;
        }
        _easyTail.SelectionStart = _easyTail.TextLength;
        _easyTail.ScrollToCaret();
    }

    /// <summary>
    /// Collects lines for up to the given seconds, passing idleStop on to ReadLines. Each line also
    /// goes to the analyzer when one is given, and always to EasyLog.
    /// </summary>
    List<string> EasyCollect(UartTap tap, double seconds, BootLogAnalyzer? an, double idleStop)
    {
        var lines = new List<string>();
        tap.ReadLines(seconds, l =>
        {
            lines.Add(l);
            an?.AnalyzeLine(l);
            EasyLog(l);
        }, idleStop, 100);
        return lines;
    }

    // Fully automatic pipeline.
    void EasyRun(UartTap tap, int mode)
    {
        var an = new BootLogAnalyzer();
        // The detection buffer and line counter are shared fields, so they are cleared at the
        // start of each run.
        _hisiSeen.Length = 0;
        _recovRxLines = 0;
        // Scores are indexed by the Chip enum value. The loops below read indices 1 to 7 only, so
        // index 0 is never considered.
        var score = new int[8];
        var detected = Chip.Unknown;
        var lines = new List<string>();
        bool consoleOpen = false;
        EasyStep(0, "active");
        EasySay("Power ON / reset the TV now…", Theme.Accent, "catching the boot console");
        byte[] CR = { 0x03, 0x0D, 0x0A };
        var sw = Stopwatch.StartNew();
        double lastTxMs = -1, firstDataS = -1;
        string? lastPartial = null;
        // Detection runs for at most 20 s. Each pass re-sends the CR bytes if 6 ms have passed
        // since the last send, then reads for 8 ms, updating the analyzer, the chip scores and the
        // prompt flag.
        while (sw.Elapsed.TotalSeconds < 20 && !_recovCancel)
        {
            var t = sw.Elapsed.TotalMilliseconds;
            if (lastTxMs < 0 || t - lastTxMs >= 6) { lastTxMs = t; _prog.UartTx(CR); }
            bool got = false;
            tap.ReadLines(0.008, l =>
            {
                got = true;
                lines.Add(l);
                _hisiSeen.Append(l); _hisiSeen.Append('\n');
                EasyLog(l);
                an.AnalyzeLine(l);
                Diag.DetectStep(l, score, ref detected);
                if (Diag.IsPrompt(l)) consoleOpen = true;
            }, 0, 8);
            if (got && firstDataS < 0) firstDataS = sw.Elapsed.TotalSeconds;
            var pp = (tap.PeekPartial() ?? "").TrimEnd();
            // A partial line that is unchanged between two passes and looks like a prompt counts
            // as an open console, which catches prompts printed without a newline.
            if (pp.Length > 0 && pp == lastPartial && UartDetect.IsPrompt(pp)) consoleOpen = true;   // prompt with no newline
            lastPartial = pp;
            if (consoleOpen) break;
            int best = 0;
            for (int k = 1; k < 8; k++) if (score[k] > best) best = score[k];
            if (best >= 6) break;                                          // enough evidence to recover
            // Detection also stops 1.5 s after the first data arrives, so one short burst of boot
            // output is enough.
            if (firstDataS >= 0 && sw.Elapsed.TotalSeconds - firstDataS > 1.5) break;
        }
        if (_recovCancel) { EasySay("Cancelled.", Theme.Warning); return; }
        // Failure means no line arrived and no prompt was seen during the whole window.
        if (firstDataS < 0 && !consoleOpen)
        {
            EasyStep(0, "fail");
            EasySay("No boot data received.", Theme.Error, "check wiring / baud / power");
            return;
        }
        int bs = 0; var chip = Chip.Unknown;
        for (int k = 1; k < 8; k++) if (score[k] > bs) { bs = score[k]; chip = (Chip)k; }
        // A chip that DetectStep reported directly wins. Otherwise the top score is used if it is
        // at least 3, else Generic. For example, scores of Amlogic 4 and others 2 pick Amlogic,
        // while a best score of 2 picks Generic. Ties go to the lower enum value because the
        // comparison is strict.
        var c = detected != Chip.Unknown ? detected : (bs >= 3 ? chip : Chip.Generic);
        // A chip with no profile falls back to the Generic profile.
        if (!Diag.Profiles.TryGetValue(c, out var prof)) prof = Diag.Profiles[Chip.Generic];
        EasyStep(0, "done");
        EasySay($"Processor: {prof.Name}", Theme.Success, $"console key: {string.Join("+", prof.Keys)}");
        Thread.Sleep(400);

        // ---- Step 2: get the U-Boot/loader console open ----
        EasyStep(1, "active");
        // If a prompt was already caught during detection, the power-cycle step is skipped.
        if (!consoleOpen)
        {
            EasySay("Power-CYCLE the TV now…", Theme.Accent, $"{prof.Name} console key — keep it off/on");
            consoleOpen = EasyEnterConsole(tap, prof, c);
        }
        if (_recovCancel) { EasySay("Cancelled.", Theme.Warning); return; }
        if (!consoleOpen) { EasyStep(1, "fail"); EasySay("No console prompt.", Theme.Error, "board didn't drop to bootloader"); return; }
        EasyStep(1, "done");
        EasySay("Console open!", Theme.Success);
        Thread.Sleep(300);

        // The profile counts as bootlooping when its SelfReboot command equals its first recovery
        // command; in that case the watchdog-off command is not sent.
        bool bootlooping = prof.SelfReboot != null && prof.RecoveryCmds.Length > 0
                             && prof.SelfReboot == prof.RecoveryCmds[0];
        if (!string.IsNullOrEmpty(prof.WdtOff) && !bootlooping)
        {
            RecovSendCmd(prof.WdtOff);
            // The board's reply to the watchdog command is read for 0.6 s, into the log only.
            tap.ReadLines(0.6, EasyLog, 0, 100);
        }

        // ---- Step 3: recover / Super wipe / partition flash ----
        EasyStep(2, "active");
        string? ok;
        // Each action returns a non-null string on success, which is shown as the command or wipe
        // method used, and null on failure. The super and partition failures take their detail
        // text from _superFailReason and _partFailReason.
        if (mode == 2) { EasySay("Flashing firmware…", Theme.Info, "pendrive must be in the TV's USB"); ok = PartFlash(tap, prof, c); }
        else if (mode == 1) { EasySay("Erasing cache + user data…", Theme.Error); ok = SuperErase(tap, prof, c); }
        else { EasySay("Sending recovery commands…", Theme.Accent); ok = EasyRecover(tap, prof, c); }
        if (_recovCancel) { EasySay("Cancelled.", Theme.Warning); return; }
        if (ok != null)
        {
            EasyStep(2, "done");
            EasySay(mode == 2 ? "FLASH DONE ✓" : mode == 1 ? "WIPE SENT ✓" : "RECOVERY SENT ✓", Theme.Success,
                mode == 2 ? "On the TV screen: choose Factory reset / wipe data to finish, then it boots"
                          : (mode == 1 ? "wiped via: " : "command: ") + ok + "   — watch the TV for boot");
        }
        else
        {
            EasyStep(2, "fail");
            string detail = mode == 2 ? _partFailReason ?? "flash failed — see the log"
                          : mode == 1 ? _superFailReason ?? "the wipe couldn't be set — see the log above"
                          : "board didn't accept recovery commands";
            EasySay(mode == 2 ? "Flash failed." : mode == 1 ? "Wipe not done." : "Recovery failed.", Theme.Error, detail);
        }
    }

    // Keep knocking the known console keys while power-cycling. Stops when the
    // prompt appears.
    bool EasyEnterConsole(UartTap tap, ChipProfile prof, Chip chip)
    {
        // Amlogic and Hisi boards get a 90 s window to catch the console; all other chips get 30
        // s.
        double windowS = chip == Chip.Amlogic || chip == Chip.Hisi ? 90 : 30;
        var keys = new List<string>();
        bool escLegacy = false;
        // "ESC" is held back from the key list. If it is the only key, ESC is sent from the very
        // start.
        foreach (var k in prof.Keys)
        {
            if (k == "ESC") { escLegacy = true; continue; }
            keys.Add(k);
        }
        bool globalEsc = keys.Count == 0;
        var sw = Stopwatch.StartNew();
        double lastTxMs = -1; string? lastPartial = null; int pushes = 0;
        while (sw.Elapsed.TotalSeconds < windowS && !_recovCancel)
        {
            var t = sw.Elapsed.TotalMilliseconds;
            // When the profile lists ESC alongside other keys, sending switches to ESC alone after
            // two thirds of the window, for example at 20 s of 30. The message appears once
            // because globalEsc then stays true.
            if (escLegacy && keys.Count > 0 && !globalEsc && sw.Elapsed.TotalSeconds > windowS * 2 / 3)
            { globalEsc = true; EasySay("Trying ESC (older board)…", Theme.Warning); }
            if (lastTxMs < 0 || t - lastTxMs >= 6)
            {
                lastTxMs = t;
                // Keys with no entry in Diag.KeyBytes are silently skipped.
                if (globalEsc) _prog.UartTx(Diag.KeyBytes["ESC"]);
                else foreach (var k in keys) { if (Diag.KeyBytes.TryGetValue(k, out var b)) _prog.UartTx(b); }
                // A reminder to power-cycle appears on every 40th key burst.
                if (++pushes % 40 == 0) EasySay($"Waking ({prof.Name})…", Theme.Accent, "power-cycle the TV");
            }
            bool prompt = false;
            tap.ReadLines(0.008, l =>
            {
                EasyLog(l);
                if (Diag.IsPrompt(l)) prompt = true;
            }, 0, 8);
            var part = (tap.PeekPartial() ?? "").TrimEnd();
            if (part.Length > 0 && part == lastPartial && UartDetect.IsPrompt(part)) prompt = true;
            lastPartial = part;
            // A prompt only ends the wait if EasyConfirmConsole accepts it; otherwise the key
            // bursts continue until the window runs out.
            if (prompt && EasyConfirmConsole(tap)) return true;
        }
        // False covers both a timeout and a cancel; the caller checks _recovCancel to tell them
        // apart.
        return false;
    }
}
