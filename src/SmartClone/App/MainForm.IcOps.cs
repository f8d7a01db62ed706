/*
 * Runs the IC chip actions over the shared programmer link: detect, read, write, verify, erase and
 * blank check, plus loading and saving the byte buffer and the IR receiver tab with its capture
 * loop. Each chip action passes CheckReady, snapshots the chip and buffer, then hands a worker
 * lambda to RunOp, which runs it on the thread pool and brings the OpResult back to the UI thread
 * through Ui. The worker reports progress through NewPhase and SetProg into shared fields, and the
 * timer-driven DrawProgress turns them into the bar and label. The flags _opRunning, _uartOpen,
 * _irRunning and _emBusy keep these users of the link from overlapping. IR capture polls on its
 * own background thread until _irRunning is cleared or the link dies.
 */
using System.Windows.Forms;
using System.Drawing;
using SmartClone.Protocol;

namespace SmartClone.App;

/// <summary>Main window — Navegg/Phoenix-style IC programmer for the Smart Clone (CDC) + an eMMC / NAND
/// PORT tab, both sharing one connection.</summary>
public partial class MainForm : Form
{
    // ---------------------------------------------------------------- IC actions

    void IcDetect()
    {
        // Without a connection or while an op runs, detect is ignored quietly; the other busy
        // states below get a visible notice instead.
        if (!_prog.Connected || _opRunning) return;
        // UART, IR capture and eMMC work all use the same link, so the probe waits until none of
        // them holds it.
        if (_uartOpen || _irRunning || _emBusy)
        { Notice("Close UART / stop IR / wait for eMMC first", Theme.Warning); return; }
        LogInfo("Auto-detecting chip…");
        // The button stays disabled while the probe is in flight so a second click cannot start a
        // parallel probe; the continuation re-enables it.
        _bDetect.Enabled = false;
        _progLbl.Text = "Detecting…";
        // ContinueWith runs whether AutoDetect returned or threw, and Ui moves the handling onto
        // the UI thread, where the controls may be touched.
        Task.Run(() => _prog.AutoDetect()).ContinueWith(t => Ui(() =>
        {
            // Re-enabled only if the link survived the probe and no op started in the meantime.
            _bDetect.Enabled = _prog.Connected && !_opRunning;
            _progLbl.Text = "Ready";
            if (t.IsFaulted)
            {                                                   // surface a thrown probe as what it is, not as "no chip found"
                LogErr("Detect error: " + t.Exception!.GetBaseException().Message);
                return;
            }
            // Reached only when the task did not fault, so t.Result returns the probe's value
            // instead of rethrowing; null means no chip answered.
            var info = t.Result;
            // Stored even when null, so a failed detect clears the previous chip and CheckReady
            // blocks every op until a chip is set again.
            _chip = info;
            ShowChip();
            if (info == null)
            { LogWarn("No chip detected — try MANUAL select"); Notice("No chip detected. Check insertion / orientation / power, or pick the chip manually.", Theme.Warning); }
            else if (info.Type == ChipType.Flash)
            {
                // X6 pads the ID to six hex digits, so an ID of 0x1234 prints as 0x001234.
                LogInfo("   JEDEC ID: 0x" + info.Jedec.ToString("X6") + "   Manufacturer: " + info.Mfg);
                // Only a flash of known size is ready at once; an unknown flash and every EEPROM
                // go through the size dialog before CheckReady will pass.
                if (info.SizeKnown) { LogOk("FLASH: " + info.Name + " (" + ChipDb.FmtSize(info.Size) + ")"); Notice("Detected " + info.Name + "  •  " + ChipDb.FmtSize(info.Size), Theme.Success); }
                else { LogWarn("FLASH detected: " + info.Name + " — size unknown. Select the flash size."); Notice("Size unknown — select it now.", Theme.Warning); IcSizeDialog(); }
            }
            else { LogInfo("EEPROM detected. Select the chip size."); Notice("EEPROM found. Select the size.", Theme.Info); IcSizeDialog(); }
        }));
    }

    // ---------------------------------------------------------------- IC ops helpers

    // Gate every IC op / edit: need a connection, no op running, and a sized chip selected.
    bool CheckReady()
    {
        // Checks run in a fixed order and stop at the first blocker, so the notice names only that
        // one.
        if (!_prog.Connected) { Notice("Not connected", Theme.Warning); return false; }
        if (_opRunning) { Notice("Operation already running", Theme.Warning); return false; }
        if (_uartOpen) { Notice("Close the UART terminal first", Theme.Warning); return false; }
        if (_irRunning) { Notice("Stop the IR capture first", Theme.Warning); return false; }
        if (_emBusy) { Notice("Wait for the eMMC operation to finish", Theme.Warning); return false; }
        if (_chip == null) { Notice("No chip — press DETECT or set it manually first", Theme.Warning); return false; }
        // After the dialog the chip is checked again: the pattern is true only if _chip is
        // non-null and a size was picked, so the op goes ahead in the same click, while cancelling
        // the dialog leaves it blocked.
        if (!_chip.SizeKnown)
        { Notice("Select the " + (_chip.Type == ChipType.Eeprom ? "EEPROM" : "flash") + " size first", Theme.Warning); IcSizeDialog(); return _chip is { SizeKnown: true }; }
        return true;
    }

    // ---------------------------------------------------------------- progress (Phoenix-style)

    // Phases. The background op thread publishes with plain writes (volatile pub per phase); the 80 ms UI timer reads them and
    // draws, so a fast transfer can't flood the UI thread with BeginInvoke calls and wedge it under a torn-down form.
    void SetProg(long done, long total, int baseP, int span, string? prefix)
    {
        // done and total are 64-bit and read from the timer side, so Interlocked keeps each read
        // whole; base, span and prefix are plain writes, and a tick may briefly draw a mix of old
        // and new fields until the next tick.
        Interlocked.Exchange(ref _pDone, done); Interlocked.Exchange(ref _pTotal, total);
        // A null prefix becomes "" so DrawProgress can test its Length directly.
        _pBase = baseP; _pSpan = span; _pPrefix = prefix ?? "";
    }

    // start a new phase: reset the bar MAPPING (base %, span, label prefix) with done/total ZEROED and the per-phase clock
    // restarted — so speed/ETA measure THIS phase, not the last one.
    void NewPhase(string prefix, int baseP, int span) { SetProg(0, 0, baseP, span, prefix); _phaseClock.Restart(); }

    /// <summary>
    /// Maps the phase fraction into the phase's slice of a 0–1000 bar; for example base 60, span 40
    /// and 512 of 1024 bytes gives frac 0.5, pct 80, bar value 800 and the label "80%".
    /// </summary>
    void DrawProgress()
    {
        if (_pSpan == 0)                                        // indeterminate phase (erase / blank check): no byte % — show elapsed; the bar holds its value
        { _progBar.Value = Math.Max(0, Math.Min(1000, _pBase * 10)); _progLbl.Text = _pPrefix + "   …   " + Dur(_phaseClock.Elapsed.TotalSeconds); return; }
        // Read with Interlocked to pair with the Interlocked writes in SetProg.
        long d = Interlocked.Read(ref _pDone), t = Interlocked.Read(ref _pTotal);
        // With total 0 (a freshly started phase) frac is 0 and the bar sits at the phase base; Min
        // clamps a done count that runs past total.
        double frac = t > 0 ? Math.Min(1, (double)d / t) : 0, pct = _pBase + frac * _pSpan;
        _progBar.Value = Math.Max(0, Math.Min(1000, (int)(pct * 10)));   // 0–100% with a decimal place (1000 = 100.0%)
        string sp = ""; double sec = _phaseClock.Elapsed.TotalSeconds;
        // Speed appears only after 0.4 s and some bytes, which avoids wild first estimates and
        // division by zero; ETA is remaining bytes over the average rate, e.g. 2 MiB of 8 MiB in
        // 10 s gives 204.8 KB/s and ETA 30s.
        if (d > 0 && t > 0 && sec > 0.4) { double bps = d / sec; sp = "   •   " + (bps / 1024.0).ToString("0.0") + " KB/s   •   ETA " + Dur((t - d) / bps); }
        string lead = _pPrefix.Length > 0 ? _pPrefix + "   " : "";
        // The cast truncates, so 99.9 shows as 99% until the phase ends.
        _progLbl.Text = lead + ((int)pct) + "%" + (t > 0 ? "   " + ChipDb.FmtSize(d) + " / " + ChipDb.FmtSize(t) : "") + sp;
    }

    /// <summary>
    /// Rounds to whole seconds, then picks a format: 42 gives "42s", 95 gives "1m 35s", and 3725
    /// gives "1h 02m" with the seconds dropped.
    /// </summary>
    static string Dur(double secs) { int s = (int)Math.Round(secs); if (s < 60) return s + "s"; if (s < 3600) return s / 60 + "m " + (s % 60).ToString("00") + "s"; return s / 3600 + "h " + (s / 60 % 60).ToString("00") + "m"; }

    // Run a long chip operation on a background thread, with phase-scaled progress and a final IDLE line.
    /// <param name="after">Runs on the UI thread once the operation completes and controls are re-enabled.</param>
    void RunOp(string name, Func<OpResult> op, Action<OpResult>? after = null)
    {
        // _opRunning is raised before anything else so CheckReady, IcDetect and IrStartCapture
        // turn away new work at once; the empty Notice clears the previous message.
        _opRunning = true; _prog.ResetCancel(); IcOnConnectionChanged(); Notice("", Theme.Dim);
        // A default full-range phase, so the bar means something even if the op never calls
        // NewPhase itself.
        NewPhase(name, 0, 100);
        _opClock.Restart();                                              // op-total clock: starts here (entering the progress UI), independent of NewPhase resets
        _progTimer.Start();
        // Every exception becomes a failed OpResult inside the task, so the continuation's
        // t.Result cannot throw; CancelledException gets its own "cancelled" wording.
        Task.Run(() => { try { return op(); } catch (CancelledException) { return new OpResult(false, name + " cancelled"); } catch (Exception ex) { return new OpResult(false, name + " error: " + ex.Message); } })
            .ContinueWith(t => Ui(() =>
        {
            // Cleared before IcOnConnectionChanged and the after callback run, so whatever they
            // check sees the op as finished.
            _opRunning = false;
            _progTimer.Stop();
            DropIfLinkDead();            // device disappeared (unplugged/crashed) mid-op
            var r = t.Result;
            if (r.Ok) SetProg(1, 1, 0, 100, "");                    // guarantee the bar fills on success (covers fast phases the timer may have missed)
            // The timer is already stopped, so this one direct draw shows the final state.
            DrawProgress();
            // summary: Done (87.3s) / Failed (12.4s)
            string dur = "  (" + Dur(_opClock.Elapsed.TotalSeconds) + ")";
            // Replaces the label DrawProgress just wrote; the bar keeps its final value.
            _progLbl.Text = (r.Ok ? "Done" : "Failed") + dur;
            // Only the success line carries the duration in the log.
            if (r.Ok) LogOk(r.Msg + dur); else LogErr(r.Msg);
            Notice(r.Msg, r.Ok ? Theme.Success : Theme.Error);
            IcOnConnectionChanged();
            after?.Invoke(r);
        }));
    }

    /// <summary>
    /// Returns the index of the first differing byte, or the shorter length when the common bytes
    /// match but the lengths differ, or -1 when the arrays are equal; e.g. {1,2,3} against {1,2}
    /// gives 2.
    /// </summary>
    static int FirstDiff(byte[] a, byte[] b)
    {
        int n = Math.Min(a.Length, b.Length);
        for (int i = 0; i < n; i++) if (a[i] != b[i]) return i;
        return a.Length != b.Length ? n : -1;
    }
    /// <summary>
    /// Returns true for an empty array, since no byte can differ.
    /// </summary>
    static bool AllSame(byte[] d, byte v) { for (int i = 0; i < d.Length; i++) if (d[i] != v) return false; return true; }

    // Read a chip wholesale, tracking progress under a phase prefix. Used by Read and the Write verify.
    byte[]? ReadChip(ChipInfo c, long len, int baseP, int span, string prefix)
    {
        // Each read starts its own phase, so the Write verify can place it in the 60–100% slice
        // while Read uses the whole bar.
        NewPhase(prefix, baseP, span);
        ProgressFn pg = (d, t) => SetProg(d, t, baseP, span, prefix);
        // The EEPROM size is set on the programmer before reading; len may be shorter than the
        // chip, as when a verify reads back only the buffer's length.
        if (c.Type == ChipType.Eeprom) { _prog.EepromSetSize(c.Size); return _prog.EepromReadAll(len, pg); }
        return _prog.FlashReadAll(len, pg);
    }

    void IcRead()
    {
        if (!CheckReady()) return;
        // A snapshot, so the worker keeps its chip details even if _chip changes on the UI thread
        // during the op.
        var ci = _chip!.Clone();
        LogInfo("Reading " + ci.Name + " (" + ChipDb.FmtSize(ci.Size) + ")…");
        // Shared by both lambdas: the worker sets it, and the after callback reads it on the UI
        // thread once the task has completed.
        byte[]? data = null;
        RunOp("Read", () =>
        {
            data = ReadChip(ci, ci.Size, 0, 100, "Reading");
            if (data == null) return new OpResult(false, "Read failed");
            // A chip that is all 0xFF or all 0x00 still counts as a successful read, but the
            // message carries "EMPTY", which the after callback tests.
            if (AllSame(data, 0xFF) || AllSame(data, 0x00)) return new OpResult(true, "Read OK: " + data.Length.ToString("N0") + " bytes — chip is EMPTY (nothing to save)");
            return new OpResult(true, "Read OK: " + data.Length.ToString("N0") + " bytes");
        }, r =>
        {
            // Null when the read failed or the worker threw before data was set.
            if (data == null) return;
            SetBuffer(data, ci.Name + " (read)");
            IcOnConnectionChanged();
            // Empty chip (all 0x00 / 0xFF) is a legitimate read — surface it plainly. Keep the dump IN THE
            // BUFFER (explicit user act) but do NOT auto-save: saving a blank chip just makes an empty file.
            if (r.Ok && !r.Msg.Contains("EMPTY")) IcSave(ci.Name);
        });
    }

    void IcWrite()
    {
        if (!CheckReady()) return;
        // If the open dialog is cancelled or loading fails, the write stops here; otherwise
        // IcLoadPath has filled _buffer.
        if (_buffer.Length == 0) { if (!IcOpen()) return; }                       // no buffer yet: prompt to open one
        else LogInfo("WRITE using " + (_bufferName ?? "current buffer") + " (" + _buffer.Length.ToString("N0") + " bytes)");
        var ci = _chip!.Clone();
        // A private copy, so buffer edits during the op cannot change what is programmed or
        // compared in the verify.
        var buf = (byte[])_buffer.Clone();
        // A file larger than the chip is rejected before any confirmation or erase.
        if (buf.Length > ci.Size) { Notice("File (" + buf.Length.ToString("N0") + ") is bigger than the chip (" + ci.Size.ToString("N0") + ")", Theme.Error); return; }
        bool partial = buf.Length < ci.Size;
        // Rounds up to whole 4096-byte sectors: 10000 bytes gives (10000 + 4095) / 4096 = 3
        // sectors, or 12288 bytes.
        long eraseLen = (buf.Length + 4095) / 4096 * 4096;                        // bytes actually erased/programmed (sector-rounded)
        // The EEPROM text gives the exact byte count; the flash text gives the sector-rounded
        // count, capped at the chip size.
        string what = ci.Type == ChipType.Eeprom ? "Only the first " + buf.Length.ToString("N0") + " bytes will be written" : "Only the first " + Math.Min(eraseLen, ci.Size).ToString("N0") + " bytes of the chip will be erased and written";
        // Only a partial write asks for confirmation; a full-size buffer goes straight to the op.
        if (partial && MessageBox.Show(this, "File is " + buf.Length.ToString("N0") + " bytes but chip is " + ci.Size.ToString("N0") + " bytes.\n\n" + what + " — the rest of the chip is left as it is.\nContinue?", "Partial write", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        RunOp("Write", () =>
        {
            // EEPROM has no erase step: writing fills 0–60% of the bar and the verify read fills
            // 60–100%.
            if (ci.Type == ChipType.Eeprom)
            {
                LogInfo("Step 1/2 — Writing " + buf.Length.ToString("N0") + " bytes…");
                _prog.EepromSetSize(ci.Size);
                NewPhase("Step 1/2 · Writing", 0, 60);
                if (!_prog.EepromWriteAll(buf, (d, t) => SetProg(d, t, 0, 60, "Step 1/2 · Writing"))) return new OpResult(false, "WRITE FAILED");
                LogOk("Write OK");
                LogInfo("Step 2/2 — Verifying…");
                byte[]? back = ReadChip(ci, buf.Length, 60, 40, "Step 2/2 · Verifying");
                if (back == null) return new OpResult(false, "VERIFY READ FAILED");
                // Only buf.Length bytes were read back, so this compares exactly the written
                // range.
                int d2 = FirstDiff(back, buf);
                return d2 < 0 ? new OpResult(true, "WRITE + VERIFY OK  (" + buf.Length.ToString("N0") + " bytes)")
                              : new OpResult(false, $"VERIFY FAIL @ 0x{d2:X6}: chip=0x{(d2 < back.Length ? back[d2] : 0):X2} expected=0x{(d2 < buf.Length ? buf[d2] : 0):X2}");
            }
            LogInfo("Step 1/3 — Erasing…");
            // indeterminate phase: no byte counter — the label shows elapsed instead.
            NewPhase("Step 1/3 · Erasing (can take a minute)", 0, 0);
            // A partial write skips the whole-chip erase so the rest of the chip survives, and
            // goes sector by sector from 0; a full write tries chip erase first and falls back to
            // sectors if refused. 10000 bytes erases the sectors at 0, 4096 and 8192. Span 0 keeps
            // the phase indeterminate.
            if (partial || !_prog.FlashEraseChip()) { if (!partial) LogWarn("Chip erase not accepted — erasing sector by sector"); for (long a = 0; a < buf.Length; a += 4096) { if (!_prog.FlashEraseSector(a)) return new OpResult(false, "ERASE FAILED"); SetProg(a + 4096, buf.Length, 0, 0, "Step 1/3 · Erasing"); } }
            LogOk("Erase OK");
            LogInfo("Step 2/3 — Writing " + buf.Length.ToString("N0") + " bytes…");
            // write + verify behave like EEP: a real byte counter, and a verify even when the erase was accepted chip-wide.
            NewPhase("Step 2/3 · Writing", 0, 60);
            if (!_prog.FlashProgram(buf, (d, t) => SetProg(d, t, 0, 60, "Step 2/3 · Writing"), true)) return new OpResult(false, "WRITE FAILED");
            LogOk("Write OK");
            LogInfo("Step 3/3 — Verifying…");
            // The verify reads back only the buffer's length, so the untouched rest of the chip is
            // not compared.
            byte[]? back2 = ReadChip(ci, buf.Length, 60, 40, "Step 3/3 · Verifying");
            if (back2 == null) return new OpResult(false, "VERIFY READ FAILED");
            int df = FirstDiff(back2, buf);
            return df < 0 ? new OpResult(true, "WRITE + VERIFY OK  (" + buf.Length.ToString("N0") + " bytes)")
                          : new OpResult(false, $"VERIFY FAIL @ 0x{df:X6}: chip=0x{(df < back2.Length ? back2[df] : 0):X2} expected=0x{(df < buf.Length ? buf[df] : 0):X2}");
        });
    }

    void IcVerify()
    {
        if (!CheckReady()) return;
        // Unlike Write, Verify does not prompt for a file and needs a buffer already loaded.
        if (_buffer.Length == 0) { Notice("Buffer empty — open a file first", Theme.Warning); return; }
        var ci = _chip!.Clone();
        var buf = (byte[])_buffer.Clone();
        LogInfo("Verifying " + buf.Length.ToString("N0") + " bytes…");
        RunOp("Verify", () =>
        {
            // Reads only as many bytes as the buffer holds and compares that range.
            byte[]? back = ReadChip(ci, buf.Length, 0, 100, "Verifying");
            if (back == null) return new OpResult(false, "Verify read failed");
            int d = FirstDiff(back, buf);
            return d < 0 ? new OpResult(true, "VERIFY OK — chip matches buffer")
                         : new OpResult(false, $"MISMATCH @ 0x{d:X6}: chip=0x{back[d]:X2} buf=0x{buf[d]:X2}");
        });
    }

    void IcErase()
    {
        if (!CheckReady()) return;
        var ci = _chip!.Clone();
        // Nothing reaches the chip unless the user confirms with Yes.
        if (MessageBox.Show(this, "Erase the entire " + ci.Name + " chip?\n\nALL DATA WILL BE LOST!", "Confirm erase", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        LogInfo("Erasing " + ci.Name + "…");
        RunOp("Erase", () =>
        {
            bool ok;
            // EEPROM erase reports byte progress over the chip size; flash erase is one chip-erase
            // command, so its phase is indeterminate and shows elapsed time.
            if (ci.Type == ChipType.Eeprom) { _prog.EepromSetSize(ci.Size); NewPhase("Erasing", 0, 100); ok = _prog.EepromErase(ci.Size, (d, t) => SetProg(d, t, 0, 100, "Erasing")); }
            else { NewPhase("Erasing chip (can take a minute)", 0, 0); ok = _prog.FlashEraseChip(); }
            if (!ok) return new OpResult(false, "Erase failed");
            return new OpResult(true, "Erase complete");
        });
    }

    void IcBlank()
    {
        if (!CheckReady()) return;
        var ci = _chip!.Clone();
        LogInfo("Blank check " + ci.Name + "…");
        RunOp("Blank check", () =>
        {
            // Reads the whole chip, not just the buffer's length.
            byte[]? d = ReadChip(ci, ci.Size, 0, 100, "Blank check");
            if (d == null) return new OpResult(false, "Blank check read failed");
            // Blank means 0xFF only, so a chip of all 0x00 fails here at its first byte, unlike
            // Read's EMPTY test.
            for (int i = 0; i < d.Length; i++) if (d[i] != 0xFF) return new OpResult(false, $"NOT BLANK — data found @ 0x{i:X6} (0x{d[i]:X2})");
            return new OpResult(true, "Chip is BLANK  (all 0xFF, " + d.Length.ToString("N0") + " bytes)");
        });
    }

    // ---------------------------------------------------------------- buffer file I/O

    // returns false when nothing was loaded.
    bool IcOpen()
    {
        // Starts in the folder remembered from the last successful save.
        using var d = new OpenFileDialog { Title = "Open binary file", Filter = "Binary (*.bin)|*.bin|All files (*.*)|*.*", InitialDirectory = _settings.SaveDir };
        if (d.ShowDialog(this) != DialogResult.OK) return false;
        return IcLoadPath(d.FileName);
    }

    bool IcLoadPath(string path)
    {
        try
        {
            byte[] data = File.ReadAllBytes(path);
            // An empty file is rejected, because IcWrite treats a zero-length buffer as no buffer
            // at all.
            if (data.Length == 0) { Notice("File is empty", Theme.Error); return false; }
            SetBuffer(data, Path.GetFileName(path));
            LogOk("Loaded " + Path.GetFileName(path) + " (" + data.Length.ToString("N0") + " bytes) — press WRITE to program");
            Notice("Loaded " + Path.GetFileName(path), Theme.Success);
            IcOnConnectionChanged();
            return true;
        }
        catch (Exception ex) { LogErr("Open failed: " + ex.Message); Notice("Open failed: " + ex.Message, Theme.Error); return false; }
    }

    void IcSave(string? chipName)
    {
        // Nothing to save when the buffer is empty.
        if (_buffer.Length == 0) return;
        // The name comes from the argument first, then the current chip's name, then "dump".
        string baseName = chipName ?? _chip?.Name ?? "dump";
        // Characters not allowed in file names become '_', so "A/B" turns into "A_B".
        foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '_');
        // The timestamp runs to the second, so repeated dumps of one chip get distinct default
        // names.
        using var d = new SaveFileDialog { Title = "Save buffer", Filter = "Binary (*.bin)|*.bin|All files (*.*)|*.*", InitialDirectory = _settings.SaveDir, FileName = baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bin" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The folder is remembered only after the file was written without error.
        try { File.WriteAllBytes(d.FileName, _buffer); _settings.Set("save_dir", Path.GetDirectoryName(d.FileName)); LogOk("Saved " + d.FileName); Notice("Saved " + Path.GetFileName(d.FileName), Theme.Success); }
        catch (Exception ex) { LogErr("Save failed: " + ex.Message); Notice("Save failed: " + ex.Message, Theme.Error); }
    }

    // ---------------------------------------------------------------- IR receiver tab (mirrors the proven VB .Net IrProg app)

    void BuildIrTab()
    {
        _irPage = MakePage("IR RECEIVER");
        _tabs.Add(_irPage);                                          // mirror shows the tab + panel when selected (no _nav)

        // --- CAPTURE controls ---
        var ctl = new Card("IR RECEIVER", "📡", Theme.Accent, 10) { Dock = DockStyle.Top, Height = 116 };
        // In WinForms, later-added docked controls take their edge first, so row (added after
        // _irStatus) sits on top and the status line below it.
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = Theme.Surface };
        _irStart = new ToolButton { Text = "▶ START CAPTURE", Kind = "success", Font = Theme.UIBold };
        _irStop = new ToolButton { Text = "■ STOP", Kind = "error", Font = Theme.UIBold };
        var bClear = new ToolButton { Text = "CLEAR", Kind = "ghost", Font = Theme.UIBold };
        var bExport = new ToolButton { Text = "⬇ EXPORT (CSV)", Kind = "info", Font = Theme.UIBold };
        foreach (var b in new[] { _irStart, _irStop, bClear, bExport }) b.FitWidth();
        _irStart.Click += (_, __) => IrStartCapture();
        _irStop.Click += (_, __) => IrStopCapture();
        // Clear empties the records, the row list and the raw text but leaves a running capture
        // running.
        bClear.Click += (_, __) => { _irRecs.Clear(); IrRefreshList(); _irRaw.Clear(); IrStatus("Cleared.", Theme.Muted); };
        bExport.Click += (_, __) => IrExport();
        _irRemote = Themed.Entry(180);
        _irRemote.Margin = new Padding(4, 8, 4, 0);
        row.Controls.AddRange(new Control[] { _irStart, _irStop, bClear, bExport, new Label { Text = "Remote:", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UIBold, Margin = new Padding(12, 11, 2, 0) }, _irRemote });
        _irStatus = new Label { Dock = DockStyle.Top, Height = 24, ForeColor = Theme.Warning, Font = Theme.Small, Padding = new Padding(2, 6, 0, 0), Text = IrIdleOff };
        ctl.Body.Controls.Add(_irStatus);
        ctl.Body.Controls.Add(row);

        // --- captured signals table ---
        var rows = new Card("CAPTURED SIGNALS", "≡", Theme.Success, 0) { Dock = DockStyle.Fill };
        var hdr = new Panel { Dock = DockStyle.Top, Height = 26, BackColor = Theme.Overlay };
        // IrCols and IrColX are indexed together, so IrColX needs at least as many entries as
        // IrCols.
        for (int c = 0; c < IrCols.Length; c++)
            hdr.Controls.Add(new Label { Text = IrCols[c], Font = Theme.F("Consolas", 9f, FontStyle.Bold), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(IrColX[c], 5), BackColor = Theme.Overlay });
        _irRows = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Surface };
        rows.Body.Controls.Add(_irRows);
        rows.Body.Controls.Add(hdr);

        // --- raw timings for the last decoded signal ---
        var raw = new Card("RAW TIMING (µs)  —  for the last signal", "∿", Theme.Warning, 8) { Dock = DockStyle.Bottom, Height = 126 };
        _irRaw = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Theme.HexBg, ForeColor = Theme.WarningHov, Font = Theme.MonoSm, BorderStyle = BorderStyle.None };
        raw.Body.Controls.Add(_irRaw);

        // Docking takes edges in reverse order of adding: raw gets the bottom, then its spacer,
        // then ctl the top and the top spacer, and rows, added first, fills what is left.
        _irPage.Controls.Add(rows);
        _irPage.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Bg });
        _irPage.Controls.Add(ctl);
        _irPage.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 10, BackColor = Theme.Bg });
        _irPage.Controls.Add(raw);
        // Sets the starting enabled state of Start and Stop.
        IrSyncButtons();
    }

    void IrSyncButtons()
    {
        // Start needs a live link with no UART or chip op; _emBusy is not part of this check.
        _irStart.Enabled = !_irRunning && _prog.Connected && !_uartOpen && !_opRunning;
        _irStop.Enabled = _irRunning;
        if (!_irRunning)
        {
            // Keep the status hint in step with the link (idle text only — don't clobber a capture count).
            if (_irStatus.Text == IrIdleOff || _irStatus.Text == IrIdleOn)
                IrStatus(_prog.Connected ? IrIdleOn : IrIdleOff, _prog.Connected ? Theme.Muted : Theme.Warning);
        }
    }
    void IrStatus(string t, Color c) { _irStatus.Text = t; _irStatus.ForeColor = c; }

    void IrStartCapture()
    {
        if (!_prog.Connected) { IrStatus("Connect the programmer first.", Theme.Warning); return; }
        if (_uartOpen || _opRunning) { IrStatus("Close UART / wait for the running operation first.", Theme.Warning); return; }
        // Set on the UI thread before the thread starts, so the loop's first check passes and
        // CheckReady blocks IC ops during capture.
        _irRunning = true;
        IrSyncButtons();
        IrStatus("Listening… aim a remote at the IR receiver and press its buttons. Each press appears below.", Theme.Success);
        new Thread(() =>
        {
            // A failure to start is swallowed, and the loop still polls.
            try { _prog.IrStart(); } catch { }                      // start capture ONCE; the loop only polls.
            while (_irRunning && _prog.Connected)
            {
                int[]? t = null;
                try { t = _prog.ReadIrFrame(OutcomeMinLines); } catch { }
                // The link is checked after every poll; a dead link ends the loop and the
                // disconnect runs on the UI thread.
                if (!_prog.LinkAlive) { Ui(() => DoDisconnect(false)); break; }   // unplugged / crashed mid-capture → clean disconnect
                // IrAdd is queued onto the UI thread, and the loop goes on polling without waiting
                // for it.
                if (t is { Length: > 0 }) { var tt = t; Ui(() => IrAdd(tt)); continue; }   // immediate re-poll while a frame was already waiting
                Thread.Sleep(5);                                     // no press yet: short sleep
            }
            // Runs on the capture thread after the loop ends, whether it ended by Stop, a lost
            // connection or a dead link.
            try { _prog.IrStop(); } catch { }
        }) { IsBackground = true, Name = "ir-rx" }.Start();
    }

    void IrStopCapture()
    {
        // Only clears the flag, so the thread may finish a ReadIrFrame call already in progress
        // before it sees the change and exits.
        _irRunning = false;                                      // the capture thread polls this and stops the hardware
        IrSyncButtons();
        IrStatus("Stopped.", Theme.Dim);
    }

    void IrAdd(int[] timings)
    {
        // The decode is kept even when not valid; the status then shows in the warning colour.
        var dec = IrDecode.Decode(timings);
        var rec = new IrRec { Dec = dec, Timings = timings };
        _irRecs.Add(rec);                                       // keep everything (no cap / trim)
        IrRefreshList();
        // The raw box always shows the signal captured last.
        IrShowRaw(rec);
        IrStatus("Captured #" + _irRecs.Count + "  " + dec.Protocol + "  " + dec.Hex + " — type a name in the BUTTON box.",
                 dec.Valid ? Theme.Success : Theme.Warning);
    }
}
