using System.IO;
using System.Security.Cryptography;
using System.Text;
using SmartClone.App;
using SmartClone.Hex;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

/// <summary>The Hex Editor page's jobs, driven through MainForm's handlers, its key handling and the dialogs they open.</summary>
[Collection("server")]
public class HexJobTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hexjobs-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly MainForm _f = Open();
    HexDoc Doc => Get<HexDoc>(_f, "HxDoc");
    HexView View => Get<HexView>(_f, "_hxView");

    public HexJobTests() { Get<Settings>(_f, "_settings").Set("save_dir", _dir); Call(_f, "OpenTool", "HEX EDITOR"); }
    public void Dispose() { Get<Settings>(_f, "_settings").Set("save_dir", ""); _f.Dispose(); Directory.Delete(_dir, true); }

    string Write(string name, byte[] data) { var p = Path.Combine(_dir, name); File.WriteAllBytes(p, data); return p; }
    string OpenFile(string name, byte[] data) { var p = Write(name, data); Call(_f, "HxOpen", p); return p; }
    static byte[] Seq(int n) => Enumerable.Range(0, n).Select(i => (byte)i).ToArray();

    /// <summary>Presses keys: Ctrl/F3 through the form's key routing, the others on the editor; chars are typed.</summary>
    void Press(params object[] keys)
    {
        foreach (var k in keys)
            if (k is string s) foreach (char c in s) Call(View, "OnKeyPress", new KeyPressEventArgs(c));
            else if (((Keys)k & Keys.Control) != 0 || ((Keys)k & Keys.KeyCode) == Keys.F3) Call(_f, "ProcessCmdKey", new Message(), (Keys)k);
            else Call(View, "OnKeyDown", new KeyEventArgs((Keys)k));
    }

    /// <summary>Runs <paramref name="call"/> and answers the modal dialogs it opens, in order, until every step ran.</summary>
    static void Dialogs(Action call, params Action<Form>[] steps)
    {
        var q = new Queue<Action<Form>>(steps); var seen = new HashSet<Form>();
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += (_, _) =>
        {
            foreach (var d in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x.Visible && seen.Add(x)).ToArray())
                if (q.Count > 0) q.Dequeue()(d); else d.Close();
        };
        t.Start();
        try { call(); Assert.True(Until(() => q.Count == 0), "a dialog never opened"); Pump(200); }
        finally { t.Dispose(); }
    }
    static void Click(Control d, string text) => d.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();
    static Action<Form> Enter(params string[] texts) => d =>
    {
        var boxes = d.Controls.OfType<TextBox>().ToArray();
        for (int i = 0; i < texts.Length; i++) if (texts[i] != null) boxes[i].Text = texts[i];
        ((IButtonControl)d.AcceptButton).PerformClick();
    };
    static Action<Form> Pick(params string[] paths) => d =>
    {
        var list = d.Controls.OfType<ListView>().First();
        if (paths.Length > 1) Until(() => list.Items.Count > 0, 3000);
        foreach (ListViewItem i in list.Items) i.Selected = paths.Any(p => Path.GetFileName(p) == i.Text);
        if (paths.Length == 1) d.Controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = paths[0];
        Click(d, d.Controls.OfType<Button>().Any(b => b.Text == "Save") ? "Save" : "Open");
    };
    static Action<Form> Read(Action<string> got) => d => { got(d.Controls.OfType<TextBox>().First().Text); d.Close(); };

    [Fact]
    public void OpensFilesInTabsShowsTheInspectorSavesSavesAsAndCloses()
    {
        string a = Write("a.bin", Seq(16)), b = Write("b.bin", Seq(8));
        Dialogs(() => Press(Keys.Control | Keys.O), Pick(a, b));
        Call(_f, "HxOpen", a);                                   // already open: switches to its tab
        Assert.Equal(2, Get<Control>(_f, "_hxTabs").Controls.Count);
        Assert.Equal(a, Doc.FilePath);
        Press(Keys.Right, Keys.Right, Keys.Right, Keys.Right);
        Assert.Contains("U32 LE  117835012", Get<Label>(_f, "_hxInsp").Text);   // 04 05 06 07
        Press("AB", Keys.Control | Keys.S);
        Assert.Equal(0xAB, File.ReadAllBytes(a)[4]);
        string c = Path.Combine(_dir, "c.bin");
        Dialogs(() => Press(Keys.Control | Keys.Shift | Keys.S), Pick(c));
        Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(c));
        Assert.Equal("c.bin", Doc.Name);
        Press(Keys.Control | Keys.W);
        Assert.Equal(b, Doc.FilePath);
        Press("FF");                                              // unsaved: closing asks, "No" drops the edit
        Dialogs(() => Press(Keys.Control | Keys.W), d => Click(d, "No"));
        Assert.Null(Doc);
        Assert.Equal(Seq(8), File.ReadAllBytes(b));
    }

    [Fact]
    public void EditsInsertUndoRedoSelectFillCopyDeleteAndPaste()
    {
        OpenFile("e.bin", Seq(8));
        Press(Keys.Insert, "FF");
        Assert.Equal(new byte[] { 0xFF, 0, 1, 2, 3, 4, 5, 6, 7 }, Doc.ToArray());
        Assert.Equal("INS", Get<ToolButton>(_f, "_hxInsBtn").Text);
        Press(Keys.Control | Keys.Z, Keys.Control | Keys.Z);
        Assert.Equal(Seq(8), Doc.ToArray());
        Press(Keys.Control | Keys.Y);
        Assert.Equal(0xF0, Doc.ToArray()[0]);
        Dialogs(() => Call(_f, "HxSelectRange"), Enter("2", "", "4"));
        Assert.True(Doc.TrySel(out long s, out long e) && s == 2 && e == 6);
        Dialogs(() => Call(_f, "HxFill"), Enter("AA BB"));
        Assert.Equal(new byte[] { 0xF0, 0, 0xAA, 0xBB, 0xAA, 0xBB, 5, 6, 7 }, Doc.ToArray());
        Call(_f, "HxCopy", "carray");
        Assert.Equal("{\n    0xAA, 0xBB, 0xAA, 0xBB\n}", Clipboard.GetText());
        Press(Keys.Delete);
        Assert.Equal(new byte[] { 0xF0, 0, 5, 6, 7 }, Doc.ToArray());
        Clipboard.SetText("de ad");
        Press(Keys.Control | Keys.V);
        Assert.Equal(new byte[] { 0xF0, 0, 0xDE, 0xAD, 5, 6, 7 }, Doc.ToArray());
    }

    [Fact]
    public void FindsHexWildcardsAndTextReplacesAllAndGoesToAnOffset()
    {
        OpenFile("f.bin", Encoding.ASCII.GetBytes("find me, FIND me").Concat(Encoding.Unicode.GetBytes("me")).Concat(Encoding.BigEndianUnicode.GetBytes("me")).ToArray());
        Press(Keys.Control | Keys.F);
        var w = Get<Form>(_f, "_hxFindWin");
        var mode = w.Controls.OfType<ComboBox>().First(); var boxes = w.Controls.OfType<TextBox>().ToArray();
        void Find(int m, string q, params long[] hits)
        {
            mode.SelectedIndex = m; boxes[0].Text = q;
            Click(w, "FIND ALL");
            Assert.True(Until(() => Get<List<long>>(_f, "_hxHits").SequenceEqual(hits)), q);
        }
        Find(0, "6D 65 ??", 5, 14);
        Assert.Equal(5, Doc.Cursor);
        Press(Keys.F3);
        Assert.Equal(14, Doc.Cursor);
        Find(1, "FIND", 9);
        Find(2, "me", 5, 14);
        Find(3, "me", 16);
        Find(4, "me", 20);
        boxes[1].Text = "59 4F 55";
        Dialogs(() => { mode.SelectedIndex = 1; Click(w, "REPLACE ALL"); }, d => Click(d, "Yes"));
        Assert.StartsWith("find YOU, FIND YOU", Encoding.ASCII.GetString(Doc.ToArray()));
        Dialogs(() => Press(Keys.Control | Keys.G), Enter("0x10"));
        Assert.Equal(16, Doc.Cursor);
        Dialogs(() => Press(Keys.Control | Keys.G), Enter("-4"));
        Assert.Equal(12, Doc.Cursor);
        Dialogs(() => Press(Keys.Control | Keys.G), Enter("0x1000"));
        Assert.StartsWith("Invalid offset", Get<Label>(_f, "_hxStatus").Text);
    }

    [Fact]
    public void BookmarksAndNotesGoToTheSidecarAndComeBackOnReopen()
    {
        string p = OpenFile("m.bin", Seq(32)), side = p + ".marks.json";
        Press(Keys.Right, Keys.Right, Keys.Right);
        Dialogs(() => Press(Keys.Control | Keys.B), Enter("hdr"));
        Assert.True(View.IsMarked(3) && !View.IsMarked(4));
        Dialogs(() => Call(_f, "HxNote"), Enter("crc here"));
        Assert.Equal("{\"bookmarks\": [[3, \"hdr\"]], \"notes\": [[3, \"crc here\"]]}", File.ReadAllText(side));
        Assert.Contains("NOTE    crc here", Get<Label>(_f, "_hxInsp").Text);
        Press(Keys.Control | Keys.W);
        Call(_f, "HxOpen", p);
        var marks = Get<ListBox>(_f, "_hxBookmarks");
        Assert.Single(marks.Items);
        marks.SelectedIndex = 0;
        Call(_f, "HxBookmarkDel");
        Assert.Equal("{\"bookmarks\": [], \"notes\": [[3, \"crc here\"]]}", File.ReadAllText(side));
    }

    [Fact]
    public void HashesShowsInfoAnalysesAndComparesWithAFileAndTwoFiles()
    {
        var data = Seq(64);
        string a = OpenFile("h.bin", data), b = Write("h2.bin", data.Select(x => x == 9 ? (byte)0xEE : x).ToArray());
        string hash = null, info = null;
        Dialogs(() => Call(_f, "HxHash", false), Read(t => hash = t));
        using (var sha = SHA256.Create()) Assert.Contains(BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase);
        Dialogs(() => Call(_f, "HxInfo"), Read(t => info = t));
        Assert.Contains("Size       64 bytes", info);
        Call(_f, "HxAnalyse");
        var an = Application.OpenForms.OfType<AnalysisWindow>().Single();
        Assert.True(Until(() => Text(an).Contains("64 bytes analysed")));
        an.Close();
        Dialogs(() => Call(_f, "HxCompareWithFile"), Pick(b));
        Dialogs(() => Call(_f, "CompareTwoFiles"), Pick(a), Pick(b));
        var wins = Application.OpenForms.OfType<CompareWindow>().ToArray();
        Assert.Equal(2, wins.Length);
        Assert.All(wins, w => Assert.True(ButtonsFit(w)));
        Assert.True(Until(() => wins.All(w => Text(w).Contains("1 difference region(s)"))));
        string report = Path.Combine(_dir, "report.txt");
        Dialogs(() => Call(wins[1], "Export"), Pick(report));
        Assert.Contains("Regions: 1   differing bytes: 1", File.ReadAllText(report));
        foreach (var w in wins) w.Close();
    }

    [Fact]
    public void ExportsTheSelectionSplitsAndMerges()
    {
        OpenFile("s.bin", Seq(10));
        Press(Keys.Right | Keys.Shift, Keys.Right | Keys.Shift, Keys.Right | Keys.Shift);
        string sel = Path.Combine(_dir, "sel.bin");
        Dialogs(() => Call(_f, "HxExportSel"), Pick(sel));
        Assert.Equal(Seq(4), File.ReadAllBytes(sel));
        Dialogs(() => Call(_f, "HxSplit"), Enter("4"), d => Click(d, "OK"));
        var parts = new[] { "s.part001.bin", "s.part002.bin", "s.part003.bin" }.Select(n => Path.Combine(_dir, n)).ToArray();
        Assert.Equal(new[] { 4L, 4, 2 }, parts.Select(x => new FileInfo(x).Length));
        string merged = Path.Combine(_dir, "merged.bin");
        Dialogs(() => Call(_f, "HxMerge"), Pick(parts), Pick(merged));
        Assert.Equal(Seq(10), File.ReadAllBytes(merged));
        Assert.Equal(merged, Doc.FilePath);
    }

    [Fact]
    public void UnsavedEditsAskBeforeTheWindowOrTheTabCloses()
    {
        string p = OpenFile("u.bin", Seq(4));
        Press("11");
        Dialogs(() => _f.Close(), d => Click(d, "Cancel"));
        Assert.True(_f.Visible && Doc.Dirty);
        Dialogs(() => Press(Keys.Control | Keys.W), d => Click(d, "Yes"));
        Assert.Equal(new byte[] { 0x11, 1, 2, 3 }, File.ReadAllBytes(p));
        Assert.Null(Doc);
    }

    [Fact]
    public void LargeFilesStayOverwriteOnlyAndSplitRefusesBadSizes()
    {
        string p = Path.Combine(_dir, "big.bin");
        using (var fs = File.Create(p)) fs.SetLength(65L << 20);
        Call(_f, "HxOpen", p);
        Assert.StartsWith("Large file", Get<Label>(_f, "_hxStatus").Text);
        Press(Keys.Insert);
        Assert.False(Doc.InsertMode);
        Press(Keys.Right | Keys.Shift, Keys.Delete);
        Assert.Equal(65L << 20, Doc.Length);
        Assert.StartsWith("Large file — delete not available", Get<Label>(_f, "_hxStatus").Text);
        Dialogs(() => Call(_f, "HxSplit"), Enter("0"));
        Assert.Equal("Invalid part size", Get<Label>(_f, "_hxStatus").Text);
        Dialogs(() => Call(_f, "HxSplit"), Enter("64K"));
        Assert.StartsWith("That makes 1,040 parts", Get<Label>(_f, "_hxStatus").Text);
    }
}
