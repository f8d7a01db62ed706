/*
 * Handles two eMMC pages of the main form: streaming READ, WRITE and VERIFY of 512-byte block
 * ranges through the programmer, and a converter page that gathers a dump's files into an EcSet
 * and picks the output format, folder and name. EmRead, EmWrite and EmVerify check the inputs and
 * hand off to EmStream. EmStream runs the transfer on a background task, throttles progress onto
 * the UI thread and reports the result in a continuation. On the converter side, loading a folder
 * or a user-area file replaces _ecSet, sets a default output format, then fills the blank output
 * path and name. While _ecBusy is set, the converter's handlers do nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SmartClone.Bin;
using SmartClone.Protocol;

namespace SmartClone.App;

public partial class MainForm
{

    /// <summary>
    /// Reads `blocks` blocks from the chosen start block of the selected partition into a file the
    /// user picks.
    /// </summary>
    private void EmRead()
    {
        if (!EmGuard()) return;
        long start = EmStartLba(), blocks = EmBlocks();
        string part = EmPartName();
        int pid = EmPartId();

        // A size of zero or less stops here, before any dialog opens.
        if (blocks <= 0) { EmLog("Set a size (MB) > 0", Theme.Warning); return; }
        // When the device size is known, the count is cut to fit. With Sectors 1000, start 900 and
        // blocks 200, the count becomes 100; Math.Max keeps it from going negative when start lies
        // past the end.
        if (_emInfo is { Sectors: > 0 } && start + blocks > _emInfo.Sectors)
            blocks = Math.Max(0, _emInfo.Sectors - start);

        // The suggested file name carries the partition, start and count, e.g. a partition named
        // USER read from 0 for 2048 blocks gives USER_0_2048.bin.
        using var dlg = new SaveFileDialog
        {
            Title = $"Save {part} read ({ChipDb.FmtSize(blocks * 512)})",
            Filter = "Binary (*.bin)|*.bin|All files (*.*)|*.*",
            InitialDirectory = _settings.SaveDir,
            FileName = $"{part}_{start}_{blocks}.bin",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        EmLog($"READ {part} blk {start} × {blocks} → {Path.GetFileName(dlg.FileName)}", Theme.Info);
        EmStream("READ", pid, part, start, blocks, dlg.FileName);
    }

    /// <summary>
    /// Writes the chosen file starting at the chosen block; EmStream verifies it afterwards in the
    /// same run.
    /// </summary>
    private void EmWrite()
    {
        if (!EmGuard()) return;
        if (_emFile is null || !File.Exists(_emFile))
        { EmLog("Choose a file first (BROWSE)", Theme.Warning); return; }
        long size = new FileInfo(_emFile).Length;
        // Rounds up to whole blocks: 1000 bytes gives (1000+511)/512 = 2 blocks, and 1024 bytes
        // also gives 2.
        long nblk = (size + 511) / 512;
        long start = EmStartLba();
        string part = EmPartName();

        // Nothing is sent unless the user answers Yes; any other answer logs a cancel and returns.
        if (MessageBox.Show(this,
                $"WRITE {ChipDb.FmtSize(size)} to {part}, starting block {start}?\n\n" +
                "This ERASES and overwrites that region. A wrong write can BRICK the board. Test on a scrap eMMC first.\n\n" +
                "Continue?", "Confirm eMMC WRITE", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        { EmLog("WRITE cancelled by user.", Theme.Warning); return; }

        EmLog($"WRITE {Path.GetFileName(_emFile)} → {part} blk {start} × {nblk}", Theme.Warning);
        EmStream("WRITE", EmPartId(), part, start, nblk, _emFile);
    }

    /// <summary>
    /// Compares the device against the file, using the same round-up-to-512 block count as WRITE.
    /// </summary>
    private void EmVerify()
    {
        if (!EmGuard()) return;
        if (_emFile is null || !File.Exists(_emFile))
        { EmLog("Choose a file first (BROWSE)", Theme.Warning); return; }
        long nblk = (new FileInfo(_emFile).Length + 511) / 512;
        long start = EmStartLba();
        string part = EmPartName();
        EmLog($"VERIFY {part} blk {start} × {nblk} vs {Path.GetFileName(_emFile)}", Theme.Info);
        EmStream("VERIFY", EmPartId(), part, start, nblk, _emFile);
    }

    /// <summary>Stream a command with the bar + a live "rate · ETA" line. The
    /// same path backs READ, WRITE and VERIFY — they differ only in the
    /// direction of the data and whether the two phases are named apart.</summary>
    private void EmStream(string op, int pid, string name, long start, long nblk, string path)
    {
        // Marks the eMMC page busy before any work starts; the continuation clears the flag on
        // every outcome, including failure.
        _emBusy = true; EmSync();
        // Clears any earlier cancel request so a previous Stop does not abort this run.
        _prog.ResetCancel();
        // Index 1 of the width selector means 4, every other index means 1. The value goes to the
        // read and verify streams but not to the write stream.
        int width = _emWidth.SelectedIndex == 1 ? 4 : 1;
        long totalBytes = nblk * 512;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        string phase = op;
        // Tick of the last progress repaint, shared by every call of the callback below.
        int lastTick = 0;

        // `done` and `total` are block counts, not bytes.
        ProgressFn prog = (done, total) =>
        {
            // 150 ms is plenty for a progress bar and keeps the UI thread idle.
            int now = Environment.TickCount;
            // Updates closer than 150 ms apart are dropped, except when done has reached total, so
            // the final 100% always shows.
            if (now - lastTick < 150 && done < total) return;
            lastTick = now;
            double secs = sw.Elapsed.TotalSeconds;
            // Example: 2048 blocks done in 2 s is 1,048,576 bytes, 524,288 B/s, shown as 512.0
            // KB/s. The ETA is the remaining bytes divided by that rate.
            long wrote = done * 512;
            double spd = secs > 0 ? wrote / secs : 0;
            double eta = spd > 0 ? (totalBytes - wrote) / spd : 0;
            int pct = total > 0 ? (int)(done * 100 / total) : 0;
            // The phase is copied now because the worker switches `phase` from WRITE to VERIFY
            // mid-run.
            string ph = phase;
            Ui(() =>
            {
                // The bar runs 0–1000, so the percent is scaled by 10 and capped.
                _emBar.Value = Math.Min(1000, pct * 10);
                _emBarLbl.Text = $"{ph} {pct}%  ·  {ChipDb.FmtSize(wrote)} / {ChipDb.FmtSize(totalBytes)}  ·  {spd / 1024:0.0} KB/s  ·  ETA {Dur(eta)}";
            });
        };

        _emBar.Value = 0;
        _emBarLbl.Text = $"{op} {name}…";

        // The worker returns a two-item array: "read" with the byte count, or "verify" with the
        // mismatch value from EmmcVerifyStream.
        Task.Run(() =>
        {
            // EmmcGetInfo is called before every operation.
            _prog.EmmcGetInfo();
            switch (op)
            {
                case "READ":
                {
                    long wrote = 0;
                    using var fs = File.Create(path);
                    // Chunks are appended to the file in the order they arrive. `wrote` counts the
                    // bytes actually received, which is what the result reports.
                    _prog.EmmcReadStream(pid, start, nblk, width, (chunk, done) =>
                    {
                        fs.Write(chunk, 0, chunk.Length);
                        wrote += chunk.Length;
                        prog(done, nblk);
                    });
                    return new[] { "read", (object)wrote };
                }
                case "WRITE":
                {
                    // The file is opened twice: once to write, then again from its start to
                    // verify.
                    using (var fs = File.OpenRead(path)) _prog.EmmcWriteStream(pid, start, fs, nblk, prog);
                    // Writing without checking is how a bad flash goes unnoticed.
                    phase = "VERIFY";
                    // The stopwatch restarts so rate and ETA describe the verify pass alone; the
                    // final time for WRITE also covers only that pass.
                    sw.Restart();
                    using (var fs = File.OpenRead(path)) return new[] { "verify", (object)_prog.EmmcVerifyStream(pid, start, fs, nblk, width, prog) };
                }
                // Handles VERIFY, the only other op passed in.
                default:
                {
                    long mismatch;
                    using var fs = File.OpenRead(path);
                    mismatch = _prog.EmmcVerifyStream(pid, start, fs, nblk, width, prog);
                    return new[] { "verify", (object)mismatch };
                }
            }
        }).ContinueWith(t => Ui(() =>
        {
            // Runs on the UI thread through Ui. The page is released first, so it stays usable
            // whatever the result.
            _emBusy = false;
            EmSync();
            string t2 = Dur(sw.Elapsed.TotalSeconds);
            if (t.IsFaulted)
            {
                // GetBaseException unwraps the task's AggregateException. A CancelledException is
                // reported as a user cancel at Warning level; anything else is an error with its
                // message.
                var ex = t.Exception!.GetBaseException();
                bool cancelled = ex is CancelledException;
                _emBar.Value = 0;
                _emBarLbl.Text = cancelled ? "Cancelled" : "Failed";
                EmLog(op + " " + name + (cancelled ? ": cancelled." : " FAILED: " + ex.Message), cancelled ? Theme.Warning : Theme.Error);
                // Both the failure path and the success path end with DropIfLinkDead.
                DropIfLinkDead();
                return;
            }
            string kind = (string?)t.Result[0] ?? "";
            if (kind == "read")
            {
                _emBar.Value = 1000;
                _emBarLbl.Text = $"READ done · {ChipDb.FmtSize((long)t.Result[1]!)} in {t2}";
                EmLog($"READ done: {ChipDb.FmtSize((long)t.Result[1]!)} in {t2}.", Theme.Success);
                LogOk("eMMC read saved: " + path);
            }
            else
            {
                long mismatch = (long)t.Result[1]!;
                // A negative value means the verify matched; any other value is shown as the block
                // where it failed, and the bar is reset.
                if (mismatch < 0)
                {
                    _emBar.Value = 1000;
                    _emBarLbl.Text = op + " + VERIFY OK (" + t2 + ")";
                    EmLog(op + " " + name + ": VERIFY OK (" + t2 + ").", Theme.Success);
                }
                else
                {
                    _emBar.Value = 0;
                    _emBarLbl.Text = "VERIFY FAILED at block " + mismatch;
                    EmLog(op + " " + name + ": VERIFY FAILED at block " + mismatch + ".", Theme.Error);
                }
            }
            DropIfLinkDead();
        }));
    }

    /* ----------------------------- builder ----------------------------- */

    private Panel BuildEmmcConverter()
    {
        // Builds the converter page and assigns every _ec* control field. The Ec* handlers use
        // these fields, so this must run before any of them.
        var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(12, 6, 12, 8) };

        var flow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Bg };
        flow.Controls.Add(new Label { Text = "EMMC CONVERTER", AutoSize = true, ForeColor = Theme.Accent, Font = Theme.H3, Margin = new Padding(0, 0, 0, 4) });
        flow.Controls.Add(new Label { Text = "Convert an eMMC dump between UFI / JTAG, RT809H and Easy JTAG - any format to any format, byte-for-byte. Pick the dump folder (the input format is detected), choose the output format, CONVERT. UFI / JTAG: userarea.bin, boot1/2.bin, ext_csd.bin.   RT809H: NAME.BIN (+ .part1, .part2 … every 4 GB), .BOOT1/2, .EXT_CSD.   Easy JTAG: EMMC_<NAME>_ROM1/2/3.bin, .extcsd, info.txt.", AutoSize = true, MaximumSize = new Size(980, 0), ForeColor = Theme.Muted, Font = Theme.UI, Margin = new Padding(0, 0, 0, 8) });

        // Output format (the side the files get WRITTEN in).
        var dir = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 6) };
        dir.Controls.Add(new Label { Text = "Output:", AutoSize = false, Width = 70, Height = 34, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Fg, Font = Theme.UI });
        // The three format buttons only change the output format; clear: false keeps the loaded
        // dump.
        _ecDirToUfi = MakeButton("→  UFI / JTAG", "ghost", 160);
        _ecDirToRt = MakeButton("→  RT809H", "accent", 150);
        _ecDirToEj = MakeButton("→  Easy JTAG", "ghost", 160);
        _ecPick = MakeButton("PICK DUMP FOLDER…", "primary", 190);
        _ecDirToUfi.Click += (_, _) => EcSetDirection(EcFmt.Ufi, clear: false);
        _ecDirToRt.Click += (_, _) => EcSetDirection(EcFmt.Rt809h, clear: false);
        _ecDirToEj.Click += (_, _) => EcSetDirection(EcFmt.EasyJtag, clear: false);
        _ecPick.Click += (_, _) => EcPickFolder();
        dir.Controls.AddRange(new Control[] { _ecDirToUfi, _ecDirToRt, _ecDirToEj, Themed.Divider(28), _ecPick });
        flow.Controls.Add(dir);

        // The input files.
        _ecUser = NfPathBox();
        _ecBoot1 = NfPathBox();
        _ecBoot2 = NfPathBox();
        _ecExt = NfPathBox();
        _ecRpmb = NfPathBox();
        // Each ✕ clears one input: the user-area list is emptied, the others are set to null, and
        // EcShow redraws.
        flow.Controls.Add(EcFileRow("User area:", _ecUser, () => EcBrowse(0), () => { _ecSet.User.Clear(); EcShow(); }));
        flow.Controls.Add(EcFileRow("Boot 1:", _ecBoot1, () => EcBrowse(1), () => { _ecSet.Boot1 = null; EcShow(); }));
        flow.Controls.Add(EcFileRow("Boot 2:", _ecBoot2, () => EcBrowse(2), () => { _ecSet.Boot2 = null; EcShow(); }));
        flow.Controls.Add(EcFileRow("EXT_CSD:", _ecExt, () => EcBrowse(3), () => { _ecSet.ExtCsd = null; EcShow(); }));
        flow.Controls.Add(EcFileRow("RPMB (optional):", _ecRpmb, () => EcBrowse(4), () => { _ecSet.Rpmb = null; EcShow(); }));

        _ecChip = NfInfoLabel("Pick the dump folder, or browse for the files.");
        _ecChip.ForeColor = Theme.Fg;
        _ecChecks = NfInfoLabel("");
        flow.Controls.Add(_ecChip);
        flow.Controls.Add(_ecChecks);

        // Target name — RT809H and Easy JTAG both key their output off it.
        var nm = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Bg, Margin = new Padding(0, 6, 0, 0) };
        nm.Controls.Add(new Label { Text = "Output name (RT809H / Easy JTAG):", AutoSize = false, Width = 210, Height = 28, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Fg, Font = Theme.UI });
        _ecName = new TextBox { Width = 260, BackColor = Theme.Overlay, ForeColor = Theme.Fg, Font = Theme.UI, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 3, 0, 0) };
        _ecName.TextChanged += (_, _) => EcShowNames();
        _ecNameNote = new Label { AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Small, Margin = new Padding(8, 8, 0, 0) };
        nm.Controls.Add(_ecName);
        nm.Controls.Add(_ecNameNote);
        flow.Controls.Add(nm);

        _ecOut = NfPathBox();
        // Left editable so the output path can also be typed in.
        _ecOut.ReadOnly = false;
        flow.Controls.Add(NfFileRow("Save into folder:", _ecOut, EcBrowseOut));

        var opts = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Bg, Margin = new Padding(210, 4, 0, 0) };
        _ecKeep = new CheckBox { Text = "Keep the original files (copy)", Checked = true, AutoSize = true, ForeColor = Theme.Fg, BackColor = Theme.Bg, Font = Theme.UI };
        // The split option is stored as "ec_split". Any stored value other than "0" checks the
        // box, and a missing setting defaults to "1".
        _ecSplit = new CheckBox { Text = "Cut the user area every 4 GB like RT809H (.BIN, .part1, .part2 …)", Checked = _settings.Get("ec_split", "1") != "0", AutoSize = true, ForeColor = Theme.Fg, BackColor = Theme.Bg, Font = Theme.UI, Margin = new Padding(16, 3, 0, 0) };
        _ecKeep.CheckedChanged += (_, _) => EcShowNames();
        _ecSplit.CheckedChanged += (_, _) => { _settings.Set("ec_split", _ecSplit.Checked ? "1" : "0"); EcShowNames(); };
        opts.Controls.Add(_ecKeep);
        opts.Controls.Add(_ecSplit);
        flow.Controls.Add(opts);

        _ecLog = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, WordWrap = true,
            BackColor = Theme.LogBg, ForeColor = Theme.Fg, Font = Theme.MonoSm,
            BorderStyle = BorderStyle.None,
        };

        // Status + action bar at the bottom, log between it and the settings.
        var filler = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Theme.Bg };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Theme.Bg, Padding = new Padding(0, 8, 0, 0) };
        var btns = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = false, BackColor = Theme.Bg };
        _ecGo = MakeButton("CONVERT", "primary", 160);
        _ecStop = MakeButton("Stop", "error", 80);
        _ecOpen = MakeButton("Open output folder", "ghost", 170);
        _ecGo.Click += (_, _) => EcConvert();
        // Stop only raises the _ecCancel flag; it does not end any work by itself.
        _ecStop.Click += (_, _) => _ecCancel = true;
        // Opens the output folder only if it already exists.
        _ecOpen.Click += (_, _) => { var f = _ecOut.Text.Trim(); if (Directory.Exists(f)) ShellOpen(f); };
        btns.Controls.AddRange(new Control[] { _ecGo, _ecStop, _ecOpen });
        _ecBar = new FlatBar { Dock = DockStyle.Top, Height = 8, Maximum = 1000 };
        _ecStatus = new Label { Dock = DockStyle.Top, Height = 26, ForeColor = Theme.Muted, Font = Theme.UI, Text = "Pick a dump.", Padding = new Padding(0, 6, 0, 0), AutoEllipsis = true };
        bottom.Controls.Add(_ecStatus);
        bottom.Controls.Add(_ecBar);
        bottom.Controls.Add(btns);

        // Fill = the log, added first so it takes what the other docks leave.
        page.Controls.Add(_ecLog);
        // WinForms docks the last-added control first: bottom takes the foot, flow the top, filler
        // sits under flow, and the log fills what is left.
        page.Controls.Add(filler);
        page.Controls.Add(flow);
        page.Controls.Add(bottom);

        // Starts with RT809H as the output and the page idle, so button looks and enabled states
        // match from the first paint.
        EcSetDirection(EcFmt.Rt809h, clear: false);
        EcSetBusy(false);
        return page;
    }

    // ---- small builders -------------------------------------------------

    private FlowLayoutPanel EcFileRow(string label, TextBox box, Action browse, Action clear)
    {
        // Adds a ✕ button to a standard file row; its clear action is ignored while a conversion
        // is busy.
        var row = NfFileRow(label, box, browse);
        var x = MakeButton("✕", "ghost", 34);
        x.Height = 30;
        x.Margin = new Padding(4, 1, 0, 0);
        x.Click += (_, _) => { if (!_ecBusy) clear(); };
        row.Controls.Add(x);
        return row;
    }

    private void EcSay(string text, Color c)
    {
        _ecStatus.Text = text;
        _ecStatus.ForeColor = c;
    }

    /// <summary>
    /// The log TextBox needs "\r\n" line breaks, so lone "\n" is converted and every entry ends
    /// with a new line.
    /// </summary>
    private void EcLog(string text) => _ecLog.AppendText(text.Replace("\n", "\r\n") + "\r\n");

    /// <summary>
    /// Format, pick and convert buttons are disabled while busy. Stop is enabled only while busy.
    /// </summary>
    private void EcSetBusy(bool busy)
    {
        _ecBusy = busy;
        foreach (var b in new[] { _ecGo, _ecPick, _ecDirToRt, _ecDirToUfi, _ecDirToEj }) b.Enabled = !busy;
        _ecStop.Enabled = busy;
    }

    /// <summary>
    /// A UFI source defaults to RT809H output; RT809H and Easy JTAG sources default to UFI.
    /// </summary>
    private static EcFmt EcDefaultTarget(EcFmt src) => src != EcFmt.Ufi ? EcFmt.Ufi : EcFmt.Rt809h;

    /// <summary>Choose the output format. With <paramref name="clear"/> the
    /// loaded dump is dropped too; otherwise the paths follow the new format.</summary>
    private void EcSetDirection(EcFmt target, bool clear)
    {
        // Ignored while busy, so the target cannot change mid-conversion.
        if (_ecBusy) return;
        _ecTarget = target;
        // The chosen format's button is drawn as "accent" and the other two as "ghost".
        _ecDirToUfi.Kind = target == EcFmt.Ufi ? "accent" : "ghost";
        _ecDirToRt.Kind = target == EcFmt.Rt809h ? "accent" : "ghost";
        _ecDirToEj.Kind = target == EcFmt.EasyJtag ? "accent" : "ghost";
        // The output name is used only by RT809H and Easy JTAG, and splitting applies only to
        // RT809H.
        _ecName.Enabled = target != EcFmt.Ufi;
        _ecSplit.Enabled = target == EcFmt.Rt809h;
        if (clear)
        {
            _ecSet = new EcSet();
            _ecOut.Text = "";
            _ecName.Text = "";
        }
        else EcRetarget();
        EcShow();
    }

    /// <summary>The output path ends in the chosen format's folder name, so
    /// switching formats must follow it — otherwise the converted files land
    /// in a folder named for the wrong format.</summary>
    private void EcRetarget()
    {
        // Indexed with (int)_ecTarget, so the order follows the EcFmt values: UFI, RT809H, Easy
        // JTAG.
        string[] names = { "UFI", "RT809H", "EasyJTAG" };
        string cur = _ecOut.Text.Trim().TrimEnd('\\', '/');
        // The path is rewritten only when its last folder is one of the three format names,
        // compared case-insensitively. For example, D:\dump\UFI\ becomes D:\dump\RT809H, while a
        // custom folder is left alone.
        if (cur.Length > 0 && names.Contains(Path.GetFileName(cur), StringComparer.OrdinalIgnoreCase))
            _ecOut.Text = Path.Combine(Path.GetDirectoryName(cur) ?? cur, names[(int)_ecTarget]);

        // A blank name is filled from the EXT_CSD product name when one can be read; a typed name
        // is never replaced.
        if (_ecTarget != EcFmt.Ufi && _ecName.Text.Trim().Length == 0)
        {
            var chip = EmmcConvert.ReadChip(_ecSet.ExtCsd);
            if (chip is { Product.Length: > 0 }) _ecName.Text = chip.Product;
        }
    }

    /// <summary>Pick a dump folder; its format is detected when it is loaded.</summary>
    private void EcPickFolder()
    {
        if (_ecBusy) return;
        using FolderBrowserDialog dlg = new()
        {
            Description = "Choose the folder with the eMMC dump (UFI / JTAG or RT809H)",
        };
        // The last-used folder is shared with EcBrowse through the "ec_last_dir" setting.
        string last = _settings.Get("ec_last_dir", "");
        if (last.Length > 0 && Directory.Exists(last)) dlg.SelectedPath = last;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.Set("ec_last_dir", dlg.SelectedPath);
        EcLoadFolder(dlg.SelectedPath);
    }

    /// <summary>
    /// Detection order: an Easy JTAG folder first, then a folder holding an RT809H .BIN, and
    /// otherwise UFI file names.
    /// </summary>
    private void EcLoadFolder(string dir)
    {
        try
        {
            EcSet s;
            if (EmmcConvert.IsEasyJtagFolder(dir))
                s = EmmcConvert.FromEasyJtagFolder(dir);
            else
            {
                string? rt = EmmcConvert.FindRt809hBin(dir);
                s = rt != null ? EmmcConvert.FromRt809h(rt) : EmmcConvert.FromUfiFolder(dir);
            }
            // A folder counts as a dump only if it has a user area, a boot 1 or an EXT_CSD;
            // otherwise the current set is kept.
            if (s.User.Count == 0 && s.Boot1 == null && s.ExtCsd == null)
            { EcSay("No eMMC dump files found in " + dir + ".", Theme.Warning); return; }

            // Whatever the input, write another format by default; any other
            // direction is a deliberate click.
            _ecSet = s;
            // The direction is set before EcDefaults so the default output folder uses the new
            // target. EcRetarget, called inside, may already have filled the name.
            EcSetDirection(EcDefaultTarget(s.SourceFmt), clear: false);
            EcDefaults(dir);
            EcShow();
            // Labels are indexed by the source format, in the same order as the EcFmt values.
            string[] names = { "UFI / JTAG", "RT809H", "Easy JTAG" };
            EcSay($"{names[(int)s.SourceFmt]} dump found - choose the output format, then CONVERT.", Theme.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { EcSay("Could not read the folder: " + ex.Message, Theme.Error); }
    }

    /// <summary>Output folder = a subfolder named for the target format; under
    /// Easy JTAG the product comes from the EXT_CSD name, otherwise the
    /// name is taken from the source folder.</summary>
    private void EcDefaults(string srcDir)
    {
        // Only blank fields are filled. With srcDir D:\dumps\phone and target Easy JTAG, the
        // output becomes D:\dumps\phone\EasyJTAG.
        string[] folders = { "UFI", "RT809H", "EasyJTAG" };
        if (_ecOut.Text.Trim().Length == 0)
            _ecOut.Text = Path.Combine(srcDir, folders[(int)_ecTarget]);
        if (_ecTarget != EcFmt.Ufi && _ecName.Text.Trim().Length == 0)
        {
            var chip = EmmcConvert.ReadChip(_ecSet.ExtCsd);
            // Easy JTAG uses the EXT_CSD product when it has one. Otherwise the name comes from
            // SafeName of the source folder's last segment, with trailing separators trimmed
            // first.
            _ecName.Text = _ecTarget == EcFmt.EasyJtag && chip is { Product.Length: > 0 } ? chip.Product
                : EmmcConvert.SafeName(Path.GetFileName(srcDir.TrimEnd('\\', '/')));
        }
    }

    /// <summary>
    /// `which` is 0–4: user area, boot 1, boot 2, EXT_CSD, RPMB. Only the user area replaces the
    /// whole set; the others change a single path.
    /// </summary>
    private void EcBrowse(int which)
    {
        if (_ecBusy) return;
        string[] what = { "the user area", "boot 1", "boot 2", "the EXT_CSD", "the RPMB" };
        using var dlg = new OpenFileDialog
        {
            Title = "Choose " + what[which],
            Filter = "All files (*.*)|*.*",
        };
        string last = _settings.Get("ec_last_dir", "");
        if (last.Length > 0 && Directory.Exists(last)) dlg.InitialDirectory = last;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        string dir = Path.GetDirectoryName(dlg.FileName) ?? ".";
        _settings.Set("ec_last_dir", dir);

        // Choosing the user area picks the whole set up: RT809H sidecars if
        // they sit beside it, an Easy JTAG name, otherwise plain UFI siblings.
        if (which == 0)
        {
            // A file counts as RT809H if a .BOOT1, .EXT_CSD or .part1 file sits beside it under
            // its full name.
            bool rt = File.Exists(dlg.FileName + ".BOOT1") || File.Exists(dlg.FileName + ".EXT_CSD")
                      || File.Exists(dlg.FileName + ".part1");
            // Easy JTAG naming is checked only when no RT809H sidecar was found; anything else is
            // treated as UFI.
            bool ej = !rt && EmmcConvert.IsEasyJtagName(Path.GetFileName(dlg.FileName));
            var s = rt ? EmmcConvert.FromRt809h(dlg.FileName) : ej ? EmmcConvert.FromEasyJtagUser(dlg.FileName) : EmmcConvert.FromUfiUser(dlg.FileName);
            _ecSet = s;
            EcSetDirection(EcDefaultTarget(s.SourceFmt), clear: false);
        }
        else if (which == 1) _ecSet.Boot1 = dlg.FileName;
        else if (which == 2) _ecSet.Boot2 = dlg.FileName;
        else if (which == 3) _ecSet.ExtCsd = dlg.FileName;
        else _ecSet.Rpmb = dlg.FileName;

        // The chosen file's folder drives the defaults, but they only fill an output path or name
        // that is still blank.
        EcDefaults(dir);
        EcShow();
    }

    private void EcBrowseOut()
    {
        if (_ecBusy) return;
        using FolderBrowserDialog dlg = new() { Description = "Where to save the converted files" };
        // Starts the folder dialog at the current output folder when that folder exists.
        if (Directory.Exists(_ecOut.Text.Trim())) dlg.SelectedPath = _ecOut.Text.Trim();
        if (dlg.ShowDialog(this) == DialogResult.OK) _ecOut.Text = dlg.SelectedPath;
    }
}
