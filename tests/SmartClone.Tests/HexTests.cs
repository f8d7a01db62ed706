using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SmartClone.Hex;

namespace SmartClone.Tests;

public class HexTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hextests-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    string Write(string name, byte[] data) { var p = Path.Combine(_dir, name); File.WriteAllBytes(p, data); return p; }

    static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    [Fact]
    public void SmallFileEditsUndoRedoAndSaves()
    {
        var path = Write("small.bin", Enumerable.Range(0, 16).Select(i => (byte)i).ToArray());
        var saved = new byte[] { 0xAA, 0xBB, 2, 3, 0xC1, 0xC2, 4, 5, 6, 7, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };
        using (var d = HexDoc.Open(path))
        {
            Assert.True(d.IsRam);
            d.SetBytes(0, new byte[] { 0xAA, 0xBB });
            d.Insert(4, new byte[] { 0xC1, 0xC2 });
            d.Delete(10, 3);
            d.SetBytes(14, new byte[] { 0xEE, 0xEE });   // the byte past the end is dropped
            Assert.Equal(saved.Take(14).Concat(new byte[] { 0xEE }), d.ToArray());
            Assert.True(d.Undo());
            Assert.True(d.Undo());
            Assert.Equal(18, d.Length);
            Assert.True(d.Redo());
            Assert.Equal(saved, d.ToArray());
            d.Save(path, null);
            Assert.False(d.Dirty);
        }
        Assert.Equal(saved, File.ReadAllBytes(path));
    }

    [Fact]
    public void LargeFileIsEditedOverwriteOnlyAndSavedInPlace()
    {
        var path = Path.Combine(_dir, "big.bin");
        long size = 100L << 20, end = size - 4;
        using (var fs = File.Create(path)) { fs.SetLength(size); fs.Position = end; fs.Write(new byte[] { 1, 2, 3, 4 }, 0, 4); }
        using (var d = HexDoc.Open(path))
        {
            Assert.False(d.IsRam);
            Assert.Throws<InvalidOperationException>(() => d.Insert(0, new byte[1]));
            Assert.Throws<InvalidOperationException>(() => d.Delete(0, 1));
            d.SetBytes(end + 2, new byte[] { 0xAA, 0xBB, 0xCC });
            d.SetBytes(0x100, new byte[] { 0x55 });
            Assert.True(d.Undo());
            Assert.Equal(new byte[] { 1, 2, 0xAA, 0xBB }, d.Read(end, 8));
            d.Save(path, null);
        }
        using (var d = HexDoc.Open(path))
        {
            Assert.Equal(size, d.Length);
            Assert.Equal(new byte[] { 1, 2, 0xAA, 0xBB }, d.Read(end, 4));
            Assert.Equal(new byte[] { 0 }, d.Read(0x100, 1));
        }
    }

    [Fact]
    public void BookmarksAndNotesSurviveAReopen()
    {
        var path = Write("marks.bin", new byte[64]);
        using (var d = HexDoc.Open(path))
        {
            d.Bookmarks.Add(new(0x20, "boot \"hdr\""));
            d.Bookmarks.Add(new(0x3F, "end"));
            d.Notes[0x10] = "crc here\nline 2";
            d.SaveSidecar();
        }
        using (var d = HexDoc.Open(path))
        {
            Assert.Equal(new KeyValuePair<long, string>[] { new(0x20, "boot \"hdr\""), new(0x3F, "end") }, d.Bookmarks);
            Assert.Equal("crc here\nline 2", d.Notes[0x10]);
            d.Bookmarks.Clear(); d.Notes.Clear();
            d.SaveSidecar();
        }
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void CompareWindowExportsTheDifferingRegions()
    {
        var a = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        var b = a.Concat(new byte[] { 0xEE, 0xEE }).ToArray();
        b[0x10] = b[0x11] = 0; b[0x80] = 0xAA;
        var sa = new FileSource(Write("a.bin", a)); var sb = new FileSource(Write("b.bin", b));
        var report = Path.Combine(_dir, "report.txt");
        var w = new CompareWindow(sa, "a.bin", sb, "b.bin", sa, sb);
        w.Show();
        Pump(() => w.GetType().GetField("_res", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w) != null);
        // answer the save dialog with the report path, then dismiss the "Report saved" box
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != w).ToArray())
            {
                var save = f.Controls.OfType<Button>().FirstOrDefault(x => x.Text == "Save");
                if (save == null) { f.Close(); continue; }
                f.Controls.OfType<ComboBox>().First(x => x.Text == "compare_report.txt").Text = report;
                save.PerformClick();
            }
        };
        t.Start();
        w.GetType().GetMethod("Export", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, null);
        t.Stop();
        w.Close();
        var lines = File.ReadAllLines(report);
        Assert.StartsWith("Regions: 3   differing bytes: 3   size difference: 2", lines[3]);
        Assert.Equal(new[]
        {
            "#1  0x00000010 – 0x00000011  (2 bytes, diff)", "   A: 10 11", "   B: 00 00",
            "#2  0x00000080 – 0x00000080  (1 bytes, diff)", "   A: 80", "   B: AA",
            "#3  0x00000100 – 0x00000101  (2 bytes, extra_b)", "   A: ", "   B: EE EE",
        }, lines.Skip(5));
    }

    [Fact]
    public void AnalysisWindowReportsChecksumsFillsStringsAndSignature()
    {
        var data = new byte[8192];
        Encoding.ASCII.GetBytes("UBI#").CopyTo(data, 0);
        Encoding.ASCII.GetBytes("U-Boot 2015.07").CopyTo(data, 0x200);
        for (int i = 0x1000; i < 0x2000; i++) data[i] = 0xFF;
        var w = new AnalysisWindow(new ArraySource(data), "chip.bin");
        w.Show();
        var tabs = w.Controls.OfType<TabControl>().Single();
        Pump(() => tabs.TabPages.Count == 4);
        string summary = tabs.TabPages[0].Controls[0].Text;
        using (var sha = SHA256.Create())
            Assert.Contains("SHA-256  " + BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""), summary);
        Assert.Contains("Erased (0xFF) : " + 4096.ToString("N0") + " bytes  (50.0%)", summary);
        Assert.Contains("Zero   (0x00) : " + 4078.ToString("N0") + " bytes", summary);
        Assert.Contains("0x000000   UBI image", summary);
        Assert.Equal(new[] { "Summary", "Fill regions (3)", "Entropy", "Strings (2)" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        var fills = (ListView)tabs.TabPages[1].Controls[0];
        Assert.Equal(new[] { "0x00001000", "0x00001FFF", 4096.ToString("N0"), "0xFF" },
            fills.Items[2].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        var strs = (ListView)tabs.TabPages[3].Controls[0];
        Assert.Equal("U-Boot 2015.07", strs.Items[1].SubItems[1].Text);
        w.Close();
    }

    [Fact]
    public void HexSearchWildcardsMatchAcrossTheChunkBoundary()
    {
        var data = new byte[(1 << 20) + 64];
        long[] at = { 5, (1 << 20) - 2, (1 << 20) + 40 };
        byte[] mid = { 0x00, 0x77, 0xBE };
        for (int i = 0; i < at.Length; i++) new byte[] { 0xDE, 0xAD, mid[i], 0xEF }.CopyTo(data, at[i]);
        new byte[] { 0xDE, 0xAD, 0x77, 0xEE }.CopyTo(data, 100);
        var src = new ArraySource(data);
        var q = HexSearch.ParseHexQuery("de ad ?? ef", out var mask);
        Assert.Equal(at, HexSearch.FindAll(src, q, mask, 100, null, null));
        Assert.Equal(new[] { at[0] }, HexSearch.FindAll(src, q, mask, 1, null, null));
        q = HexSearch.ParseHexQuery("DEAD77EF", out mask);
        Assert.Null(mask);
        Assert.Equal(new[] { at[1] }, HexSearch.FindAll(src, q, mask, 100, null, null));
    }

    [Fact]
    public void HexCompareFindsRegionsAndTheExtraTail()
    {
        var a = new byte[64];
        var b = new byte[72];
        b[10] = b[11] = b[12] = 1; b[40] = 2; b[63] = 3;
        var r = HexCompare.Scan(new ArraySource(a), new ArraySource(b), null, null);
        Assert.Equal(new[] { "diff 10-13", "diff 40-41", "diff 63-64", "extra_b 64-72" }, r.Regions.Select(x => $"{x.Kind} {x.A}-{x.B}"));
        Assert.Equal(10, r.FirstDiff);
        Assert.Equal(5, r.DiffBytes);
        Assert.Equal(8, r.ExtraBytes);
        Assert.Equal((72 - 13) * 100.0 / 72, r.IdenticalPct, 6);
        Assert.True(HexCompare.IsDiff(r.Regions, 12));
        Assert.False(HexCompare.IsDiff(r.Regions, 13));
        Assert.Equal(3, HexCompare.RegionAt(r.Regions, 64));
        Assert.Equal("extra_a", HexCompare.Scan(new ArraySource(b), new ArraySource(a), null, null).Regions.Last().Kind);
    }

    [Fact]
    public void ChecksumsCoverTheRangeAndFillMapCountsRuns()
    {
        var src = new ArraySource(Encoding.ASCII.GetBytes("xx123456789yy"));
        var sums = HexAnalysis.Checksums(src, 2, 11, null, null);
        Assert.Equal("CBF43926", sums["CRC32"]);
        Assert.Equal("25F9E794323B453885F5181F1B624D0B", sums["MD5"]);
        Assert.Equal("15E2B0D3C33891EBB0F1EF609EC419420C20E320CE94C65FBC8C3312448EB225", sums["SHA-256"]);
        Assert.Null(HexAnalysis.Checksums(src, 0, 13, () => true, null));
        var runs = HexAnalysis.FillMap(new byte[] { 0xFF, 0xFF, 0xFF, 1, 0, 0, 0, 0, 0, 0xFF, 0xFF }, 3, out long ff, out long zero);
        Assert.Equal(5, ff);
        Assert.Equal(5, zero);
        Assert.Equal(new[] { "FF@0+3", "0@4+5" }, runs.Select(x => $"{x.Value:X}@{x.Start}+{x.Length}"));
    }
}
