/*
 * Runs a terminal over the programmer's UART pass-through. Opening asks the device to start
 * forwarding at a chosen baud, then a background thread decodes the incoming bytes as UTF-8 and
 * queues them under _uartRxLock. A UI-thread timer drains that queue, colours the text line by
 * line and appends it to the terminal. Each drained chunk also feeds two 512-character tails: one
 * tracks whether the device sits at a console prompt, the other can tap ENTER once at a boot
 * prompt. Sending is refused or warned about until the port is open, text commands wait for the
 * console flag, and a recorded session is finished on close, followed by consent and outcome
 * prompts.
 */
using System.Text;
using System.Text.RegularExpressions;
using SmartClone.Protocol;

namespace SmartClone.App;

/// <summary>UART terminal: a background reader queues the device's forwarded UART bytes;
/// the UI pump drains them into the colour-coded terminal. Open / Close, console keys
/// and a send box.</summary>
public partial class MainForm
{
    /// <summary>
    /// Guards run in order: already open, programmer not connected, then a chip or eMMC job in
    /// progress. A running IR capture is stopped before the UART is started.
    /// </summary>
    private void UartOpen()
    {
        if (_uartOpen) return;
        if (!_prog.Connected)
        {
            MessageBox.Show(this, "Programmer not connected.\nPlug in the Smart Clone tool and wait a moment, then press OPEN.",
                "Not connected", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }
        if (_opRunning || _emBusy)
        {
            MessageBox.Show(this, "Wait for the running chip / eMMC operation to finish.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }
        if (_irRunning) IrStopCapture();
        // A non-numeric or non-positive entry falls back to 115200; for example "abc" or "-5" both
        // give 115200.
        if (!int.TryParse(_uartBaud.Text.Trim(), out var baud) || baud <= 0) baud = 115200;

        // The button stays disabled while UartStart runs on a worker, which blocks a second click.
        // The continuation returns to the UI thread through Ui and re-enables the button.
        _uartOpenBtn.Enabled = false;
        Task.Run(() => _prog.UartStart(baud)).ContinueWith(t => Ui(() =>
        {
            _uartOpenBtn.Enabled = true;
            // IsFaulted is tested first because reading Result on a faulted task would rethrow
            // inside the continuation.
            if (t.IsFaulted || !t.Result)
            {
                MessageBox.Show(this, "Device did not accept UART START.\nMake sure UART pass-through firmware (v1.6.0+) is flashed.", "UART", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            UartBeginSession(baud);
        }));
    }

    /// <summary>Started OPEN logic once CMD_UART_START is acknowledged.</summary>
    private void UartBeginSession(int baud)
    {
        // Resets per-session state; both tails are emptied so text from an earlier session cannot
        // trigger prompt or console detection.
        _uartOpen = true;
        _uartCatchFired = false;                    // fresh boot session ⇒ re-arm
        _uartTail.Length = 0;
        _uartConsole = false;                       // not a console until its prompt shows
        _uartConsTail.Length = 0;
        if (_uartConsoleLed != null) { _uartConsoleLed.Text = "○ waiting for console"; _uartConsoleLed.ForeColor = Theme.Muted; }

        // Drops any bytes still queued from a previous session before the new reader starts.
        lock (_uartRxLock) _uartRx.Length = 0;
        _settings.Set("last_baud", baud.ToString());
        _uartStatus.Text = "OPEN"; _uartStatus.ForeColor = Theme.Success;
        _uartOpenBtn.Text = "CLOSE"; _uartOpenBtn.Kind = "error";
        _uartLed.State = "on";
        _uartPortBox.Items.Clear();
        _uartPortBox.Items.Add(_prog.PortName + " - Smart Clone");
        _uartPortBox.SelectedIndex = 0;

        UartPrint($"\n[ Device UART forwarding @ {baud} ]\n", Theme.Info);
        UartPrint("[ Now power ON or RESET the motherboard ]\n", Theme.Info);

        // The recorder is created before the reader thread starts because the reader reads
        // _uartRec for every chunk; otherwise the first chunks would never reach the record.
        UartStartRecording(baud);
        _uartPump.Start();
        // A background thread does not keep the process alive on exit, and it leaves its loop once
        // _uartOpen goes false.
        new Thread(UartReadLoop) { IsBackground = true, Name = "uart-rx" }.Start();
    }

    private void UartClose()
    {
        // Clearing _uartHold happens even when the port is already closed, which ends any running
        // hold loop, since that loop tests the flag.
        _uartHold = false;
        if (!_uartOpen) return;
        // With _uartOpen false, the reader loop, the hold loop and the ENTER burst all exit, and
        // the pump stops itself once the queue is empty.
        _uartOpen = false;
        _uartConsole = false;
        if (_uartConsoleLed != null) { _uartConsoleLed.Text = "○ waiting for console"; _uartConsoleLed.ForeColor = Theme.Muted; }
        // UartStop is sent from a worker after a 60 ms pause, and any exception is ignored, so
        // closing the UI always completes.
        Task.Run(() => { Thread.Sleep(60); try { _prog.UartStop(); } catch { } });
        UartClosedUi("\n[ Device UART stopped ]\n", Theme.Warning);
        UartEndRecording("closed", ask: true);
    }

    /// <summary>One-time consent to share redacted session logs, with an explicit decline.</summary>
    private void UartAskConsent()
    {
        // Any stored answer, "1" or "0", means the question has already been asked.
        if (_settings.Get("uart_share_consent", "") != "") return;
        var v = MessageBox.Show(this,
            "Share UART session logs with BRASALIA?\n\n" +
            "Recorded TV console logs help BRASALIA build better fault guides. They are sent " +
            "without your name; passwords, Wi-Fi keys, tokens and e-mail addresses in the " +
            "log are removed before sending.\n\n" +
            "You can change this any time in Settings (uart_share_consent).",
            "UART logs", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        _settings.Set("uart_share_consent", v == DialogResult.Yes ? "1" : "0");
        if (v == DialogResult.Yes) UartUploader.Kick(null);
    }

    /// <summary>Begins recording this OPEN session if the setting allows it.</summary>
    private void UartStartRecording(int baud)
    {
        // Clearing _uartRec first means a disabled setting or a failed start leaves no recorder
        // attached; uart_record defaults to on.
        _uartRec = null;
        if (!_settings.GetBool("uart_record", true)) return;
        try
        {
            var rec = new UartSessionRecorder(null, null) { Baud = baud, LineEnding = (_uartLineEnd.SelectedItem as string) ?? "", AppVersion = "2.2", ToolFw = _prog.DevVersion ?? "", ToolSerial = _prog.DevSerial ?? "", PcId = Register.DeviceId() };
            rec.Start();
            _uartRec = rec;
        }
        catch (Exception ex) { LogWarn("UART session recording off for this session: " + ex.Message); }
    }

    /// <summary>Closes the session file; offers the outcome prompt (only on a clean
    /// close with enough line content) and nudges the uploader.</summary>
    private void UartEndRecording(string reason, bool ask)
    {
        // Taking and clearing the field first stops the reader thread from handing it further
        // chunks, and makes a repeated call return at once.
        var rec = _uartRec; _uartRec = null;
        if (rec == null) return;
        bool written;
        try { written = rec.Finish(reason); }
        catch (Exception ex) { LogWarn("Couldn't save the UART session record: " + ex.Message); return; }
        // A Finish that reports nothing written skips the consent prompt, the upload and the
        // outcome prompt.
        if (!written) return;

        _uartLastSession = rec.SessionId;
        _uartLastSummary = $"{rec.SessionId} — {rec.LinesRx} lines";
        // BeginInvoke defers these dialogs until the current UI handler has returned.
        if (_settings.Get("uart_share_consent", "") == "") BeginInvoke(UartAskConsent); // first session ⇒ one-time consent
        UartUploader.Kick(null);
        if (ask && rec.LinesRx >= OutcomeMinLines && _settings.GetBool("uart_ask_outcome", true))
            BeginInvoke(() => UartAskOutcome(false));
    }

    private void UartAskOutcome(bool fromMenu)
    {
        // _uartLastSession is set only after a record is written, so it stays null until one
        // session has ended in this process.
        if (_uartLastSession == null)
        {
            if (fromMenu) MessageBox.Show(this, "No recorded UART session yet in this run of the app.", "Board result", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new UartOutcomeForm(UartSessionRecorder.DefaultDir, _uartLastSession, _uartLastSummary);
        // The checkbox shows the inverse of uart_ask_outcome, and its state is saved back whether
        // the dialog was accepted or cancelled.
        dlg.DontAsk.Checked = !_settings.GetBool("uart_ask_outcome", true);
        if (dlg.ShowDialog(this) == DialogResult.OK) { LogOk("Board result saved for UART session " + _uartLastSession); UartUploader.Kick(null); }
        _settings.Set("uart_ask_outcome", dlg.DontAsk.Checked ? "0" : "1");
    }

    /// <summary>
    /// Re-enables the console keys and hides the hold box because a hold loop may have disabled or
    /// shown them.
    /// </summary>
    private void UartClosedUi(string msg, Color c)
    {
        _uartStatus.Text = "CLOSED"; _uartStatus.ForeColor = Theme.Error;
        _uartOpenBtn.Text = "OPEN"; _uartOpenBtn.Kind = "success";
        _uartLed.State = "off";
        _uartHoldStop.Enabled = false;
        UartSetKeys(true);
        _uartHoldBox.Visible = false;
        UartPrint(msg, c);
    }

    /// <summary>Background reader (own thread): drains the USB pipe and hands the bytes
    /// to the UI queue (+ optional sink and session recorder).</summary>
    private void UartReadLoop()
    {
        var dec = Encoding.UTF8.GetDecoder();      // keeps partial multi-byte sequences across chunks
        // Sized for one char per byte; it is grown to data.Length + 4 to leave room for a sequence
        // carried over from the previous chunk.
        char[] chars = new char[HexPageBytes];
        bool devicePulledOut = false;
        while (_uartOpen && _prog.Connected)
        {
            // While a console transfer owns the USB window, the reader polls the flag every 8 ms
            // instead of reading.
            if (_uartXferBusy) { Thread.Sleep(8); continue; }   // USB window belongs to a console transfer
            byte[]? data;
            // An exception is treated the same as a null read, which means the link is gone.
            try { data = _prog.UartReadFramesFast(24); } catch { data = null; }
            // A lost link breaks out and later triggers DoDisconnect on the UI thread. A normal
            // close leaves the loop through the while condition and does not disconnect.
            if (data == null || !_prog.LinkAlive) { devicePulledOut = true; break; }   // revoked/yanked
            // An empty read sleeps 3 ms so the loop does not spin.
            if (data.Length == 0) { Thread.Sleep(3); continue; }

            if (chars.Length < data.Length + 4) chars = new char[data.Length + 4];
            int n = dec.GetChars(data, 0, data.Length, chars, 0);
            var chunk = new string(chars, 0, n);
            lock (_uartRxLock) _uartRx.Append(chunk);
            // The sink and recorder fields are read once into locals so a concurrent null
            // assignment cannot fault the call. Their exceptions are swallowed so they cannot end
            // the reader.
            var sink = _uartSink; if (sink != null) { try { sink(chunk); } catch { } }
            var r = _uartRec; if (r != null) { try { r.OnRx(chunk, data.Length); } catch { } }
        }
        if (devicePulledOut) Ui(() => DoDisconnect(false));   // reuse the unplug path
    }

    /// <summary>UI-thread pump: coalesce queued bytes into ONE colourised append (the
    /// freeze-fix pattern — classify on bounded chunks, never per byte).</summary>
    private void UartPumpTick()
    {
        string? chunk = null;
        // The whole queue is taken and emptied under the lock in one step, so the reader can keep
        // appending meanwhile.
        lock (_uartRxLock) { if (_uartRx.Length > 0) { chunk = _uartRx.ToString(); _uartRx.Length = 0; } }
        // Yield while destructive device recovery / erase-rotation / live-VBM is in control.
        if (_recovRunning || _rotBusy || _vbmBusy) { if (!_uartOpen) _uartPump.Stop(); return; }
        if (chunk != null)
        {
            // A large burst is appended with redraw suspended and flushed once.
            bool bulk = _term.IsHandleCreated && chunk.Length > 200;
            if (bulk) SendMessage(_term.Handle, WM_SETREDRAW, 0, 0);
            try { UartPrintDevice(chunk); }
            finally
            {
                if (bulk) { SendMessage(_term.Handle, WM_SETREDRAW, 1, 0); _term.Invalidate(); _term.SelectionStart = _term.TextLength; _term.ScrollToCaret(); }
            }
            UartTrackConsole(chunk);     // is the device sitting at its command prompt?
            UartAutoCatch(chunk);        // may tap ENTER at a boot prompt
        }
        // The timer stops only once the port is closed and the queue is empty, so bytes that
        // arrived just before closing are still printed.
        if (!_uartOpen && chunk == null) _uartPump.Stop();
    }

    // ---- colourised terminal ----
    private static Color Classify(string line)
    {
        // Error words are checked before warning words, and warning words before good words. A
        // line containing an error word and a good word is therefore coloured as an error.
        string l = line.ToLowerInvariant();
        foreach (var w in ErrWords) if (l.Contains(w)) return Theme.Error;
        foreach (var w in WarnWords) if (l.Contains(w)) return Theme.Warning;
        foreach (var w in GoodWords) if (l.Contains(w)) return Theme.Success;
        return Theme.HexData;
    }

    private void UartPrintDevice(string text)
    {
        // Text over 4000 chars, or colouring switched off, is appended once in the data colour
        // instead of line by line.
        if (text.Length > 4000 || !_settings.GetBool("uart_colorize", true))
        { UartPrint(text, Theme.HexData); return; }
        int start = 0;
        while (start < text.Length)
        {
            int nl = text.IndexOf('\n', start);
            // Each piece keeps its trailing '\n', and a final piece without one is printed as is;
            // for example "a\nb" gives "a\n" then "b".
            string line = nl < 0 ? text.Substring(start) : text.Substring(start, nl - start + 1);
            UartPrint(line, Classify(line));
            if (nl < 0) break;
            start = nl + 1;
        }
    }

    private void UartEcho(string cmd)
    {
        if (!_uartLocalEcho) return;
        // If the terminal does not end with a newline, the echo starts one first, so it never
        // joins partial device output.
        bool newLine = _term.TextLength == 0 || _term.Text[^1] == '\n';
        UartPrint((newLine ? "" : "\n") + "> " + cmd + "\n", Theme.Info);
    }

    /// <summary>Append with buffer cap (scrollback).</summary>
    private void UartPrint(string text, Color color)
    {
        if (text.Length == 0) return;
        _term.SelectionStart = _term.TextLength; _term.SelectionLength = 0;
        _term.SelectionColor = color;
        // Both "\r\n" and a lone "\r" become "\n" before appending.
        _term.AppendText(text.Replace("\r\n", "\n").Replace("\r", "\n"));
        _uartLines += CountNl(text);
        // Once the counted lines exceed 12000, everything before the last 8000 lines is deleted.
        // ReadOnly is lifted only for the deletion, and the count is then re-read from Lines.
        if (_uartLines > 12000)
        {
            int cut = _term.GetFirstCharIndexFromLine(_term.Lines.Length - 8000);
            if (cut > 0) { _term.Select(0, cut); _term.ReadOnly = false; _term.SelectedText = ""; _term.ReadOnly = true; }
            _uartLines = _term.Lines.Length;
        }
        _term.SelectionStart = _term.TextLength; _term.ScrollToCaret();
    }

    private static int CountNl(string s)
    {
        int c = 0; foreach (char ch in s) if (ch == '\n') c++; return c;
    }

    /// <summary>Keep a tail of the stream and decide whether the device console is READY
    /// (a prompt as the last line it sent) or drops back after a visible reboot.
    /// GOOD GRN = device is at the console | otherwise it waits for the console.</summary>
    private void UartTrackConsole(string chunk)
    {
        _uartConsTail.Append(chunk);
        // Keeps only the newest 512 chars so the prompt and keyword checks run on a bounded
        // string.
        if (_uartConsTail.Length > 512) _uartConsTail.Remove(0, _uartConsTail.Length - 512);
        string s = _uartConsTail.ToString();
        // Only the text after the last '\n' is tested, or the whole tail if there is none.
        // Clearing the tail on a change stops the same text from flipping the state again.
        if (!_uartConsole)
        { if (UartDetect.IsPrompt(s.Substring(s.LastIndexOf('\n') + 1))) { _uartConsTail.Clear(); UartSetConsole(true); return; } }
        else if (UartDetect.HasAny(s, UartDetect.RebootKeywords)) { _uartConsTail.Clear(); UartSetConsole(false); }
    }

    private void UartSetConsole(bool on)
    {
        // Returns early when nothing changes, so the LED is updated only on a real transition.
        if (_uartConsole == on) return;
        _uartConsole = on;
        if (_uartConsoleLed != null)
        {
            _uartConsoleLed.Text = on ? "● CONSOLE READY" : "○ waiting for console";
            _uartConsoleLed.ForeColor = on ? Theme.Success : Theme.Muted;
        }
    }

    private long _uartHintTick;

    /// <summary>Rate-limited notice that the device is not at its console yet.</summary>
    private void UartNotConsole()
    {
        // Prints at most one notice per 2500 ms of TickCount.
        if (Environment.TickCount - _uartHintTick < 2500) return;
        _uartHintTick = Environment.TickCount;
        UartPrint("[ not at the bootloader console yet — hold a console key to break in ]\n", Theme.Warning);
    }

    /// <summary>AUTO-CATCH: one-shot per OPEN — notes a bootloader prompt, or taps ENTER
    /// for 2 s when a boot-interrupt prompt appears; re-arms after the board visibly
    /// reboots (known-keyword check).</summary>
    private void UartAutoCatch(string chunk)
    {
        // When auto-catch is off or suspended, the tail is not updated either.
        if (!_uartAutoCatch.Checked || _uartCatchSuspended) return;   // action prompting is user opt-in
        _uartTail.Append(chunk);
        if (_uartTail.Length > 512) _uartTail.Remove(0, _uartTail.Length - 512);
        string tail = _uartTail.ToString();

        // After firing, auto-catch only watches for reboot keywords, which clear the tail and
        // re-arm it.
        if (_uartCatchFired)
        {
            if (UartDetect.HasAny(tail, UartDetect.RebootKeywords))
            { _uartCatchFired = false; _uartTail.Clear(); UartPrint("\n[ AUTO-CATCH: board rebooted — re-armed ]\n", Theme.FgDim); }
            return;
        }
        // The LAST line is a bootloader prompt → the console is up.
        if (UartDetect.IsBootloaderPrompt(tail.Substring(tail.LastIndexOf('\n') + 1)))
        {
            _uartCatchFired = true; _uartTail.Clear();
            var r = _uartRec; if (r != null) { r.AutoCatchFired = true; r.Event("auto-catch: console prompt"); }
            UartPrint("\n[ AUTO-CATCH: console reached ]\n", Theme.Success);
            return;
        }
        bool armed = false;
        // A boot-interrupt phrase matches anywhere in the tail, ignoring case.
        foreach (var w in CatchArm)
            if (tail.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) { armed = true; break; }
        if (!armed) return;

        _uartCatchFired = true; _uartTail.Clear();
        var r2 = _uartRec;
        if (r2 != null) { r2.AutoCatchFired = true; r2.Event("auto-catch: boot prompt seen"); }
        UartPrint("\n[ AUTO-CATCH: boot prompt seen — sending ENTER ]\n", Theme.Info);
        // Sends CR every HoldRepeatMs for 2000 ms, or until the port closes; failed sends are
        // ignored.
        Task.Run(() =>
        {
            int t0 = Environment.TickCount;
            while (_uartOpen && Environment.TickCount - t0 < 2000) { _prog.UartTx(new byte[] { 13 }); Thread.Sleep(HoldRepeatMs); }
        });
    }

    /// <summary>
    /// Maps "LF" to "\n", "CRLF" to "\r\n" and "None" to "". Any other selection, including none,
    /// gives "\r".
    /// </summary>
    private string LineEnding() => (_uartLineEnd.SelectedItem as string) switch { "LF" => "\n", "CRLF" => "\r\n", "None" => "", _ => "\r" };

    /// <summary>Multi-line send: one command per line with a short settle delay between
    /// them. EMPTY box + Send = a bare Enter press.</summary>
    private void UartSendBox()
    {
        string text = _uartSend.Text;
        // A blank box sends a bare CR through UartKeyTap, which checks that the port is open but
        // skips the console check.
        if (text.Trim().Length == 0)
        {
            _uartSend.Clear();
            UartKeyTap(new byte[] { 13 });
            return;
        }
        if (!_uartOpen) { UartPrint("[ Open UART first ]\n", Theme.Warning); return; }
        if (!_uartConsole) { UartNotConsole(); return; }

        var lines = new List<string>();
        // Line endings are normalised, and each line is trimmed with blanks dropped; for example "
        // ls \r\n\r\nhelp" gives "ls" and "help".
        foreach (var raw in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
        {
            var l = raw.Trim();
            if (l.Length > 0) lines.Add(l);
        }
        _uartSend.Clear();
        string le = LineEnding();
        // All lines are echoed at once on the UI thread, before any of them is sent.
        foreach (var l in lines) UartEcho(l);
        Task.Run(() =>
        {
            // The first failed send prints an error and abandons the remaining lines; there is a
            // 120 ms pause between lines and none after the last.
            for (int i = 0; i < lines.Count; i++)
            {
                if (!_prog.UartTx(Encoding.UTF8.GetBytes(lines[i] + le)))
                { Ui(() => UartPrint("[ Send failed ]\n", Theme.Error)); return; }
                if (i < lines.Count - 1) Thread.Sleep(120);
            }
        });
    }

    /// <summary>Sends one command as given, with the given line ending.</summary>
    private void UartSendCommandRaw(string cmd, string lineEnding)
    {
        if (!_uartOpen) { UartPrint("[ Open UART first ]\n", Theme.Warning); return; }
        // Refused while a held key is repeating, so the command does not interleave with the key
        // bytes.
        if (_uartHold) { UartPrint("[ A console key is holding — wait or press STOP ]\n", Theme.Warning); return; }
        if (!_uartConsole) { UartNotConsole(); return; }
        UartEcho(cmd);
        var raw = Encoding.UTF8.GetBytes(cmd + lineEnding);
        Task.Run(() =>
        {
            if (!_prog.UartTx(raw)) Ui(() => UartPrint("[ Send failed ]\n", Theme.Error));
        });
    }

    /// <summary>Chained-command sequence (preset buttons): comma-separated steps with
    /// interim prompts stripped off, sent with a short settle delay between them;
    /// destructive presets ask first.</summary>
    private void UartSendCommand(string cmd, bool confirm)
    {
        if (!_uartOpen) { UartPrint("[ Open UART first ]\n", Theme.Warning); return; }
        if (_uartHold) { UartPrint("[ A console key is holding — wait or press STOP ]\n", Theme.Warning); return; }
        // The confirmation is asked before parsing and before the console check.
        if (confirm && MessageBox.Show(this, "⚠  '" + cmd + "' may erase data or reset the device.\n\nSend it anyway?",
                "Destructive command", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        var seq = new List<string>();
        // Worked example: "boot>, boot> printenv, bootm" drops "boot>", strips "boot> " from the
        // second part, and sends "printenv" then "bootm".
        foreach (var p in cmd.Split(','))
        {
            var s = p.Trim();
            if (s.Length == 0) continue;
            if (s.EndsWith(">") && !s.Contains(" ")) continue;        // pure interim prompt → dropped
            s = Regex.Replace(s, @"^[A-Za-z][\w.-]*>\s*", "").Trim();  // strip the prompt prefix
            if (s.Length > 0) seq.Add(s);
        }
        // If every part was dropped, the whole trimmed preset is sent as one step.
        if (seq.Count == 0) seq.Add(cmd.Trim());
        if (!_uartConsole) { UartNotConsole(); return; }
        string le = LineEnding();
        foreach (var s in seq) UartEcho(s);
        Task.Run(() =>
        {
            for (int i = 0; i < seq.Count; i++)
            {
                if (!_prog.UartTx(Encoding.UTF8.GetBytes(seq[i] + le)))
                { Ui(() => UartPrint("[ Send failed ]\n", Theme.Error)); return; }
                if (i < seq.Count - 1) Thread.Sleep(120);
            }
        });
    }

    private void UartAllClear()
    {
        // The terminal and its line counter are reset together so the scrollback cap counts from
        // zero. Clearing _uartHold also ends a running hold loop.
        _term.Clear(); _uartLines = 0;
        _uartSend.Clear(); _uartFilter.Clear();
        _uartHold = false;
        _uartHoldBox.Visible = false;
        LogOk("UART view cleared");
    }

    private void UartSetKeys(bool on) { foreach (var b in _uartKeyBtns) b.Enabled = on; }

    /// <summary>Momentary keys: only say something when the port is closed
    /// (a silent tap on a closed port looks like a dead button).</summary>
    private void UartKeyTap(byte[] raw)
    {
        if (!_uartOpen) { UartPrint("[ Open UART first ]\n", Theme.Warning); return; }
        var bytes = raw;
        // The send is fire-and-forget, with no console check and the result ignored.
        Task.Run(() => _prog.UartTx(bytes));
    }

    /// <summary>Hold a console key: repeat the control byte until STOP, the hold
    /// deadline, or until the console prompt is observed back on the line (key landed).</summary>
    private void UartKeyHold(string label, byte[] raw)
    {
        if (!_uartOpen) { UartPrint("[ Open UART first ]\n", Theme.Warning); return; }
        // A second hold is ignored while one is running.
        if (_uartHold) return;
        _uartHold = true;
        UartSetKeys(false);
        _uartHoldStop.Enabled = true;
        _uartHoldLbl.Text = $"Holding {label} …";
        _uartHoldBar.Value = 0;
        _uartHoldBox.Visible = true; _uartHoldBox.BringToFront();

        var bytes = raw;
        Task.Run(() =>
        {
            int start = Environment.TickCount, sent = 0;
            // The loop ends on STOP, on close, when the console prompt is seen, when HoldMs
            // elapses, or on a failed send.
            while (_uartHold && _uartOpen && !_uartConsole
                   && Environment.TickCount - start < HoldMs)
            {
                if (!_prog.UartTx(bytes)) break;
                sent++;
                int el = Environment.TickCount - start;
                // The counters are copied into locals so each queued UI update shows this
                // iteration's values.
                int s = sent;
                Ui(() =>
                {
                    _uartHoldBar.Value = Math.Min(1000, el * 1000 / HoldMs);
                    // The seconds left are rounded up. For example, if HoldMs were 5000 and 1200
                    // ms had passed, (3800 + 999) / 1000 gives 4 s.
                    _uartHoldLbl.Text = $"Holding {label}   {s} sent   {Math.Max(0, (HoldMs - el + 999) / 1000)} s";
                });
                Thread.Sleep(HoldRepeatMs);
            }
            // The UI reset runs whichever condition ended the loop, and it is the only place this
            // hold clears _uartHold on its own.
            Ui(() =>
            {
                _uartHold = false;
                _uartHoldBox.Visible = false;
                _uartHoldStop.Enabled = false;
                UartSetKeys(true);
            });
        });
    }

    /// <summary>The wire-level receive counters are the truth gauge — distinguish "driver alive, USB silent" from "device firing junk".</summary>
    private void UartLinkDiag()
    {
        long raw = _prog.UartRawIn, data = _prog.UartDataFrames, other = _prog.UartOtherFrames;
        byte lastOther = _prog.UartLastOtherCmd;
        // The verdict is the first match of: not connected, closed, zero bytes, bytes but no data
        // frames, or else working.
        string verdict;
        if (!_prog.Connected)
            verdict = "The Smart Clone tool is NOT connected.\n→ Plug it in and press CONNECT, then OPEN the UART.";
        else if (!_uartOpen)
            verdict = "UART is CLOSED.\n→ Press OPEN first, then power ON / RESET the TV.";
        else if (raw == 0)
            verdict =
                "The tool is connected and UART is OPEN, but the tool has sent ZERO bytes to the PC.\n\n" +
                "→ The tool is not forwarding UART. Check, in order:\n" +
                "   • The tool runs UART pass-through firmware (v1.6.0+). A recent firmware\n" +
                "     reflash may have dropped or broken the UART forwarding — have the\n" +
                "     developer verify the firmware's UART monitor / CDC forwarding.\n" +
                "   • The TV is powered and was RESET after you pressed OPEN.\n" +
                "   • The TX / RX / GND wires between the tool and the TV board (try swapping TX↔RX).";
        else if (data == 0)
            verdict =
                $"The tool IS sending data ({raw} bytes), but NONE of it is UART-data frames" +
                (other > 0 ? $" ({other} other frames, last cmd 0x{lastOther:X2})" : "") + ".\n\n" +
                "→ The tool firmware is forwarding the WRONG frame type. The PC app is fine — this is a\n" +
                "   firmware bug (CMD_UART_DATA 0x63 expected). Have the developer check the firmware.";
        else
            verdict =
                $"The link is WORKING: {raw} bytes, {data} UART-data frames received.\n\n" +
                "If the terminal still looks empty, the TV itself is printing nothing:\n" +
                "   • Wrong baud — Amlogic \"Watchmen\" boards print at 921600 (not 115200). Set 921600 and reopen.\n" +
                "   • RESET / power-cycle the TV so its boot log starts fresh.";

        MessageBox.Show(this,
            "UART LINK DIAGNOSTICS\n───────────────────────────\n" +
            $"Tool → PC bytes   : {raw}\n" +
            $"UART-data frames  : {data}\n" +
            $"Other frames      : {other}{(other > 0 ? $"  (last cmd 0x{lastOther:X2})" : "")}\n\n{verdict}",
            "UART diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void UartSaveLog()
    {
        // The default file name carries a local timestamp to the second.
        using var sfd = new SaveFileDialog { Title = "Save UART log", Filter = "Text (*.txt)|*.txt|All files (*.*)|*.*",
            InitialDirectory = _settings.SaveDir, FileName = "uart_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        // Saves the terminal text as shown, after newline normalisation and scrollback trimming,
        // not the raw byte stream.
        try { File.WriteAllText(sfd.FileName, _term.Text, Encoding.UTF8); LogOk("UART log saved: " + sfd.FileName); }
        catch (Exception ex) { LogErr("Save failed: " + ex.Message); }
    }
}
