/*
 * Compares two byte sources, A and B, by running HexCompare.Scan on a background task once the
 * window is shown. While the scan runs it reports progress into a thin bar and a summary label;
 * when it ends it fills a region list and highlights differing offsets in both HexViews. The two
 * views stay aligned through TopChanged and CursorMoved handlers that share one _syncing guard, so
 * an update copied into one view does not echo back. Navigation always ends in Jump, which is
 * reached from the list, the PREV/NEXT buttons, F6 and scan completion. Export writes the finished
 * result as text or CSV, and closing the form sets the cancel flag and disposes the objects handed
 * in as owned.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using SmartClone.App;

namespace SmartClone.Hex
{
    /// <summary>Two HexViews side by side with synchronized scrolling,
    /// highlight of differing regions, and prev/next-difference navigation.</summary>
    public class CompareWindow : Form
    {
        readonly IByteSource _a, _b;
        readonly string _nameA, _nameB;
        readonly HexView _va = new HexView(), _vb = new HexView();
        readonly ListBox _list = new ListBox();
        readonly Label _summary = new Label();
        readonly ProgressBar _bar = new ProgressBar();
        /// <summary>
        /// Disposables supplied by the caller; this form takes ownership and disposes them in
        /// FormClosed.
        /// </summary>
        readonly List<IDisposable> _owned = new List<IDisposable>();
        /// <summary>
        /// Null until the scan succeeds; Step, Jump, Export and the IsDiff predicate all check for
        /// null first.
        /// </summary>
        CompareResult _res;
        /// <summary>
        /// Volatile because the UI thread sets it and the scan task reads it through the cancel
        /// callback.
        /// </summary>
        volatile bool _cancel;
        /// <summary>
        /// Re-entrancy guard shared by Sync and Mirror, so a scroll or caret change copied into the
        /// other view does not bounce back.
        /// </summary>
        bool _syncing;
        /// <summary>
        /// Index of the current region, or -1 before any jump; Step treats -1 as "start from the
        /// caret".
        /// </summary>
        int _idx = -1;

        public CompareWindow(IByteSource a, string nameA, IByteSource b, string nameB, params IDisposable[] owned)
        {
            _a = a; _b = b; _nameA = nameA; _nameB = nameB;
            _owned.AddRange(owned);
            Text = "Compare — " + nameA + "  ↔  " + nameB;
            Size = new Size(1400, 820); MinimumSize = new Size(1000, 500);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg; ForeColor = Theme.Fg; Font = Theme.UI;
            AutoScaleDimensions = Theme.AutoScaleDims; AutoScaleMode = AutoScaleMode.Dpi;
            KeyPreview = true;
            Brand.Apply(this);

            var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, WrapContents = false, Padding = new Padding(6, 4, 0, 0) };
            var btnP = MainForm.MakeButton("◀ PREV (Shift+F6)", Theme.Border, 150);
            var btnN = MainForm.MakeButton("NEXT (F6) ▶", Theme.Accent, 130);
            var btnEx = MainForm.MakeButton("EXPORT REPORT…", Theme.Border, 150);
            var btnClose = MainForm.MakeButton("CLOSE", Theme.Error, 90);
            btnP.Click += (s, e) => Step(-1);
            btnN.Click += (s, e) => Step(1);
            btnEx.Click += (s, e) => Export();
            btnClose.Click += (s, e) => Close();
            _summary.AutoSize = true; _summary.Margin = new Padding(12, 12, 0, 0);
            _summary.Font = Theme.UIBold; _summary.Text = "Comparing…";
            tools.Controls.AddRange(new Control[] { btnP, btnN, btnEx, btnClose, _summary });

            // The scale of 0..1000 gives tenths of a percent; the summary divides by 10 to show
            // whole percent.
            _bar.Dock = DockStyle.Top; _bar.Height = 6; _bar.Maximum = 1000;

            _list.Dock = DockStyle.Left; _list.Width = 260; _list.BackColor = Theme.Field;
            _list.ForeColor = Theme.Fg; _list.Font = Theme.Mono; _list.BorderStyle = BorderStyle.None;
            // The != _idx test stops the selection that Jump sets from calling Jump again.
            _list.SelectedIndexChanged += (s, e) => { if (_list.SelectedIndex >= 0 && _list.SelectedIndex != _idx) Jump(_list.SelectedIndex); };

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Controls.Add(new Label { Text = "A:  " + nameA + "   (" + HexAnalysis.FmtSize(a.Length) + ")", Dock = DockStyle.Fill, ForeColor = Theme.Info, Font = Theme.UIBold }, 0, 0);
            grid.Controls.Add(new Label { Text = "B:  " + nameB + "   (" + HexAnalysis.FmtSize(b.Length) + ")", Dock = DockStyle.Fill, ForeColor = Theme.Warning, Font = Theme.UIBold }, 1, 0);
            _va.Dock = DockStyle.Fill; _vb.Dock = DockStyle.Fill;
            _va.Source = a; _vb.Source = b;
            // One predicate serves both views, tested at the same offset, and answers false until
            // a result exists, so nothing is highlighted mid-scan.
            _va.IsDiff = _vb.IsDiff = off => _res != null && HexCompare.IsDiff(_res.Regions, off);
            _va.TopChanged += (s, e) => Sync(_va, _vb);
            _vb.TopChanged += (s, e) => Sync(_vb, _va);
            _va.CursorMoved += (s, e) => Mirror(_va, _vb);
            _vb.CursorMoved += (s, e) => Mirror(_vb, _va);
            grid.Controls.Add(_va, 0, 1);
            grid.Controls.Add(_vb, 1, 1);

            Controls.Add(grid);
            Controls.Add(_list);
            Controls.Add(_bar);
            Controls.Add(tools);
            Controls.Add(Brand.Band("Hex Compare", nameA + "  ↔  " + nameB, 50));

            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F6) { Step(e.Shift ? -1 : 1); e.Handled = true; return; }
                if (e.KeyCode == Keys.Escape) Close();
            };
            // Starting on Shown lets the window paint before the worker begins.
            Shown += (s, e) => StartScan();
            // Setting _cancel stops a running scan at its next check; each Dispose is wrapped so
            // one failure does not skip the rest.
            FormClosed += (s, e) => { _cancel = true; foreach (var d in _owned) { try { d.Dispose(); } catch { } } };
        }

        void Sync(HexView from, HexView to)
        {
            if (_syncing) return;
            _syncing = true;
            // Copies the top row of the view that scrolled; without the guard, SetTop on the
            // target would raise its TopChanged and call Sync in reverse.
            to.SetTop(from.TopRow, true);
            _syncing = false;
        }
        void Mirror(HexView from, HexView to)
        {
            if (_syncing) return;
            _syncing = true;
            // Copies the caret only; Invalidate repaints the target so its caret shows at once.
            to.Caret = from.Caret; to.Invalidate();
            _syncing = false;
        }

        void StartScan()
        {
            System.Threading.Tasks.Task.Run(() =>
                HexCompare.Scan(_a, _b, (done, total, n) =>
                {
                    // Progress in thousandths: done=512, total=2048 gives 250, shown as 25%. A
                    // zero total counts as finished, and Math.Min below clamps any overshoot.
                    int pct = total > 0 ? (int)(done * 1000 / total) : 1000;
                    // The callback runs on the worker thread, so control updates are marshalled
                    // through HexUi.Invoke.
                    HexUi.Invoke(this, () => { _bar.Value = Math.Min(1000, pct);
                        _summary.Text = "Comparing… " + (pct / 10) + "%   " + n + " regions"; });
                }, () => _cancel))
            .ContinueWith(t =>
            {
                HexUi.Invoke(this, () =>
                {
                    // On failure _res stays null, so navigation and export remain inert.
                    if (t.IsFaulted) { _summary.Text = "Compare failed: " + t.Exception.GetBaseException().Message; _summary.ForeColor = Theme.Error; return; }
                    _res = t.Result; _bar.Value = 1000;
                    if (_res.Regions.Count == 0)
                    {
                        _summary.Text = "✓ IDENTICAL  (" + _res.LenA.ToString("N0") + " bytes)"; _summary.ForeColor = Theme.Success;
                    }
                    else
                    {
                        _summary.Text = _res.Regions.Count.ToString("N0") + " difference region(s)"
                            + (_res.Truncated ? " (list truncated)" : "")
                            + "   ·   " + _res.DiffBytes.ToString("N0") + " bytes differ"
                            + (_res.ExtraBytes > 0 ? "   ·   size differs by " + _res.ExtraBytes.ToString("N0") : "")
                            + "   ·   " + _res.IdenticalPct.ToString("0.00") + "% identical";
                        _summary.ForeColor = Theme.Warning;
                    }
                    _list.BeginUpdate();
                    // The list is capped at 50,000 rows; Step works on the full Regions list, so
                    // F6 still reaches the rest.
                    int n = Math.Min(_res.Regions.Count, 50000);
                    for (int i = 0; i < n; i++)
                    {
                        var r = _res.Regions[i];
                        // Example: the first region at 0x1A0 of 32 bytes with kind "diff" becomes
                        // "    1  0x000001A0  32". A kind that is neither "diff" nor "extra_a" is
                        // labelled B-only.
                        _list.Items.Add((i + 1).ToString().PadLeft(5) + "  0x" + r.A.ToString("X8") + "  " + r.Length.ToString("N0")
                            + (r.Kind == "diff" ? "" : r.Kind == "extra_a" ? " A-only" : " B-only"));
                    }
                    if (_res.Regions.Count > n) _list.Items.Add("… " + (_res.Regions.Count - n).ToString("N0") + " more (use F6)");
                    _list.EndUpdate();
                    _va.Invalidate(); _vb.Invalidate();
                    // Selects the first region automatically so both views open on a difference.
                    if (_res.Regions.Count > 0) Jump(0);
                });
            });
        }

        void Step(int dir)
        {
            if (_res == null || _res.Regions.Count == 0) return;
            if (_idx < 0)
            {
                // With no current region, stepping starts from the caret. Forward with cur=3 sets
                // _idx=2, so Jump lands on 3; backward with cur=3 sets _idx=3 and lands on 2. A
                // negative cur sets _idx=0.
                int cur = HexCompare.RegionAt(_res.Regions, _va.Caret + (dir > 0 ? 1 : 0));
                _idx = cur < 0 ? 0 : cur - (dir > 0 ? 1 : 0);
            }
            int n = _res.Regions.Count;
            // Wraps at both ends: with n=5, index 4 plus 1 gives 0, and index 0 minus 1 gives
            // ((-1)%5+5)%5 = 4.
            Jump(((_idx + dir) % n + n) % n);
        }

        void Jump(int i)
        {
            if (_res == null || i < 0 || i >= _res.Regions.Count) return;
            _idx = i;
            var r = _res.Regions[i];
            // Both views go to the region start r.A, clamped to each source's last byte so a tail
            // region past a shorter source leaves that view on its final byte; Max(0, …) keeps an
            // empty source at offset 0.
            _va.GotoOffset(Math.Min(r.A, Math.Max(0, _a.Length - 1)), true);
            _vb.GotoOffset(Math.Min(r.A, Math.Max(0, _b.Length - 1)), true);
            // Rows beyond the capped list are not selected; when a row is selected, its handler
            // sees _idx == i and does nothing.
            if (i < _list.Items.Count && _list.SelectedIndex != i) _list.SelectedIndex = i;
            Text = "Compare — region " + (i + 1) + "/" + _res.Regions.Count + " @ 0x" + r.A.ToString("X");
        }

        void Export()
        {
            if (_res == null) return;
            using (var sfd = new SaveFileDialog { Title = "Save compare report", Filter = "Text (*.txt)|*.txt|CSV (*.csv)|*.csv", FileName = "compare_report.txt" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The format follows the chosen file extension, not the selected filter.
                    bool csv = sfd.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
                    using (var sw = new StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8))
                    {
                        if (csv) sw.WriteLine("#,start,end,length,kind,A_bytes,B_bytes");
                        else
                        {
                            sw.WriteLine("BRASALIA Smart Clone — hex compare report  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                            sw.WriteLine("A: " + _nameA + "  (" + _res.LenA.ToString("N0") + " bytes)");
                            sw.WriteLine("B: " + _nameB + "  (" + _res.LenB.ToString("N0") + " bytes)");
                            sw.WriteLine("Regions: " + _res.Regions.Count + "   differing bytes: " + _res.DiffBytes.ToString("N0")
                                + "   size difference: " + _res.ExtraBytes.ToString("N0") + "   identical: " + _res.IdenticalPct.ToString("0.00") + "%");
                            sw.WriteLine(new string('=', 78));
                        }
                        int idx = 1;
                        foreach (var r in _res.Regions)
                        {
                            // Samples up to 16 bytes per region from both sources at the same
                            // start offset r.A.
                            int take = (int)Math.Min(16, r.Length);
                            string ha = BitConverter.ToString(Src.Read(_a, r.A, take)).Replace("-", " ");
                            string hb = BitConverter.ToString(Src.Read(_b, r.A, take)).Replace("-", " ");
                            // r.B is written minus one, so the printed range is inclusive.
                            if (csv) sw.WriteLine(idx + ",0x" + r.A.ToString("X") + ",0x" + (r.B - 1).ToString("X") + "," + r.Length + "," + r.Kind + "," + ha + "," + hb);
                            else
                            {
                                sw.WriteLine("#" + idx + "  0x" + r.A.ToString("X8") + " – 0x" + (r.B - 1).ToString("X8") + "  (" + r.Length.ToString("N0") + " bytes, " + r.Kind + ")");
                                // The trailing ellipsis marks a region longer than the 16-byte
                                // sample.
                                sw.WriteLine("   A: " + ha + (r.Length > 16 ? " …" : ""));
                                sw.WriteLine("   B: " + hb + (r.Length > 16 ? " …" : ""));
                            }
                            idx++;
                        }
                    }
                    // Shown only after the writer's using block has closed the file; any exception
                    // from dialog-free writing is reported by the catch below.
                    MessageBox.Show(this, "Report saved:\n" + sfd.FileName, "Compare", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show(this, "Export failed: " + ex.Message, "Compare", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
