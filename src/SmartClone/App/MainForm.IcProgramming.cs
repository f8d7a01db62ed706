/*
 * Builds the IC PROGRAMMING tab and keeps its controls in step with shared form state: the byte
 * buffer and its name, the selected chip, the programmer connection and the running-operation
 * flag. BuildIcTab must run before the other methods, because it creates the buttons, labels, hex
 * view and notice line that they write to. A chip gets chosen through DETECT or MANUAL and then
 * IcSizeDialog, which asks PickSize for an option and calls ShowChip to refresh the readout.
 * SetBuffer swaps the hex view's data and refreshes its page label and status line.
 * IcOnConnectionChanged works out again which buttons are enabled.
 */
using System.Drawing;
using SmartClone.Protocol;

namespace SmartClone.App;

/// <summary>
/// IC PROGRAMMING tab: auto/manual chip detect, chip size selection, read/write/verify/erase/blank
/// with progress, buffer hex view, and the log with its message line.
/// </summary>
public partial class MainForm
{
    // ------------------------------------------------------------------ build
    private void BuildIcTab()
    {
        // The page is registered in _tabs before any content is added to it.
        _icPage = MakePage("IC PROGRAMMING");
        _tabs.Add(_icPage);

        // ---- top bar: single slim strip — chip selection left, actions right ------------
        var bar = new BoxPanel { Dock = DockStyle.Top, Height = 78 };

        // The bar's 78 px height is this 46 px row plus the 10 px progress rail and the 22 px
        // status label below it.
        var row = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Surface, Padding = new Padding(8, 6, 8, 0) };
        var left = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, BackColor = Theme.Surface };
        var right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Theme.Surface };

        left.Controls.Add(new Label { Text = "◈", Font = Theme.F("Segoe UI", 12, FontStyle.Bold), ForeColor = Theme.AccentHov, AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        left.Controls.Add(new Label { Text = "CHIP", Font = Theme.BtnSm, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 10, 6, 0) });

        // Local factory for the bar buttons: it sizes the button to its text, wires the click
        // handler, attaches a tooltip and adds it to the given flow panel. It returns the button
        // so the caller can keep it in a field, which IcOnConnectionChanged needs to enable and
        // disable it.
        ToolButton AddBtn(FlowLayoutPanel host, string text, string kind, string icon, string tip, EventHandler click)
        {
            var b = new ToolButton { Text = text, Kind = kind, Icon = icon, Font = Theme.BtnSm };
            b.FitWidth(40);
            b.Click += click;
            // Each button gets its own ToolTip instance.
            new ToolTip().SetToolTip(b, tip);
            host.Controls.Add(b);
            return b;
        }

        // chip selection — left
        _bSize = AddBtn(left, "SIZE", "ghost", "▦", "Set chip size (EEPROM or Flash)", (_, _) => IcSizeDialog());
        _bDetect = AddBtn(left, "DETECT", "info", "⟳", "Auto-detect chip (F2)", (_, _) => IcDetect());
        _bManual = AddBtn(left, "MANUAL", "warning", "✎", "Manually select chip type & size (F3)", (_, _) => IcManualDialog());
        left.Controls.Add(Themed.Divider(26));
        // The readout sits between the two flow panels; AutoEllipsis truncates long chip
        // descriptions instead of wrapping them.
        _chipReadout = new Label
        {
            Text = "No chip yet — Detect or Manual",
            Font = Theme.UIBold,
            ForeColor = Theme.FgDim,
            AutoSize = false, Dock = DockStyle.Top, Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Padding = new Padding(8, 0, 8, 0),
        };
        // The 11 px top padding lowers the 24 px readout toward the middle of the 46 px row.
        var readoutHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 11, 0, 0), BackColor = Theme.Surface };
        readoutHost.Controls.Add(_chipReadout);

        // actions — right
        right.Controls.Add(Themed.Divider(26));
        _bRead = AddBtn(right, "READ", "success", "", "Read chip and save to file (Ctrl+R)", (_, _) => IcRead());
        _bLoad = AddBtn(right, "LOAD", "primary", "", "Pick a .bin file to load into the buffer", (_, _) => IcOpen());
        _bWrite = AddBtn(right, "WRITE", "warning", "", "Write the current buffer to the chip. Empty buffer → asks for a file (Ctrl+W)", (_, _) => IcWrite());
        _bVerify = AddBtn(right, "VERIFY", "info", "", "Verify chip vs buffer", (_, _) => IcVerify());
        _bErase = AddBtn(right, "ERASE", "error", "", "Erase chip (Ctrl+E)", (_, _) => IcErase());
        _bBlank = AddBtn(right, "BLANK", "primary", "", "Blank check (all 0xFF)", (_, _) => IcBlank());
        // CANCEL only signals the programmer while _opRunning is set; a click while idle does
        // nothing.
        _bCancel = AddBtn(right, "CANCEL", "ghost", "", "Cancel operation", (_, _) =>
        {
            if (_opRunning) { _prog.Cancel(); LogWarn("Cancelling…"); }
        });
        // every right-hand button sized consistently (wider icons keep their room)
        foreach (Control c in right.Controls)
            if (c is ToolButton tb) tb.Width = Math.Max(tb.Width, 62);

        // WinForms docks controls in reverse order of adding, so the Fill host added first is laid
        // out last. It gets only the width left between the Right and Left flow panels.
        row.Controls.Add(readoutHost);
        row.Controls.Add(right);
        row.Controls.Add(left);
        // The readout is hidden when 180 px or less remain between the flows. For example, a 900
        // px row with a 300 px left panel and a 450 px right panel leaves 150 px, so the readout
        // is hidden.
        row.Resize += (_, _) => _chipReadout.Visible = row.Width - left.Width - right.Width > 180;

        // slim progress bar, plus a status line below
        _progBar = new FlatBar { Dock = DockStyle.Top, Height = 8, Fill = Theme.Accent };
        var barRow = new Panel { Dock = DockStyle.Top, Height = 10, Padding = new Padding(8, 0, 8, 2), BackColor = Theme.Surface };
        barRow.Controls.Add(_progBar);
        _progLbl = new Label { Dock = DockStyle.Top, Height = 22, Text = "Ready", ForeColor = Theme.FgDim, Font = Theme.Small, Padding = new Padding(8, 2, 0, 0), BackColor = Theme.Surface };

        bar.Controls.Add(_progLbl);   // Dock.Top → bottom of the bar (under the buttons)
        bar.Controls.Add(barRow);     // then the progress rail above the status line
        bar.Controls.Add(row);        // the row sits directly under the tab strip

        // ---- body: log card on the right; buffer card (real HexView) fills the rest --------
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 8, 0, 0) };

        // log (LOG card stretched the full height of the view)
        var logCard = new Card("LOG", "❐", Theme.AccentHov, 0) { Dock = DockStyle.Right, Width = 320 };
        // CLEAR empties only the log control; the notice line below it keeps its last message.
        logCard.AddAction("CLEAR", "ghost", (_, _) => _log.Clear());

        // message center: a status *line* pinned at the card's bottom (severity dot + latest message)
        var notice = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Theme.Overlay };
        // Draws a one-pixel border line along the top edge, separating the notice strip from the
        // log above it.
        notice.Paint += (_, e) =>
        {
            using var p = new Pen(Theme.Border);
            e.Graphics.DrawLine(p, 0, 0, notice.Width, 0);
        };
        _noticeDot = new Label { Text = "●", ForeColor = Theme.FgDim, Font = Theme.F("Segoe UI", 10, FontStyle.Regular),
                                 AutoSize = true, Location = new Point(8, 7), BackColor = Theme.Overlay };
        // The message label starts at x=28, to the right of the severity dot at x=8. Its left and
        // right anchors make it stretch with the card.
        _notice = new Label { Text = "Ready", ForeColor = Theme.Muted, Font = Theme.Small,
                              Location = new Point(28, 1), Size = new Size(286, 32),
                              TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, BackColor = Theme.Overlay,
                              Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
        notice.Controls.Add(_notice);
        notice.Controls.Add(_noticeDot);

        var logHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.LogBg, Padding = new Padding(8, 4, 0, 4) };
        logHost.Controls.Add(_log);
        logCard.Body.Controls.Add(logHost);
        logCard.Body.Controls.Add(notice);         // Bottom dock claims the footer band
        var sep = new Panel { Dock = DockStyle.Right, Width = 16, BackColor = Theme.Bg };

        // buffer card + real HexView
        var bufCard = new Card("BUFFER  •  HEX VIEW", "❒", Theme.AccentHov, 0) { Dock = DockStyle.Fill };
        // Opens the buffer in the hex editor with a file name built from the buffer name. For
        // example, "chip (read)" becomes "chip.bin", and a null name gives "buffer.bin".
        bufCard.AddAction("EDIT IN HEX", "accent", (_, _) =>
        {
            if (_buffer.Length == 0) { Notice("Buffer empty — READ a chip or LOAD a file first", Theme.Warning); return; }
            HxOpenBytes(_buffer, (_bufferName ?? "buffer").Replace(" (read)", "") + ".bin");
        }, glyph: "✎");
        // The arrow buttons step back or forward one 8 KiB page through IcHexPage.
        bufCard.AddAction("", "ghost", (_, _) => IcHexPage(-1), glyph: "◀");
        _hexPageLbl = new Label { Text = "0 / 0", Font = Theme.MonoSm, ForeColor = Theme.Fg, Width = 70, Height = 28, TextAlign = ContentAlignment.MiddleCenter, BackColor = Theme.Raised };
        bufCard.Actions.Controls.Add(_hexPageLbl);
        bufCard.AddAction("", "ghost", (_, _) => IcHexPage(+1), glyph: "▶");

        _hexView = new SmartClone.Hex.HexView { Dock = DockStyle.Fill, Editable = false };
        // The strip under the hex view is written by both SetBuffer and IcHexCursor, so it shows
        // whichever wrote last.
        _hexPos = new Label { Dock = DockStyle.Bottom, Height = OutcomeMinLines, ForeColor = Theme.Muted, BackColor = Theme.Raised, Font = Theme.MonoSm, Text = "", Padding = new Padding(8, 3, 0, 0) };
        // Moving the caret refreshes the offset/selection strip; scrolling refreshes the page
        // counter.
        _hexView.CursorMoved += (_, _) => IcHexCursor();
        _hexView.TopChanged += (_, _) => IcHexPageLabel();
        _hexView.AllowDrop = true;
        _hexView.DragEnter += (_, e) => { if (e.Data!.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        // Only the first file of a multi-file drop is loaded.
        _hexView.DragDrop += (_, e) => { if (e.Data!.GetData(DataFormats.FileDrop) is string[] fs && fs.Length > 0) IcLoadPath(fs[0]); };
        bufCard.Body.Controls.Add(_hexView);
        bufCard.Body.Controls.Add(_hexPos);

        // Because docking runs in reverse order of adding, logCard docks at the far right first,
        // then the separator docks to its left, and bufCard fills what remains.
        body.Controls.Add(bufCard);
        body.Controls.Add(sep);
        body.Controls.Add(logCard);

        // The body is added before the bar, so the bar docks at the top first and the body fills
        // the area below it.
        _icPage.Controls.Add(body);
        _icPage.Controls.Add(bar);

        // This only sets the interval and the handler: every 120 ms that the timer runs, it
        // redraws the progress bar.
        _progTimer.Interval = 120;
        _progTimer.Tick += (_, _) => DrawProgress();

        // Sets the initial enabled state of the buttons for the current connection.
        IcOnConnectionChanged();
    }

    // ------------------------------------------------------------------ HexView hookups

    private void IcHexPage(int dir)
    {
        if (_buffer.Length == 0) return;
        // A page is 0x2000 bytes, which is 0x200 rows of 16 bytes, and the page count is rounded
        // up. For example, a 0x5000-byte buffer gives (20480+8191)/8192 = 3 pages.
        long pages = (_buffer.Length + 0x2000 - 1) / 0x2000;   // 8 KiB = 0x200 rows
        // Finds the page that holds the top visible row; TopRow 0x300 gives 0x3000/0x2000 = page
        // 1.
        long cur = _hexView.TopRow * 16 / 0x2000;
        // The target page is clamped to 0..pages-1, so stepping past either end stays on the first
        // or last page.
        long target = Math.Max(0, Math.Min(pages - 1, cur + dir));
        _hexView.SetTop(target * 0x2000 / 16, true);
        IcHexPageLabel();
    }

    private void IcHexPageLabel()
    {
        if (_buffer.Length == 0) { _hexPageLbl.Text = "0 / 0"; return; }
        long pages = (_buffer.Length + 0x2000 - 1) / 0x2000;
        // Shows a 1-based page number, counting the page that contains the top row. For example,
        // TopRow 0x300 in a 3-page buffer reads "2 / 3".
        _hexPageLbl.Text = (_hexView.TopRow * 16 / 0x2000 + 1) + " / " + pages;
    }

    private void IcHexCursor()
    {
        if (_buffer.Length == 0) { _hexPos.Text = ""; return; }
        // Reads the byte under the caret straight from _buffer, so the caret must lie inside the
        // buffer.
        long o = _hexView.Caret;
        byte b = _buffer[o];
        // The selection end bEnd is exclusive, so the text shows bEnd-1 as the last offset, along
        // with the length and a CRC32 over those bytes with seed 0. For example, a=0x10 and
        // bEnd=0x20 shows "0x10–0x1F (16 bytes, …)".
        string sel = _hexView.TrySelection(out var a, out var bEnd)
            ? $"   sel 0x{a:X}–0x{bEnd - 1:X} ({bEnd - a:N0} bytes, CRC32 {SmartClone.Firmware.FwLock.Crc32(_buffer, (int)a, (int)(bEnd - a), 0):X8})"
            : "";
        _hexPos.Text = $"0x{o:X8} = {b:X2} ({b})" + sel;
    }

    /// <summary>Goto: prompts for an offset (0xADDR, ADDRh or decimal) and moves the hex view there.</summary>
    private void IcGoto()
    {
        if (_buffer.Length == 0) return;
        // The prompt starts with the current caret offset in hex; a null result means the prompt
        // was cancelled.
        string? s = Prompt("Goto address", "Offset (0x1F00, 1F00h or decimal):", "0x" + _hexView.Caret.ToString("X"));
        if (s is null) return;
        // Rejects text that does not parse, and also any offset outside 0..Length-1, so GotoOffset
        // only gets a valid position.
        if (!TryParseOffset(s, _hexView.Caret, out long at) || at < 0 || at >= _buffer.Length)
        { Notice("Invalid offset", Theme.Warning); return; }
        // Switches to the IC page first so the jump is visible.
        ShowPage("IC PROGRAMMING");
        _hexView.GotoOffset(at, true);
    }

    // ------------------------------------------------------------------ size picker

    private ChipDb.SizeOption? PickSize(string title, string sub, ChipDb.SizeOption[] options, Color accent)
    {
        // Modal size picker: accent bar, title + sub line, a vertically-scrolling column of
        // option buttons and a CANCEL footer. Returns the chosen option, or null when cancelled.
        ChipDb.SizeOption? chosen = null;

        // The dialog is disposed in the finally block on every return path, including a cancelled
        // pick.
        var dlg = new Form
        {
            Text = title,
            Size = new Size(380, 560),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            BackColor = Theme.Surface, ForeColor = Theme.Fg,
            AutoScaleDimensions = Theme.AutoScaleDims,
            AutoScaleMode = AutoScaleMode.Dpi,
        };
        try
        {
            // --- header: accent bar + big bold title + sub line ----------------------------
            var bar = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = accent };
            dlg.Controls.Add(bar);
            var header = new Label
            {
                Dock = DockStyle.Top, Height = 70,
                Text = "◈  " + title.ToUpperInvariant() + "\n" + sub,
                Font = Theme.UIBold, ForeColor = Theme.AccentHov,
                TextAlign = ContentAlignment.MiddleCenter,
            };

            // --- middle: tall, vertically-scrolling column of full-width option buttons -----
            var grid = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(16, 4, 0, 4),
                BackColor = Theme.Surface,
            };
            foreach (var opt in options)
            {
                // An option label gets its size in parentheses only when its AddrBytes is
                // positive.
                string lbl = opt.Label + (opt.AddrBytes > 0 ? "   (" + ChipDb.FmtSize(opt.Size) + ")" : "");
                var b = new ToolButton
                {
                    Text = lbl,
                    Kind = "primary",
                    Width = 320,
                    Height = 34,
                };
                // Each button's handler captures its own loop variable, so it records that
                // button's option. Setting DialogResult closes the modal form.
                void pick(object? _, EventArgs __) { chosen = opt; dlg.DialogResult = DialogResult.OK; }
                b.Click += pick;
                grid.Controls.Add(b);
            }

            // --- footer: CANCEL --------------------------------------------------------------
            var cancel = new ToolButton
            {
                Text = "CANCEL",
                Kind = "ghost",
                Width = 120,
                DialogResult = DialogResult.Cancel,
            };

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 52 };
            cancel.Location = new Point(122, 8);
            footer.Controls.Add(cancel);
            // Esc and the CANCEL button both end the dialog with Cancel, which makes PickSize
            // return null.
            dlg.CancelButton = cancel;

            // After the two BringToFront calls, the dock order is footer at the bottom, accent bar
            // at the very top, header under the bar, and the grid filling the middle.
            dlg.Controls.Add(grid);
            dlg.Controls.Add(footer);
            dlg.Controls.Add(header);
            header.BringToFront();
            grid.BringToFront();

            return dlg.ShowDialog(this) == DialogResult.OK ? chosen : null;
        }
        finally { dlg.Dispose(); }
    }

    private void IcSizeDialog()
    {
        // Picking a size needs a chip; DETECT or MANUAL must have set _chip first.
        if (_chip is null)
        { Notice("No chip selected — use DETECT or MANUAL first", Theme.Warning); return; }

        if (_chip.Type == ChipType.Flash)
        {
            // For Flash, the sub line includes the JEDEC ID as six hex digits when it is nonzero.
            // Only the size is changed.
            var pick = PickSize("Select Flash Size",
                (_chip.Jedec != 0 ? $"JEDEC ID: 0x{_chip.Jedec:X6}\n" : "") + "Select the correct flash capacity:",
                ChipDb.SpiFlashSizes, Theme.Accent);
            if (pick is null) return;
            _chip.Size = pick.Size;
            ShowChip();
            LogOk("Flash size set: " + ChipDb.FmtSize(pick.Size));
            Notice(_chip.Name + " • " + ChipDb.FmtSize(pick.Size), Theme.Success);
        }
        else                                          // manual EEPROM → pick part number (sets size + addr)
        {
            // Any chip that is not Flash takes an EEPROM part option, which sets its size, address
            // width and name all at once.
            var pick = PickSize("Select EEPROM Size", "Pick the EEPROM part number:",
                ChipDb.EepromSizes, Theme.Success);
            if (pick is null) return;
            _chip.Size = pick.Size;
            _chip.AddrBytes = pick.AddrBytes;
            _chip.Name = pick.Label;
            ShowChip();
            LogOk("EEPROM size set: " + pick.Label + " (" + ChipDb.FmtSize(pick.Size) + ", " + pick.AddrBytes + "-byte addr)");
            Notice("Size set: " + pick.Label + " • " + ChipDb.FmtSize(pick.Size), Theme.Success);
        }
    }

    private void IcManualDialog()
    {
        // Manual selection needs a connected programmer, even though the MANUAL button is enabled
        // whenever the form is idle.
        if (!_prog.Connected)
        { Notice("Not connected", Theme.Warning); return; }

        // step 1: pick the chip family
        string? fam = null;
        using (var d = new Form
        {
            Text = "Manual Chip Select",
            Size = new Size(440, 230),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            BackColor = Theme.Surface, ForeColor = Theme.Fg,
            AutoScaleDimensions = Theme.AutoScaleDims,
            AutoScaleMode = AutoScaleMode.Dpi,
        })
        {
            d.Controls.Add(new Label
            {
                Text = "◈  MANUAL CHIP SELECT",
                Font = Theme.F("Segoe UI", 12, FontStyle.Bold), ForeColor = Theme.Warning,
                Location = new Point(0, 14), Size = new Size(424, 26),
                TextAlign = ContentAlignment.MiddleCenter,
            });
            d.Controls.Add(new Label
            {
                Text = "Auto-detect failed — select the chip type manually.\nYou will then choose the exact size.",
                ForeColor = Theme.Muted,
                Location = new Point(0, 42), Size = new Size(424, 36),
                TextAlign = ContentAlignment.MiddleCenter,
            });
            var bFlash = new ToolButton { Text = "SPI FLASH", Icon = "◆", Kind = "info", Size = new Size(160, 44), Location = new Point(40, 90) };
            var bEep = new ToolButton { Text = "I2C EEPROM", Icon = "◈", Kind = "success", Size = new Size(160, 44), Location = new Point(224, 90) };
            var bCancel = new ToolButton { Text = "CANCEL", Kind = "ghost", Size = new Size(120, 34), Location = new Point(152, 146), DialogResult = DialogResult.Cancel };
            // Each family button records its choice before closing the dialog with OK.
            bFlash.Click += (_, _) => { fam = "flash"; d.DialogResult = DialogResult.OK; };
            bEep.Click += (_, _) => { fam = "eeprom"; d.DialogResult = DialogResult.OK; };
            d.Controls.AddRange(new Control[] { bFlash, bEep, bCancel });
            d.CancelButton = bCancel;
            // Leaving through Cancel or by closing the window returns with _chip left as it was.
            if (d.ShowDialog(this) != DialogResult.OK) return;
        }

        // This line is reached only after OK, so fam is set; any value other than "flash" creates
        // an EEPROM chip. The new ChipInfo replaces any earlier chip.
        _chip = fam == "flash"
            ? new ChipInfo { Type = ChipType.Flash, Name = "SPI Flash (manual)", Mfg = "Manual" }
            : new ChipInfo { Type = ChipType.Eeprom, Name = "EEPROM (manual)", Mfg = "I2C EEPROM" };
        // The readout shows the new chip before the size picker opens. If the picker is cancelled,
        // the chip stays selected and ShowChip has already shown it.
        ShowChip();
        IcSizeDialog();
    }

    /// <summary>
    /// Builds a bold, dim heading label with a wider top margin, to separate groups in a flow
    /// layout.
    /// </summary>
    private static Label Section(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = Theme.Dim, Font = Theme.UIBold,
        Margin = new Padding(4, 12, 4, 2)
    };

    // ------------------------------------------------------------------ buffer helpers

    private void SetBuffer(byte[] data, string? name)
    {
        // A null array is stored as an empty buffer, which the other buffer helpers treat as
        // "nothing loaded".
        _buffer = data ?? Array.Empty<byte>();
        _bufferName = name;
        // The hex view gets a fresh source over the new array, and any old selection is cleared
        // because its offsets belonged to the previous data.
        _hexView.Source = new SmartClone.Hex.ArraySource(_buffer);
        _hexView.ClearSelection();
        // status line under the hex view: name, size and CRC32 of the buffer
        _hexPos.Text = _buffer.Length == 0 ? "" : $"{name ?? "buffer"}   ·   {_buffer.Length:N0} bytes ({ChipDb.FmtSize(_buffer.Length)})   ·   CRC32 0x{SmartClone.Firmware.FwLock.Crc32(_buffer, 0, _buffer.Length, 0):X8}";
        // Refreshes the page counter for the new buffer length, which shows "0 / 0" when the
        // buffer is empty.
        IcHexPageLabel();
    }

    // ------------------------------------------------------------------ buffer tools (IC tab)

    private void IcAnalyse()
    {
        if (_buffer.Length == 0) { Notice("Buffer empty — READ a chip or OPEN a file first", Theme.Warning); return; }
        // Opens a non-modal analysis window over the buffer; its JumpTo event switches to this tab
        // and moves the hex view to the reported offset.
        var w = new SmartClone.Hex.AnalysisWindow(new SmartClone.Hex.ArraySource(_buffer), _bufferName ?? "buffer");
        w.JumpTo += off => { _tabs.SelectedTab = _icPage; _hexView.GotoOffset(off, true); };
        w.Show(this);
    }

    /// <summary>Buffer vs another file; with an empty buffer, compares two files.</summary>
    private void IcCompare()
    {
        // With no buffer loaded, compare falls back to comparing two files.
        if (_buffer.Length == 0)
        { CompareTwoFiles(); return; }
        using var ofd = new OpenFileDialog { Title = "Compare the buffer with…", InitialDirectory = _settings.SaveDir };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        var src = new SmartClone.Hex.FileSource(ofd.FileName);
        // The compare window is shown non-modally and owned by the form; the chosen file's name
        // without its directory labels that side.
        new SmartClone.Hex.CompareWindow(new SmartClone.Hex.ArraySource(_buffer), _bufferName ?? "buffer",
                          src, Path.GetFileName(ofd.FileName), src).Show(this);
    }

    // ------------------------------------------------------------------ chip detect & state

    private void ShowChip()
    {
        if (_chip is null)
        {
            _chipReadout.Text = "No chip yet — Detect or Manual";
            _chipReadout.ForeColor = Theme.FgDim;
            return;
        }
        // The readout parts are the type, name, size (or a "SELECT SIZE" prompt) and manufacturer.
        // Flash chips add the JEDEC ID when it is nonzero, and EEPROMs with a known size add their
        // address width, all joined with " · ".
        var parts = new List<string> { _chip.Type == ChipType.Flash ? "FLASH" : "EEPROM", _chip.Name, _chip.SizeKnown ? ChipDb.FmtSize(_chip.Size) : "‼ SELECT SIZE", _chip.Mfg };
        if (_chip.Type == ChipType.Flash && _chip.Jedec != 0) parts.Add("JEDEC " + _chip.Jedec.ToString("X6"));
        if (_chip.Type == ChipType.Eeprom && _chip.SizeKnown) parts.Add(_chip.AddrBytes + "B-addr");
        _chipReadout.Text = string.Join("  ·  ", parts);
        // The readout turns the error color while the size is unknown; otherwise it uses Info for
        // Flash and Success for EEPROM.
        _chipReadout.ForeColor = !_chip.SizeKnown ? Theme.Error :
                                 _chip.Type == ChipType.Flash ? Theme.Info : Theme.Success;
    }


    private void IcOnConnectionChanged()
    {
        // Buttons that talk to the chip need a connection and no running operation. SIZE, MANUAL
        // and LOAD need only an idle form, and CANCEL is enabled only while an operation runs.
        bool c = _prog.Connected;
        bool idle = !_opRunning;
        _bDetect.Enabled = c && idle;
        _bSize.Enabled = idle;
        _bManual.Enabled = idle;
        _bRead.Enabled = c && idle;
        _bLoad.Enabled = idle;
        _bWrite.Enabled = c && idle;
        _bErase.Enabled = c && idle;
        _bVerify.Enabled = c && idle;
        _bBlank.Enabled = c && idle;
        _bCancel.Enabled = _opRunning;
    }

    /// <summary>Brief non-blocking status line; empty text resets it to "Ready".</summary>
    private void Notice(string text, Color color)
    {
        // A null or empty text resets the line to "Ready" with the muted text color and dim dot;
        // any other text sets both the message and the dot to the given color.
        if (string.IsNullOrEmpty(text)) { _notice.Text = "Ready"; _notice.ForeColor = Theme.Muted; _noticeDot.ForeColor = Theme.FgDim; return; }
        _notice.Text = text;
        _notice.ForeColor = color;
        _noticeDot.ForeColor = color;
    }
}
