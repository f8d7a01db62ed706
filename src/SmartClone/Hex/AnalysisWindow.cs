/*
 * Reads up to the first 256 MB of a byte source and shows a summary, fill regions, an entropy
 * chart and table, and extracted strings in tabs. The analysis runs on a background task once the
 * form is first shown and packs its results into an object array. The continuation goes back
 * through HexUi.Invoke, unpacks the array by position and builds the tabs. Each list is a virtual
 * ListView whose rows are produced on demand, and double-clicking a row raises JumpTo with that
 * row's offset.
 */
using SmartClone.App;
using System.Text;
namespace SmartClone.Hex;
/// <summary>Chip/file analysis: fills, entropy, strings, signatures, checksums.</summary>
public class AnalysisWindow : Form
{
    /// <summary>
    /// Raised with a byte offset when a list row is double-clicked; without a handler nothing
    /// happens.
    /// </summary>
    public event Action<long>? JumpTo;
    /// <summary>
    /// Keeps the single-buffer read within int range and bounds memory use.
    /// </summary>
    const long MaxBytes = 256L * 1024 * 1024; // analysis cap
    public AnalysisWindow(IByteSource src, string name)
    {
        Text = "Deep analysis — " + name;
        Size = new Size(900, 640);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg; ForeColor = Theme.Fg; Font = Theme.UI;
        AutoScaleDimensions = Theme.AutoScaleDims; AutoScaleMode = AutoScaleMode.Dpi;
        var status = new Label { Dock = DockStyle.Top, Height = 28, Text = "Analysing…",
            Font = Theme.UIBold, Padding = new Padding(8, 6, 0, 0) };
        var tabs = new TabControl { Dock = DockStyle.Fill };
        Brand.Apply(this);
        // Docked controls are laid out from the last added, so the top-docked status claims its
        // strip before the fill-docked tabs take the remaining space.
        Controls.Add(tabs); Controls.Add(status);
        Controls.Add(Brand.Band("Deep Analysis", name, 50));

        // Starting on Shown rather than in the constructor lets the window appear and show
        // "Analysing…" while the work runs.
        Shown += (_, _) => Task.Run(() =>
        {
            long len = src.Length;
            bool capped = len > MaxBytes;
            // Only the capped prefix is read; the int cast holds because MaxBytes is 256 MB.
            var data = Src.Read(src, 0, (int)Math.Min(len, MaxBytes));
            var sums = HexAnalysis.Checksums(new ArraySource(data), 0, data.Length, null, null);
            var fills = HexAnalysis.FillMap(data, 64, out long er, out long zr);
            var ent = HexAnalysis.EntropyMap(data, 4096, 4096, out double avg);
            var strs = HexAnalysis.Strings(data, 4, 2000);
            // Receives the original source rather than the capped buffer.
            var sigs = HexAnalysis.Signatures(src);
            // The order of this array must match the indexes unpacked in the continuation below.
            return new object[] { data.Length, capped, sums, fills, er, zr, ent, avg, strs, sigs };
        }).ContinueWith(t => HexUi.Invoke(this, () =>
        {
            // Unwraps the AggregateException so the status shows the underlying message.
            if (t.IsFaulted) { status.Text = "Analysis failed: " + t.Exception!.GetBaseException().Message; status.ForeColor = Theme.Error; return; }
            var r = t.Result;
            int dataLen = (int)r[0]; bool capped = (bool)r[1];
            var sums = (Dictionary<string, string>)r[2];
            var runs = (List<FillRun>)r[3];
            long ea = (long)r[4], za = (long)r[5];
            var ent = (List<EntropyBlock>)r[6]; double avg = (double)r[7];
            var strs = (List<KeyValuePair<long, string>>)r[8];
            var sigs = (List<KeyValuePair<long, string>>)r[9];
            status.Text = name + "   ·   " + dataLen.ToString("N0") + " bytes analysed" + (capped ? "  (first 256 MB only)" : "");

            // Summary
            var sb = new StringBuilder();
            foreach (var kv in sums) sb.AppendLine(kv.Key.PadRight(9) + kv.Value);
            sb.AppendLine();
            sb.AppendLine("Erased (0xFF) : " + ea.ToString("N0") + " bytes  (" + Pct(ea, dataLen) + ")");
            sb.AppendLine("Zero   (0x00) : " + za.ToString("N0") + " bytes  (" + Pct(za, dataLen) + ")");
            sb.AppendLine("Entropy       : " + avg.ToString("0.00") + " bits/byte  → " + HexAnalysis.EntropyLabel(avg));
            sb.AppendLine();
            // Checked in order: all 0xFF, all 0x00, average above 7.2 bits per byte, otherwise
            // normal. The dataLen > 0 guard stops an empty buffer (0 == 0) from being called
            // blank.
            sb.AppendLine(dataLen > 0 && ea == dataLen ? "Verdict: chip / file is BLANK (all 0xFF)."
                         : dataLen > 0 && za == dataLen ? "Verdict: all zeros — likely a bad read or empty image."
                         : avg > 7.2 ? "Verdict: mostly compressed or encrypted data."
                         : "Verdict: normal firmware / data content.");
            sb.AppendLine();
            sb.AppendLine("Signatures:");
            if (sigs.Count == 0) sb.AppendLine("   none recognised");
            foreach (var s in sigs) sb.AppendLine("   0x" + s.Key.ToString("X6") + "   " + s.Value);
            tabs.TabPages.Add(TextPage("Summary", sb.ToString()));

            // Fills
            tabs.TabPages.Add(ListPage("Fill regions (" + runs.Count + ")",
                new[] { "Start", "End", "Length", "Byte" }, runs.Count,
                i => new[] { "0x" + runs[i].Start.ToString("X8"), "0x" + (runs[i].Start + runs[i].Length - 1).ToString("X8"),
                             runs[i].Length.ToString("N0"), "0x" + runs[i].Value.ToString("X2") },
                i => runs[i].Start));

            // Entropy
            var tEnt = new TabPage("Entropy") { BackColor = Theme.Bg };
            var chart = new Panel { Dock = DockStyle.Top, Height = 180, BackColor = Theme.Field };
            // The chart repaints from the captured list on each Paint, and Resize invalidates it
            // so bar widths follow the panel width.
            chart.Paint += (s2, e2) => DrawEntropy(e2.Graphics, chart.ClientSize, ent);
            chart.Resize += (s2, e2) => chart.Invalidate();
            var label = new Label { Dock = DockStyle.Top, Height = 22, ForeColor = Theme.Dim,
                Text = "Block size 4 KB (sampled to max 4096 blocks).   " +
                       string.Concat(ent.GroupBy(b => b.Label).Select(g => g.Key + ": " + g.Count() + "   ")) };
            tEnt.Controls.Add(ListView(new[] { "Offset", "Entropy", "Class" }, ent.Count,
                i => new[] { "0x" + ent[i].Offset.ToString("X8"), ent[i].Entropy.ToString("0.00"), ent[i].Label },
                i => ent[i].Offset));
            // The list (Fill) is added before label and chart (Top); the later Top controls dock
            // first, so the chart is topmost, the label sits under it and the list fills the rest.
            tEnt.Controls.Add(label); tEnt.Controls.Add(chart);
            tabs.TabPages.Add(tEnt);

            // Strings
            tabs.TabPages.Add(ListPage("Strings (" + strs.Count + ")",
                new[] { "Offset", "Text" }, strs.Count,
                i => new[] { "0x" + strs[i].Key.ToString("X8"), strs[i].Value }, i => strs[i].Key));
        }));
    }

    /// <summary>
    /// One decimal place, e.g. 512 of 2048 bytes gives "25.0%"; a zero total gives "0%" instead of
    /// dividing by zero.
    /// </summary>
    static string Pct(long a, long n) => n <= 0 ? "0%" : (a * 100.0 / n).ToString("0.0") + "%";

    static void DrawEntropy(Graphics g, Size sz, List<EntropyBlock> ent)
    {
        g.Clear(Theme.Field);
        if (ent.Count == 0) return;
        // Each block gets an equal slice of the width, which can be under a pixel; Math.Max(1, bw)
        // keeps such bars visible, overlapping their neighbours.
        float bw = (float)sz.Width / ent.Count;
        for (int i = 0; i < ent.Count; i++)
        {
            var b = ent[i];
            // Maps 0–8 bits per byte onto the panel height minus 10 px, e.g. entropy 4.0 on a 180
            // px panel gives 85 px.
            float h = (float)(b.Entropy / 8.0 * (sz.Height - 10));
            // Unrecognised labels fall back to the warning colour.
            var col = b.Label == "blank" ? Theme.Dim : b.Label == "low" ? Theme.Info : b.Label == "text/code" ? Theme.Success : b.Label == "compressed/encrypted" ? Theme.Error : Theme.Warning;
            using var br = new SolidBrush(col);
            g.FillRectangle(br, i * bw, sz.Height - h, Math.Max(1, bw), h);
        }
        // dashed reference line at 90% of the maximum entropy
        using (var pen = new Pen(Theme.Border) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
        { float yy = sz.Height - (float)(0.9 * (sz.Height - 10)); g.DrawLine(pen, 0, yy, sz.Width, yy); }
    }

    TabPage TextPage(string title, string text)
    {
        var p = new TabPage(title) { BackColor = Theme.Bg };
        // Line ends for the TextBox: a lone LF becomes CRLF, and an existing CRLF, first turned
        // into CR CR LF, is collapsed back to CRLF.
        p.Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            WordWrap = false, Text = text.Replace("\n", "\r\n").Replace("\r\r", "\r"),
            BackColor = Theme.Field, ForeColor = Theme.Fg, Font = Theme.Mono, BorderStyle = BorderStyle.None
        });
        return p;
    }

    TabPage ListPage(string title, string[] cols, int count, Func<int, string[]> row, Func<int, long> offsetOf)
        => new TabPage(title) { BackColor = Theme.Bg, Controls = { ListView(cols, count, row, offsetOf) } };

    ListView ListView(string[] cols, int count, Func<int, string[]> row, Func<int, long> offsetOf)
    {
        var lv = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, VirtualMode = true, FullRowSelect = true,
            BackColor = Theme.Field, ForeColor = Theme.Fg, Font = Theme.Mono, BorderStyle = BorderStyle.None
        };
        // The Text column is wide for string contents; every other column is 130 px.
        foreach (var c in cols) lv.Columns.Add(c, c == "Text" ? 600 : 130);
        // Virtual mode builds each row on request from the row delegate, so long lists do not
        // create all items up front.
        lv.RetrieveVirtualItem += (s, e) =>
        {
            var v = row(e.ItemIndex);
            var it = new ListViewItem(v[0]);
            for (int i = 1; i < v.Length; i++) it.SubItems.Add(v[i]);
            e.Item = it;
        };
        lv.VirtualListSize = count;
        // Uses the first selected index, which offsetOf maps back to that item's byte offset.
        lv.DoubleClick += (s, e) => { if (lv.SelectedIndices.Count > 0) JumpTo?.Invoke(offsetOf(lv.SelectedIndices[0])); };
        return lv;
    }
}
