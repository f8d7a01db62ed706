/*
 * Builds three pieces of the main window: a centred upsell card for locked tools, the Realme
 * Project ID page, and the Smart Diagnose tool window. The Realme page keeps rows loaded from a
 * CSV or text file in _rmRows. It filters them into a ListView by the search text, checks the
 * typed or picked ID against RmIdRe, and writes project_id.ini under CH_SYSTEM_KEYS\PROJECT in a
 * chosen folder. Smart Diagnose refuses to start while other work is busy, then reads on a
 * background thread: it opens the UART bridge if needed, feeds each boot-log line into a
 * BootLogAnalyzer, releases the bridge, closes its modal window and shows the report. Label and
 * log updates from worker threads go through Ui(...).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SmartClone.Protocol;

namespace SmartClone.App;

/// <summary>Premium lock card, Realme Project-ID writer and the Smart Diagnose tool window.</summary>
public partial class MainForm
{
    // ============================================================
    // PREMIUM LOCK CARD
    // ============================================================

    private Control BuildLockCard(string tool)
    {
        // The cover fills its host, while the inner box is positioned by hand in Place rather than
        // docked, so it can stay centred as the cover changes size.
        var cover = new Panel { BackColor = Theme.Bg };
        var box = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Theme.Bg, Padding = new Padding(0) };
        box.Controls.Add(new Label { Text = "PREMIUM", AutoSize = true, Font = Theme.BtnSm, ForeColor = Theme.Brand,
            BackColor = Theme.Bg, Margin = new Padding(2, 0, 0, 6) });
        box.Controls.Add(new Label { Text = tool + " is a SmartClone Premium tool", AutoSize = true,
            Font = Theme.F("Segoe UI Semibold", 17f, FontStyle.Regular), ForeColor = Theme.Fg, BackColor = Theme.Bg,
            Margin = new Padding(0, 0, 0, 8), UseMnemonic = false });
        box.Controls.Add(new Label
        {
            Text = "IC Programmer, UART, IR Receiver and Firmware Update work with the Smart Clone tool and need SmartClone Premium. Upgrade in the BRASALIA mobile app, then log out and sign in again on this PC to unlock them.\n\nEverything else - Home, Chat, Videos, Bin Lab, ADB Lab, webOS Studio, Hex Editor and the Simulator - is free.",
            AutoSize = true, MaximumSize = new Size(560, 0), Font = Theme.UI, ForeColor = Theme.Muted, BackColor = Theme.Bg,
            Margin = new Padding(2, 0, 0, 18), UseMnemonic = false
        });
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Bg, Margin = new Padding(0) };
        var sim = MakeButton("Try it in the Simulator", "primary", 0);
        sim.FitWidth(40);
        sim.Click += (_, _) => ShowPage("SIMULATOR");
        var home = MakeButton("Go to Home", "ghost", 0);
        home.FitWidth(40);
        home.Click += (_, _) => ShowPage(SecHome);
        buttons.Controls.AddRange(new Control[] { sim, home });
        box.Controls.Add(buttons);
        cover.Controls.Add(box);
        // Centres the box horizontally and puts its top at 2/5 of the spare height, never closer
        // than 16 px to the edge. Example: a 1000x600 cover and a 560x300 box give x =
        // (1000-560)/2 = 220 and y = (600-300)*2/5 = 120. A cover smaller than the box clamps both
        // to 16.
        void Place()
        {
            var sz = box.PreferredSize;
            box.Location = new Point(Math.Max(16, (cover.ClientSize.Width - sz.Width) / 2),
                Math.Max(16, (cover.ClientSize.Height - sz.Height) * 2 / 5));
        }
        cover.Resize += (_, _) => Place();
        // The box is re-placed when the card is shown as well as on resize, so its position
        // matches the cover's size at that moment.
        cover.VisibleChanged += (_, _) => { if (cover.Visible) Place(); };
        return cover;
    }

    // ============================================================
    // REALME TOOLS
    // ============================================================

    private Panel BuildRealmeContent()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(12, 4, 12, 12) };
        // hint at the bottom — docked first so the fill column gets the room above it
        var hint = new Label { Dock = DockStyle.Bottom, Height = 24, MaximumSize = new Size(960, 0), ForeColor = Theme.Muted,
            Text = "Realme 32\" / 43\" — picture upside-down / mirrored after a panel or board change? Write the Realme Project ID to a USB." };
        var scroll = new ScrollPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
        var col = AdbColumn(RmIdCard(), RmListCard(), RmWriteCard());
        col.Dock = DockStyle.Top;
        scroll.Controls.Add(col);
        // The scroll minimum is taken from the column height once, at build time, and that height
        // comes from the cards' fixed heights.
        scroll.AutoScrollMinSize = new Size(560, col.Height + 12);
        p.Controls.Add(scroll);
        // Added after the fill panel, so in WinForms dock order it is laid out first and takes its
        // bottom strip before the scroll panel fills the rest.
        p.Controls.Add(hint);
        // Runs once with the entry still empty, which leaves the validity badge blank.
        RmValidate();
        return p;
    }

    private Card RmIdCard()
    {
        var c = new Card("PROJECT ID", "usb", Theme.AccentHov) { Height = 134 };
        _rmId = Themed.Entry(360, "");
        _rmId.Margin = new Padding(0, 4, 8, 0);
        // Re-checks the ID on every keystroke, so the badge always reflects the current text.
        _rmId.TextChanged += (_, _) => RmValidate();
        _rmValid = new Label { AutoSize = true, Font = Theme.UIBold, ForeColor = Theme.Muted, Margin = new Padding(0, 8, 0, 0) };
        var row = AdbRow(42, RmLbl("Project ID"), _rmId, _rmValid);
        var hint = AdbHint("Type the Project ID, or pick one from your list below. A typed ID wins. Format like  96_RM_MODEL-PANELCODE.");
        AdbStack(c.Body, row, hint);
        return c;
    }

    private Card RmListCard()
    {
        var c = new Card("MY PROJECT ID LIST", "flask", Theme.AccentHov) { Height = 274 };
        _rmSearch = Themed.Entry(300, "");
        _rmSearch.Margin = new Padding(0, 4, 8, 0);
        // Re-filters the list on every keystroke. Clear empties the stored rows and refills, which
        // leaves the list showing its empty-state text.
        _rmSearch.TextChanged += (_, _) => RmFill();
        var row = AdbRow(42, RmLbl("Search"), _rmSearch,
            AdbBtn("Load list…", "ghost", RmLoadList), AdbBtn("Clear", "ghost", () => { _rmRows.Clear(); RmFill(); }));
        _rmList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, BackColor = Theme.Surface, ForeColor = Theme.Fg, BorderStyle = BorderStyle.None, Font = Theme.UI };
        _rmList.Columns.Add("Brand / model / note", 360);
        _rmList.Columns.Add("Project ID", 220);
        ListStyle.Apply(_rmList, "No Project IDs loaded.\nLoad a CSV list to begin.");
        BsHeaderFill.Attach(_rmList, Theme.WellHead);
        // Double-click and Enter both go through RmPick, which refuses rows whose ID fails the
        // pattern.
        _rmList.DoubleClick += (_, _) => RmPick();
        _rmList.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) RmPick(); };
        var listHost = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Theme.Surface, Padding = new Padding(0, 4, 0, 0) };
        listHost.Controls.Add(_rmList);
        var hint = AdbHint("Load your own Project ID list (CSV). Rows whose ID is not a valid format are greyed out. Double-click a row to use it.");
        AdbStack(c.Body, row, listHost, hint);
        return c;
    }

    private Card RmWriteCard()
    {
        var c = new Card("WRITE TO USB", "terminal", Theme.AccentHov) { Height = 188 };
        // The button stays enabled even with no valid ID, because RmWrite does its own validation
        // and reports on the status line.
        _rmWriteBtn = AdbBtn("WRITE PROJECT ID…", "primary", RmWrite);
        _rmWriteBtn.Height = 36;
        _rmStatus = new Label { Dock = DockStyle.Top, Height = 24, Text = "Pick / type a Project ID, then write it to the USB root.",
            ForeColor = Theme.Muted, Font = Theme.UIBold, AutoEllipsis = true };
        _rmLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Theme.LogBg, ForeColor = Theme.Muted,
            Font = Theme.Mono, BorderStyle = BorderStyle.None, WordWrap = false };
        var hint = AdbHint("Keep a copy of the board's original first. Writes  CH_SYSTEM_KEYS\\PROJECT\\project_id.ini  at the drive top level.");
        AdbStack(c.Body, AdbRow(46, _rmWriteBtn), hint, _rmStatus, _rmLog);
        return c;
    }

    private static Label RmLbl(string t) => new()
    {
        Text = t, AutoSize = false, Width = 78, Height = 28, TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Theme.Muted, Font = Theme.UIBold, Margin = new Padding(0, 4, 6, 0)
    };

    /// <summary>
    /// Trims the text first, so surrounding spaces never make an ID invalid. Empty text blanks the
    /// badge and leaves its colour as it was; otherwise the verdict depends only on RmIdRe.
    /// </summary>
    private void RmValidate()
    {
        var v = (_rmId.Text ?? "").Trim();
        if (v.Length == 0) { _rmValid.Text = ""; return; }
        var ok = RmIdRe.IsMatch(v);
        _rmValid.Text = ok ? "✓ valid" : "✗ not a valid Project ID format";
        _rmValid.ForeColor = ok ? Theme.Success : Theme.Error;
    }

    /// <summary>
    /// Cancelling the dialog keeps the existing rows. After OK the rows are cleared before reading,
    /// so a read that throws partway leaves only the rows parsed so far.
    /// </summary>
    private void RmLoadList()
    {
        using var dlg = new OpenFileDialog { Title = "Project ID list", Filter = "Lists|*.csv;*.txt|All files|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _rmRows.Clear();
        try
        {
            foreach (var raw0 in File.ReadAllLines(dlg.FileName))
            {
                var raw = raw0.Trim();
                // Blank lines and lines beginning with # are skipped as comments.
                if (raw.Length == 0 || raw.StartsWith("#")) continue;
                // split on , ; tab
                var cells = raw.Split(new[] { ',', ';', '\t' });
                string? id = null; var rest = new List<string>();
                foreach (var cRaw in cells)
                {
                    // Each cell is trimmed and then stripped of surrounding double quotes, so "ID"
                    // and  ID  compare the same.
                    var cell = cRaw.Trim().Trim('"');
                    // Only the first cell that matches the pattern becomes the ID; any later
                    // matching cells go into the note text. Example: a,b,ID1,ID2 gives id = ID1
                    // and the note "a  ·  b  ·  ID2".
                    if (id == null && RmIdRe.IsMatch(cell)) id = cell;
                    else if (cell.Length > 0) rest.Add(cell);
                }
                // When no cell matches, the longest cell is kept as the ID anyway, so the row
                // still lists but shows greyed. Every non-empty cell is already in the note in
                // that case, the chosen one included. A line whose cells are all empty is dropped.
                if (id == null)
                {
                    var cand = ""; foreach (var cRaw in cells) { var cell = cRaw.Trim().Trim('"'); if (cell.Length > cand.Length) cand = cell; }
                    if (cand.Length == 0) continue;
                    id = cand;
                }
                // Each row is stored as [note, id]; RmFill reads both positions in this order.
                _rmRows.Add(new[] { string.Join("  ·  ", rest), id });
            }
            // A file with zero usable rows reports the count in the warning colour rather than as
            // success.
            RmStatus($"{_rmRows.Count} row(s) loaded.", _rmRows.Count > 0 ? Theme.Success : Theme.Warning);
        }
        catch (Exception ex) { RmStatus("Couldn't read the list: " + ex.GetBaseException().Message, Theme.Error); }
        RmFill();
    }

    private void RmFill()
    {
        // Does nothing until the list control exists.
        if (_rmList == null) return;
        var q = (_rmSearch.Text ?? "").Trim().ToLowerInvariant();
        _rmList.BeginUpdate();
        _rmList.Items.Clear();
        foreach (var r in _rmRows)
        {
            // Case-insensitive substring search over the note and ID joined by a space; an empty
            // query shows every row. Example: the query 43 keeps any row with 43 in either column.
            if (q.Length > 0 && !((r[0] + " " + r[1]).ToLowerInvariant().Contains(q))) continue;
            bool valid = RmIdRe.IsMatch(r[1]);
            // The Tag carries the ID itself, and RmPick reads it from there.
            var it = new ListViewItem(r[0]) { Tag = r[1] };
            it.SubItems.Add(r[1]);
            it.UseItemStyleForSubItems = true;
            // Because UseItemStyleForSubItems is set, the dim colour covers the whole row, ID
            // column included.
            if (!valid) it.ForeColor = Theme.FgDim;
            _rmList.Items.Add(it);
        }
        _rmList.EndUpdate();
    }

    private void RmPick()
    {
        if (_rmList.SelectedItems.Count == 0) return;
        var id = _rmList.SelectedItems[0].Tag as string ?? "";
        // Greyed rows can be selected, but they are rejected here and the entry is left unchanged.
        if (!RmIdRe.IsMatch(id)) { RmStatus("That row's ID is not a valid format — can't use it.", Theme.Warning); return; }
        _rmId.Text = id;
        RmValidate();
    }

    private void RmWrite()
    {
        var id = (_rmId.Text ?? "").Trim();
        // The same pattern check as the badge gates the write, so nothing is written for an
        // invalid or empty ID.
        if (!RmIdRe.IsMatch(id)) { RmStatus("Type or pick a valid Project ID first.", Theme.Warning); return; }
        using var dlg = new FolderBrowserDialog { Description = "Choose the USB drive (or any folder). CH_SYSTEM_KEYS\\PROJECT\\project_id.ini will be written at its top level." };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The folders are created under whatever folder is chosen; CreateDirectory does
            // nothing if they already exist.
            var dir = Path.Combine(dlg.SelectedPath, "CH_SYSTEM_KEYS", "PROJECT");
            Directory.CreateDirectory(dir);
            var fp = Path.Combine(dir, "project_id.ini");
            // For ID X the file is the two CRLF-ended lines [product] and project_id="X"; with the
            // value quoted and followed by a semicolon.
            var content = "[product]\r\nproject_id=\"" + id + "\";\r\n";
            // UTF8Encoding(false) writes without a byte-order mark, and an existing project_id.ini
            // is overwritten.
            File.WriteAllText(fp, content, new UTF8Encoding(false));
            // The log is cleared on each successful write, so it only shows the latest result.
            _rmLog.Clear();
            RmL("Project ID : " + id);
            RmL("Written     : " + fp);
            RmStatus("Done — Project ID written to:  " + fp, Theme.Success);
            LogOk("Realme: wrote project_id.ini (" + id + ") to " + dir);
            if (MessageBox.Show(this, "Project ID written.\n\nOpen the folder?", "Realme", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                ShellOpen(dir);
        }
        catch (Exception ex) { RmStatus("Write failed: " + ex.GetBaseException().Message, Theme.Error); }
    }

    private void RmStatus(string t, Color c)
    {
        // Marshals to the UI thread, so callers on any thread may set the status.
        Ui(() => { _rmStatus.Text = t; _rmStatus.ForeColor = c; });
    }

    private void RmL(string line)
    {
        // Skips the append once the log is disposed, and moves the caret to the end so the newest
        // line stays in view.
        Ui(() => { if (!_rmLog.IsDisposed) { _rmLog.AppendText(line + "\n"); _rmLog.SelectionStart = _rmLog.TextLength; _rmLog.ScrollToCaret(); } });
    }

    // ============================================================
    // SMART DIAGNOSE
    // Reads the board's boot log over the UART bridge the programmer exposes,
    // starting that bridge as needed and closing it again if it was opened for the run.
    // ============================================================

    /// <summary>Make sure there is an open UART bridge for a boot-log read. Returns an error or null; sets startedByUs.</summary>
    private string? RecovEnsureUart(int baud, out bool startedByUs)
    {
        // The checks run in order: no programmer gives an error, and an already-open bridge
        // returns success with startedByUs false, so RecovRelease leaves it open. Otherwise the
        // device is asked to start UART. Invoke runs UartBeginSession on the UI thread and waits
        // for it before startedByUs is set.
        startedByUs = false;
        if (!_prog.Connected) return "Programmer not connected.\nPlug in the Smart Clone tool first.";
        if (_uartOpen) return null;
        if (!_prog.UartStart(baud)) return "Device did not accept UART START.\nFlash UART pass-through firmware (v1.6.0+).";
        Invoke(new Action(() => UartBeginSession(baud)));
        startedByUs = true;
        return null;
    }

    /// <summary>Put the UART bridge back the way it was: close it if we opened it for the run.</summary>
    private void RecovRelease(bool startedByUs)
    {
        // Only close something we opened for this run. A bridge the user already had open stays open.
        if (startedByUs) Ui(UartClose);
    }

    /// <summary>Send one key to the board TTY (CR / arrow), not a command line.</summary>
    private void RecovSendKey(string key)
    {
        byte[] b;
        // A key name not found in Diag.KeyBytes falls back to a single carriage return (byte 13).
        if (!Diag.KeyBytes.TryGetValue(key, out b!)) b = new byte[] { 13 };
        _prog.UartTx(b);
    }

    /// <summary>Send a command line to the board TTY.</summary>
    private void RecovSendCmd(string cmd) => _prog.UartTx(Encoding.UTF8.GetBytes(cmd + "\r\n"));

    private bool RecovCanStart()
    {
        // A run already in progress returns quietly. IR capture is stopped rather than blocking
        // the start, and that happens before the connection check, so a capture can be stopped
        // even when the run is then refused.
        if (_recovRunning) return false;
        if (_opRunning || _emBusy) { MessageBox.Show(this, "Wait for the running chip / eMMC operation to finish.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        if (_irRunning) IrStopCapture();
        if (!_prog.Connected) { MessageBox.Show(this, "Programmer not connected.\nPlug in the Smart Clone tool first.", "Not connected", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        return true;
    }

    /// <summary>The current UART baud from the toolbar control (115200 if blank/invalid).</summary>
    private int UartBaudValue()
    {
        // Example: blank, "abc", "0" or "-9600" all give 115200; "9600" gives 9600.
        return int.TryParse(_uartBaud.Text.Trim(), out var b) && b > 0 ? b : 115200;
    }

    /// <summary>
    /// Crit uses a fixed deep red outside the theme; any other value maps to Info.
    /// </summary>
    private static System.Drawing.Color SevColor(Sev s) => s switch
    {
        Sev.Crit => System.Drawing.Color.FromArgb(0xC8, 0x28, 0x32),
        Sev.Fail => Theme.Error,
        Sev.Warn => Theme.Warning,
        Sev.Ok => Theme.Success,
        _ => Theme.Info
    };

    /// <summary>
    /// A fixed-size, DPI-scaled dialog centred on its parent, with no minimise or maximise box,
    /// themed and branded.
    /// </summary>
    private static Form ToolWindow(string title, int w, int h)
    {
        var win = new Form
        {
            Text = title, Size = new Size(w, h), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, BackColor = Theme.Surface, ForeColor = Theme.Fg, Font = Theme.UI,
            AutoScaleDimensions = Theme.AutoScaleDims, AutoScaleMode = AutoScaleMode.Dpi
        };
        Brand.Apply(win);
        return win;
    }

    /// <summary>Smart Diagnose: streams the boot log into a BootLogAnalyzer with a stop button, then shows the report.</summary>
    private void ShowSmartDiagnose()
    {
        // _recovRunning and _recovCancel are set on the UI thread before the worker exists, so the
        // FormClosing guard is active from the first moment the window shows.
        if (!RecovCanStart()) return;
        var baud = UartBaudValue();
        var analyzer = new BootLogAnalyzer();
        _recovRunning = true;
        _recovCancel = false;
        var win = ToolWindow("Smart Diagnose", 480, 300);
        win.Controls.Add(new Label { Text = "🔍  SMART DIAGNOSE", Font = Theme.Title, ForeColor = Theme.Accent,
            AutoSize = false, Width = 460, Height = 32, Top = 62, TextAlign = ContentAlignment.MiddleCenter });
        win.Controls.Add(new Label { Text = "Power ON or RESET the TV now.\nReading boot log…", ForeColor = Theme.Dim,
            Width = 460, Height = 40, Top = 96, TextAlign = ContentAlignment.MiddleCenter });
        var status = new Label { Text = "Waiting for data…", ForeColor = Theme.Info, Font = Theme.Mono,
            Width = 460, Height = 22, Top = 140, TextAlign = ContentAlignment.MiddleCenter };
        var live = new Label { Text = "", ForeColor = Theme.Dim, Font = Theme.Mono, Width = 440, Height = 22, Top = 164, Left = 10, AutoEllipsis = true };
        var bar = new FlatBar { Left = 24, Top = 194, Width = 416, Height = 10, Maximum = 1000 };
        var stop = MakeButton("STOP & SHOW REPORT", Theme.Warning, 220);
        stop.Left = 122;
        stop.Top = 218;
        // Only raises the cancel flag and disables the button, so a second press does nothing.
        stop.Click += (_, _) => { _recovCancel = true; stop.Enabled = false; };
        win.Controls.AddRange(new Control[] { status, live, bar, stop });
        win.Controls.Add(Brand.Band("Smart Diagnose", "boot-log analysis", 50));
        // Closing the window while the run is active is refused and turned into a cancel request.
        // The worker clears _recovRunning before it calls Close, so its own close goes through.
        win.FormClosing += (_, e) => { if (_recovRunning) { _recovCancel = true; e.Cancel = true; } };
        var sw = Stopwatch.StartNew();
        var tick = new System.Windows.Forms.Timer { Interval = 120 };
        // The bar maps 40 s to 1000 and caps there. Example: 10 s gives 10/40*1000 = 250.
        tick.Tick += (_, _) => { bar.Value = Math.Min(1000, (int)(sw.Elapsed.TotalSeconds / 40.0 * 1000)); };
        tick.Start();
        // Captured by the read callback and incremented only on the worker thread.
        int lines = 0;
        var worker = new Thread(() =>
        {
            bool started = false;
            string? err = null;
            try
            {
                using var tap = new UartTap(this);          // tapped before the bridge opens: the first boot lines count
                err = RecovEnsureUart(baud, out started);
                if (err == null)
                {
                    // Read for up to 40 s; ReadLines also returns after ~6 s with no bytes.
                    tap.ReadLines(40, line =>
                    {
                        analyzer.AnalyzeLine(line);
                        int n = ++lines;
                        var shortLine = line.Trim();
                        // The live line is cut to 56 characters to fit the label.
                        if (shortLine.Length > 56) shortLine = shortLine.Substring(0, 56);
                        // The count and text are copied into locals first, so the queued UI update
                        // shows this line's values even if more lines arrive before it runs.
                        Ui(() => { status.Text = "Reading… " + n + " lines"; live.Text = shortLine; });
                    }, silenceSec: 6);
                }
                // Finalizes the log even when the bridge could not be opened, so the analyzer is
                // always closed off before the report or error.
                analyzer.FinalizeLog();
            }
            catch (Exception ex) { err = ex.Message; }
            finally { RecovRelease(started); }
            // Runs after the bridge is released. It clears the running flag first so the Close
            // below is not cancelled. An error shows a warning instead of the report.
            Ui(() =>
            {
                _recovRunning = false;
                tick.Stop();
                win.Close();
                if (err != null) { MessageBox.Show(this, err, "Smart Diagnose", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                ShowDiagReport(analyzer);
            });
        }) { IsBackground = true, Name = "diagnose" };
        // The worker starts only once the window is visible; ShowDialog blocks here until the
        // worker's final UI step closes it.
        win.Shown += (_, _) => worker.Start();
        win.ShowDialog(this);
    }

}
