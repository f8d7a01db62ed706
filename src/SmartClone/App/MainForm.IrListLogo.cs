/*
 * Two parts of the main window live here. The IR part rebuilds one row per captured record in
 * _irRecs, lets each row be renamed, inspected, sent back out or deleted, and exports every record
 * as CSV or plain text. The logo part builds the boot-logo side panel. A template logo image is
 * read from a file or over UART, parsed with AmlLogo into items, and the chosen item is previewed,
 * with later buttons enabled only once a template exists. UART reads run on a background task that
 * pauses _uartPump and guards re-entry with _lgBusy and _uartXferBusy, routing every control
 * update through Ui.
 */
using System.IO.Ports;
using System.Threading;
using SmartClone.Bin;
using SmartClone.Protocol;

namespace SmartClone.App;

public partial class MainForm : Form
{
    /// <summary>
    /// Rebuilds the whole list from _irRecs on every call, numbering rows from 1. Rows are plain
    /// panels whose children are placed at the x offsets in IrColX.
    /// </summary>
    private void IrRefreshList()
    {
        _irRows.SuspendLayout();
        var oldRows = new Control[_irRows.Controls.Count];
        _irRows.Controls.CopyTo(oldRows, 0);
        _irRows.Controls.Clear();
        // Old rows are removed at once but disposed later through BeginInvoke. The delete button
        // at 57 calls this method from inside its own Click handler, and deferring lets that
        // handler return before its button is disposed.
        if (oldRows.Length > 0) BeginInvoke(new Action(() => { foreach (var c in oldRows) c.Dispose(); }));
        int n = 1;
        foreach (var r0 in _irRecs)
        {
            var r = r0;
            // Rows alternate colours: row 1 gets Raised, row 2 Surface, row 3 Raised, and so on.
            var bg = n % 2 == 1 ? Theme.Raised : Theme.Surface;
            var row = new Panel { Width = 900, Height = 32, BackColor = bg, Margin = new Padding(0) };
            // Builds a fixed-size label for column col and adds it to the row. Its width runs up
            // to the next column's x offset less 4 pixels, and Math.Min keeps that index inside
            // IrColX.
            Func<int, string, Color, Label> cell = (col, text, fg) =>
            {
                var l = new Label
                {
                    Text = text, Font = Theme.Mono, ForeColor = fg, AutoSize = false,
                    Width = IrColX[Math.Min(col + 1, IrColX.Length - 1)] - IrColX[col] - 4,
                    Height = 20, Location = new Point(IrColX[col], 7), BackColor = bg,
                    AutoEllipsis = true,
                };
                row.Controls.Add(l);
                return l;
            };
            cell(0, n.ToString(), Theme.Muted);
            var name = new TextBox
            {
                Text = r.Button, Location = new Point(IrColX[1], 5), Width = 150,
                BackColor = Theme.HexBg, ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.UI,
            };
            // Edits go straight into the record, trimmed, so send, export and the raw view pick up
            // the new name without a refresh.
            name.TextChanged += (s, e) => r.Button = name.Text.Trim();
            row.Controls.Add(name);
            cell(2, r.Dec.Protocol, r.Dec.Valid ? Theme.Info : Theme.Warning);
            // A negative address or command means nothing was decoded and shows as a dash.
            // Otherwise it is uppercase hex, e.g. 31 shows as 0x1F.
            cell(3, r.Dec.Address < 0 ? "—" : "0x" + r.Dec.Address.ToString("X"), Theme.Fg);
            cell(4, r.Dec.Command < 0 ? "—" : "0x" + r.Dec.Command.ToString("X"), Theme.Fg);
            cell(5, r.Dec.Hex, Theme.HexAscii);
            cell(6, r.Dec.Bits.ToString(), Theme.Muted);
            cell(7, r.Dec.Valid ? "✔" : "·", r.Dec.Valid ? Theme.Success : Theme.FgDim);
            var snd = new ToolButton { Text = "▶", Kind = "primary", Size = new Size(48, 26), Location = new Point(IrColX[8], 3), Font = Theme.BtnSm };
            snd.Click += (s, e) => IrSend(r);
            // Each row gets its own ToolTip, which is disposed together with the send button.
            // Rebuilding the list therefore does not pile up tooltip objects.
            var tip = new ToolTip();
            snd.Disposed += (s, e) => tip.Dispose();
            tip.SetToolTip(snd, "Send (clone) this signal from the tool's IR LED");
            var del = new ToolButton { Text = "✕", Kind = "ghost", Size = new Size(40, 26), Location = new Point(IrColX[9], 3), Font = Theme.BtnSm };
            // Deleting removes the record and rebuilds every row, so the row numbers close up.
            del.Click += (s, e) => { _irRecs.Remove(r); IrRefreshList(); IrStatus("Deleted. " + _irRecs.Count + " signal(s) left.", Theme.Muted); };
            row.Controls.Add(snd); row.Controls.Add(del);
            row.Click += (s, e) => IrShowRaw(r);
            // Labels pass their clicks on to the raw view, so clicking the row anywhere except the
            // text box or buttons shows the timings.
            foreach (Control c in row.Controls) if (c is Label) c.Click += (s, e) => IrShowRaw(r);
            _irRows.Controls.Add(row);
            n++;
        }
        _irRows.ResumeLayout();
        // After a rebuild the view scrolls to the last row.
        if (_irRows.Controls.Count > 0) _irRows.ScrollControlIntoView(_irRows.Controls[_irRows.Controls.Count - 1]);
    }
    private void IrShowRaw(IrRec r)
    {
        // The header line is built as, for example, "Power  ·  NEC  <hex>  ·  67 pulses", with the
        // name part dropped when the button is unnamed. The space-separated timings follow on the
        // next line.
        _irRaw.Text = (r.Button.Length > 0 ? r.Button + "  ·  " : "") + r.Dec.Protocol + "  " + r.Dec.Hex + "  ·  " + r.Timings.Length + " pulses\r\n" + string.Join(" ", r.Timings);
    }
    private void IrSend(IrRec r)
    {
        // Without a connection nothing is sent and capture is left as it was.
        if (!_prog.Connected) { IrStatus("Not connected.", Theme.Warning); return; }
        string name = r.Button.Length > 0 ? r.Button : r.Dec.Hex;
        // The capture flag is cleared before sending and its old value remembered, so capture is
        // restarted only if it was running. The send itself waits 60 ms after the flag is cleared.
        bool wasRunning = _irRunning;
        _irRunning = false;
        Task.Run(() => { Thread.Sleep(60); return _prog.IrSend(r.Timings, 38); })
            .ContinueWith(t => Ui(() =>
            {
                // A faulted task or a false result both count as failure. The && keeps t.Result
                // from being read on a faulted task.
                bool ok = !t.IsFaulted && t.Result;
                IrStatus(ok ? "Sent " + name + "  (" + r.Timings.Length + " pulses) — point the tool's IR LED at the target." : "Send failed for " + name + ".", ok ? Theme.Success : Theme.Warning);
                if (wasRunning) IrStartCapture();
            }));
    }
    private void IrExport()
    {
        if (_irRecs.Count == 0) { IrStatus("Nothing captured yet.", Theme.Warning); return; }
        string rem = _irRemote.Text.Trim();
        var safe = new System.Text.StringBuilder();
        // The remote name is made filename-friendly: anything but letters, digits, '-' and '_'
        // becomes '_', so "Living room" gives "Living_room.csv". An empty name falls back to
        // ir_remote.csv.
        foreach (char c in rem) safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        using var save = new SaveFileDialog
        {
            Title = "Export IR captures",
            Filter = "CSV (spreadsheet)|*.csv|Text|*.txt|All files|*.*",
            InitialDirectory = _settings.SaveDir,
            FileName = (safe.Length > 0 ? safe.ToString() : "ir_remote") + ".csv",
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            // The chosen extension picks the layout. Only .csv (any case) gets CSV; .txt or any
            // other name gets the indented text layout.
            if (save.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                // The CSV starts with a remote,<name> line and a blank line, then the column
                // header. The file is not one uniform table.
                sb.Append("remote,").Append(Csv(rem)).Append("\r\n\r\n");
                sb.Append("#,button,protocol,address,command,hex,bits,valid,raw_us\r\n");
                int i = 1;
                foreach (var r in _irRecs)
                {
                    // Missing address or command gives an empty field. CSV uses uppercase hex
                    // while the text layout below uses lowercase. Raw timings are one
                    // space-separated field.
                    sb.Append(i++).Append(',').Append(Csv(r.Button)).Append(',').Append(Csv(r.Dec.Protocol)).Append(',')
                      .Append(r.Dec.Address < 0 ? "" : "0x" + r.Dec.Address.ToString("X")).Append(',')
                      .Append(r.Dec.Command < 0 ? "" : "0x" + r.Dec.Command.ToString("X")).Append(',')
                      .Append(r.Dec.Hex).Append(',').Append(r.Dec.Bits).Append(',').Append(r.Dec.Valid ? "yes" : "no").Append(',')
                      .Append(Csv(string.Join(" ", r.Timings))).Append("\r\n");
                }
            }
            else
            {
                sb.Append("BRASALIA Smart Clone - IR capture\r\nRemote: ").Append(rem).Append("\r\n").Append('=', 50).Append("\r\n\r\n");
                int i = 1;
                foreach (var r in _irRecs)
                {
                    sb.Append('#').Append(i++).Append("  ").Append(r.Button.Length > 0 ? r.Button : "(unnamed)").Append("  ").Append(r.Dec.Protocol).Append("\r\n");
                    sb.Append("   address : ").Append(r.Dec.Address < 0 ? "" : "0x" + r.Dec.Address.ToString("x")).Append("\r\n");
                    sb.Append("   command : ").Append(r.Dec.Command < 0 ? "" : "0x" + r.Dec.Command.ToString("x")).Append("\r\n");
                    sb.Append("   hex     : ").Append(r.Dec.Hex).Append("\r\n");
                    sb.Append("   bits    : ").Append(r.Dec.Bits).Append("   valid: ").Append(r.Dec.Valid).Append("\r\n");
                    sb.Append("   raw(us) : ").Append(string.Join(" ", r.Timings)).Append("\r\n\r\n");
                }
            }
            // Encoding.UTF8 writes a byte-order mark at the start of the file. Any I/O error is
            // reported in the IR status line instead of being thrown.
            File.WriteAllText(save.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            IrStatus("Exported " + _irRecs.Count + " signals → " + Path.GetFileName(save.FileName), Theme.Success);
            LogOk("IR export saved: " + save.FileName);
        }
        catch (Exception e) { IrStatus("Export failed: " + e.Message, Theme.Error); }
    }
    /// <summary>
    /// Null becomes an empty field. A value is quoted only when it contains a comma, a double quote
    /// or a line feed, and inner quotes are doubled: a"b becomes "a""b".
    /// </summary>
    private static string Csv(string? s)
    {
        if (s == null) return "";
        if (s.IndexOfAny(new[] { ',', '"', '\n' }) < 0) return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// Shows a small modal input box and returns the entered text, or null when cancelled or
    /// closed. AcceptButton and CancelButton bind Enter and Escape to the two buttons.
    /// </summary>
    private string? Prompt(string title, string label, string initial)
    {
        using var f = new Form { Text = title, Size = new Size(380, 150), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Theme.Surface, ForeColor = Theme.Fg };
        var l = new Label { Text = label, Left = 12, Top = 12, Width = 340, ForeColor = Theme.Fg };
        var t = new TextBox { Left = 12, Top = 38, Width = 340, Text = initial ?? "", BackColor = Theme.Field, ForeColor = Theme.Fg };
        var ok = MakeButton("OK", Theme.Accent, 90); ok.Left = 172; ok.Top = 70; ok.DialogResult = DialogResult.OK;
        var cancel = MakeButton("Cancel", Theme.Border, 90); cancel.Left = 266; cancel.Top = 70; cancel.DialogResult = DialogResult.Cancel;
        f.Controls.AddRange(new Control[] { l, t, ok, cancel }); f.AcceptButton = ok; f.CancelButton = cancel;
        return f.ShowDialog(this) == DialogResult.OK ? t.Text : null;
    }

    // ---- logo tab (Amlogic boot logo) ----
    private Panel BuildLogoPanel()
    {
        // The panel starts hidden.
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Visible = false };
        var col = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Surface };

        col.Controls.Add(new Label { Text = "Change the Amlogic boot logo. 1) get the current logo  2) pick your image  3) upload.", AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Dim, Font = Theme.F("Segoe UI", 8.5f, FontStyle.Regular), Margin = new Padding(0, 0, 0, 4) });

        // transport
        var tr = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        // Transport choice. LgReadBoard compares the selected text with the literal "USB stick /
        // file", so renaming this item changes which path a read takes.
        _lgTransport = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Theme.Fg, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 4, 0, 0) };
        _lgTransport.Items.AddRange(new object[] { "UART (no USB)", "USB stick / file" });
        _lgTransport.SelectedIndex = 0;
        tr.Controls.Add(new Label { Text = "Via", AutoSize = true, ForeColor = Theme.Dim, Margin = new Padding(0, 9, 6, 0) });
        tr.Controls.Add(_lgTransport);
        col.Controls.Add(tr);

        var read = MakeButton("READ CURRENT LOGO", Theme.Info, 252); read.Height = 28;
        read.Click += (s, e) => LgReadBoard();
        col.Controls.Add(read);
        var srcFile = MakeButton("…or load a logo.bin", Theme.Border, 252); srcFile.Height = 26;
        srcFile.Click += (s, e) => LgLoadTemplate();
        col.Controls.Add(srcFile);

        // Hidden until LgSetTemplate fills it with the parsed items.
        _lgItem = new ComboBox { Width = 252, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Theme.Fg, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 6, 0, 0), Visible = false };
        col.Controls.Add(new Label { Text = "Which image to replace", AutoSize = true, ForeColor = Theme.Dim, Font = Theme.Small, Margin = new Padding(0, 6, 0, 0) });
        col.Controls.Add(_lgItem);

        _lgPreview = new PictureBox { Width = 252, Height = 160, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Field, Margin = new Padding(0, 6, 0, 2) };
        col.Controls.Add(_lgPreview);

        // Stays disabled until a template is loaded, so a backup is only offered when there is
        // data to write.
        _lgSaveCur = MakeButton("…save current logo.bin (backup)", Theme.Border, 252);
        _lgSaveCur.Height = 24;
        _lgSaveCur.Enabled = false;
        _lgSaveCur.Click += (s, e) => LgSaveCurrent();
        col.Controls.Add(_lgSaveCur);

        // background
        var bgRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        _lgBg = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Theme.Fg, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 3, 0, 0) };
        _lgBg.Items.AddRange(new object[] { "Auto (match logo)", "Black", "White" });
        _lgBg.SelectedIndex = 0;
        // Changing the background re-runs LgBuildFrom with the last picked image so the choice
        // takes effect at once. Before an image is picked it does nothing.
        _lgBg.SelectedIndexChanged += (s, e) => { if (!string.IsNullOrEmpty(_lgNewPath)) LgBuildFrom(_lgNewPath!); };
        bgRow.Controls.Add(new Label { Text = "Background", AutoSize = true, ForeColor = Theme.Dim, Margin = new Padding(0, 7, 6, 0) });
        bgRow.Controls.Add(_lgBg);
        col.Controls.Add(bgRow);

        // Enabled by LgSetTemplate; an image can only be loaded once a template exists.
        _lgLoadImg = MakeButton("LOAD NEW IMAGE…", Theme.Success, 252);
        _lgLoadImg.Enabled = false;
        _lgLoadImg.Click += (s, e) => LgLoadImage();
        col.Controls.Add(_lgLoadImg);

        _lgUpload = MakeButton("⬆ UPLOAD LOGO TO BOARD", Theme.Warning, 252);
        _lgUpload.Enabled = false;
        _lgUpload.Click += (s, e) => LgUpload();
        col.Controls.Add(_lgUpload);

        _lgSave = MakeButton("…or save logo.bin", Theme.Border, 252);
        _lgSave.Height = 26;
        _lgSave.Enabled = false;
        _lgSave.Click += (s, e) => LgSaveFile();
        col.Controls.Add(_lgSave);

        var prog = new Panel { Width = 252, Height = 18, Margin = new Padding(0, 8, 0, 0) };
        // The bar and percent label stay hidden until a transfer calls LgProgressShow.
        _lgBar = new FlatBar { Location = new Point(0, 5), Size = new Size(198, 10), Maximum = 100, Fill = Theme.Accent, Visible = false };
        _lgPct = new Label { Location = new Point(204, 1), AutoSize = true, ForeColor = Theme.Fg, Font = Theme.BtnSm, Visible = false };
        prog.Controls.Add(_lgBar); prog.Controls.Add(_lgPct);
        col.Controls.Add(prog);

        _lgInfo = new Label { AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Accent, Font = Theme.Small, Margin = new Padding(0, 6, 0, 0) };
        _lgStatus = new Label { AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Dim, Margin = new Padding(0, 4, 0, 0), Text = "Keep a backup of the current logo first." };
        col.Controls.Add(_lgInfo); col.Controls.Add(_lgStatus);

        panel.Controls.Add(col);
        return panel;
    }

    /// <summary>
    /// The null check lets status be set before the panel is built.
    /// </summary>
    private void LgStatus(string t, Color c) { if (_lgStatus != null) { _lgStatus.Text = t; _lgStatus.ForeColor = c; } }
    /// <summary>
    /// Callable from worker threads because it runs through Ui. The value is clamped to 0–100, so
    /// 130 shows as 100% and -5 as 0%.
    /// </summary>
    private void LgProgress(int pct)
    {
        Ui(() =>
        {
            if (_lgBar == null) return;
            _lgBar.Visible = _lgPct.Visible = true;
            _lgBar.Value = Math.Max(0, Math.Min(100, pct));
            _lgPct.Text = Math.Max(0, Math.Min(100, pct)) + "%";
        });
    }
    /// <summary>
    /// Resets the bar to 0% in the given colour before a new transfer.
    /// </summary>
    private void LgProgressShow(Color fill)
    {
        Ui(() => { if (_lgBar != null) { _lgBar.Fill = fill; _lgBar.Value = 0; _lgBar.Visible = _lgPct.Visible = true; _lgPct.Text = "0%"; } });
    }
    private void LgProgressHide()
    {
        Ui(() => { if (_lgBar != null) _lgBar.Visible = _lgPct.Visible = false; });
    }
    /// <summary>
    /// Parses data and, only if it holds at least one item, makes it the current template. On
    /// failure the previous template and list stay untouched.
    /// </summary>
    private void LgSetTemplate(byte[] data, string where)
    {
        var items = AmlLogo.Parse(data);
        if (items.Count == 0) { LgStatus("Not an Amlogic logo image (no AML_RES!).", Theme.Error); return; }
        _lgTemplate = data;
        _lgItems = items;
        var names = AmlLogo.Describe(data, items);
        // The change handler is detached while the list is refilled, so clearing and selecting
        // don't each trigger a preview. A single explicit preview follows at 264.
        _lgItem.SelectedIndexChanged -= LgItemChanged;
        _lgItem.Items.Clear();
        foreach (var n in names) _lgItem.Items.Add(n);
        var pick = AmlLogo.PickLogo(data, items);
        // The preferred logo item is selected. When PickLogo finds none, or IndexOf gives -1, the
        // first item is used.
        int sel = pick != null ? items.IndexOf(pick) : 0;
        _lgItem.SelectedIndex = Math.Max(0, sel);
        _lgItem.Visible = true;
        _lgItem.SelectedIndexChanged += LgItemChanged;
        LgPreviewSelected();
        _lgInfo.Text = "Loaded (" + where + ") — " + items.Count + " items: " + string.Join(", ", items.ConvertAll(x => x.Name));
        _lgLoadImg.Enabled = true;
        _lgSaveCur.Enabled = true;
        LgStatus("Check the picked image, then pick your new image.", Theme.Info);
    }
    private void LgItemChanged(object? s, EventArgs e) { LgPreviewSelected(); }
    /// <summary>
    /// Returns null when nothing is selected or the index is outside the parsed list.
    /// </summary>
    private LogoItem? LgSelectedItem()
    {
        if (_lgItems == null || _lgItem.SelectedIndex < 0 || _lgItem.SelectedIndex >= _lgItems.Count) return null;
        return _lgItems[_lgItem.SelectedIndex];
    }
    private void LgPreviewSelected()
    {
        var it = LgSelectedItem();
        if (it == null || _lgTemplate == null) return;
        // The item image is copied into a new Bitmap so the original can be disposed by using. Any
        // failure clears the preview instead.
        try { using var b = AmlLogo.GetItemImage(_lgTemplate, it); ShowPreview(new Bitmap(b)); }
        catch { ShowPreview(null); }
    }
    private void LgSaveCurrent()
    {
        if (_lgTemplate == null) return;
        using var sfd = new SaveFileDialog { Title = "Save the current logo partition (backup)", Filter = "Logo (*.bin)|*.bin", FileName = "logo.bin" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try { File.WriteAllBytes(sfd.FileName, _lgTemplate); LgStatus("Backup saved.", Theme.Success); }
        catch (Exception e) { LgStatus("Save failed: " + e.GetBaseException().Message, Theme.Error); }
    }
    /// <summary>
    /// The old image is disposed only after the PictureBox has been given the new one.
    /// </summary>
    private void ShowPreview(Image? img) { var old = _lgPreview.Image; _lgPreview.Image = img; old?.Dispose(); }

    private void LgLoadTemplate()
    {
        using var ofd = new OpenFileDialog { Title = "Current logo partition (logo.bin)", Filter = "Logo dump (*.bin)|*.bin|All files|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try { LgSetTemplate(File.ReadAllBytes(ofd.FileName), "file"); }
        catch (Exception e) { LgStatus("Couldn't read: " + e.GetBaseException().Message, Theme.Error); }
    }
    private void LgReadBoard()
    {
        // The USB transport has no board read; it opens the file dialog instead.
        if (_lgTransport.SelectedItem as string == "USB stick / file") { LgLoadTemplate(); return; }
        if (!_uartOpen) { LgStatus("Open UART first (or load a logo.bin).", Theme.Warning); return; }
        // _lgBusy rejects a second read while one is running.
        if (_lgBusy) return;
        _lgBusy = true;
        LgStatus("Reading current logo over UART… (about a minute)", Theme.Info);
        LgProgressShow(Theme.Info);
        // _uartPump is stopped and _uartXferBusy set, so the pump does not use the UART during the
        // transfer.
        _uartXferBusy = true; _uartPump.Stop();
        Task.Run(() =>
        {
            try
            {
                var xfer = new UartXfer(_prog) { Log = m => Ui(() => LgStatus(m, Theme.Info)) };
                // The first pass reads 0x1000 bytes of the partition into RAM at LgRam but keeps
                // only the first 64 bytes, which is enough for the header.
                string cmd = "store read logo 0x" + LgRam.ToString("x") + " 0 0x1000";
                var head = xfer.ReadPartition(cmd, LgRam, 64);
                // The image size is the Int32 at byte offset 16, read only when at least 20 bytes
                // came back.
                int imgSz = head.Length >= 20 ? BitConverter.ToInt32(head, 16) : 0;
                // A size of zero or less, or over 8 MiB, aborts the read through the catch below.
                if (imgSz <= 0 || imgSz > 8 * 1024 * 1024) throw new Exception("couldn't read logo size.");
                // The size is rounded up to a 4096-byte multiple for the read command: 10000
                // becomes 12288 (0x3000).
                int total = ((imgSz + 4095) & ~4095);
                Ui(() => LgStatus("Downloading logo (" + (imgSz / 1024) + " KB)…", Theme.Info));
                LgProgress(0);
                xfer.Progress = p => LgProgress(p);
                // The full read asks for the rounded length but keeps imgSz bytes. Progress
                // reports go to the bar from here on.
                var data = xfer.ReadPartition("store read logo 0x" + LgRam.ToString("x") + " 0 0x" + total.ToString("x"), LgRam, imgSz);
                Ui(() => LgSetTemplate(data, "board"));
            }
            catch (Exception e) { Ui(() => LgStatus("Read failed: " + e.GetBaseException().Message + "  (try 'load a logo.bin')", Theme.Error)); }
            finally { _uartXferBusy = false; Ui(() => { if (_uartOpen) _uartPump.Start(); _lgBusy = false; }); LgProgressHide(); }
        });
    }
}
