using System.Text.RegularExpressions;
using SmartClone.Bin;

namespace SmartClone.App;

/// <summary>BIN LAB: Bin Studio, Netflix Fixer, eMMC Converter, RPMB / OP-TEE repair and eMMC Health.</summary>
public partial class MainForm
{
    // Partition names that tell a Sony dump from a Mi (Amlogic) one (Netflix Fixer AUTO).
    static readonly string[] SonySignal = { "eeprom_a", "eeprom", "pram" };
    static readonly string[] MiSignal = { "factory", "misc", "param" };

    // Skan_dump Part_<name>.txt rows:  # 4   0x0000D00000   0x0001400000   //  Ext2/3/4 /system
    static readonly Regex SkanRow = new(@"^\s*[#№]\s*(\d+)\s+0[xх]([0-9A-Fa-f]{1,16})\s+0[xх]([0-9A-Fa-f]{1,16})\s*//\s*(.*)$");
    static readonly Regex SkanExt = new(@"^.*Ext2/3/4\s*(?:\S*/)?", RegexOptions.IgnoreCase);
    static readonly Regex SkanName = new(@"^[A-Za-z0-9_.\-]+$");

    static Font BsFont => Theme.UI;

    internal sealed class BsRow
    {
        public BsPart Part;
        public bool Odd, Checked;
        public string Search = "";
    }

    /// <summary>Header cells of a list painted in one flat colour; rows keep the default drawing unless a later handler draws them.</summary>
    internal static class BsHeaderFill
    {
        public static void Attach(ListView lv, Color back)
        {
            lv.OwnerDraw = true;
            lv.DrawColumnHeader += (_, e) =>
            {
                using (var b = new SolidBrush(back)) e.Graphics.FillRectangle(b, e.Bounds);
                using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, e.Bounds.Left, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
                TextRenderer.DrawText(e.Graphics, e.Header.Text, Theme.UIBold, Rectangle.Inflate(e.Bounds, -4, 0), Theme.Muted,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
            lv.DrawItem += (_, e) => e.DrawDefault = lv.View != View.Details;
            lv.DrawSubItem += (_, e) => e.DrawDefault = true;
        }
    }

    private void BuildBinLabTab()
    {
        _bsPage = MakePage("BIN LAB");
        _tabs.Add(_bsPage);

        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        _bsStudio = BuildBinStudio();
        _nfPanel = BuildNetflixFixer();
        _ecPanel = BuildEmmcConverter();
        _rpPanel = BuildRpmbRepair();
        _ehPanel = BuildEmmcHealth();
        body.Controls.AddRange(new Control[] { _bsStudio, _nfPanel, _ecPanel, _rpPanel, _ehPanel });

        var head = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Theme.Bg, Padding = new Padding(12, 2, 12, 0) };
        var title = new Label
        {
            Dock = DockStyle.Top, Height = 30, Text = "BIN LAB",
            Font = Theme.F("Segoe UI", 16f, FontStyle.Bold), ForeColor = Theme.Fg, Padding = new Padding(0, 4, 0, 0)
        };
        var sub = new Label
        {
            Dock = DockStyle.Top, Height = 24, ForeColor = Theme.Muted,
            Text = "eMMC dump workbench — partitions, certificates, dump formats, OP-TEE and chip health. Works on files, no tool needed."
        };
        var strip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, WrapContents = false, BackColor = Theme.Bg, Padding = new Padding(0, 4, 0, 2) };
        var names = new[] { "Bin Studio", "Netflix Fixer", "eMMC Converter", "RPMB / OP-TEE", "eMMC Health" };
        _bsSubTabs = new ToolButton[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            int k = i;
            var b = new ToolButton { Text = names[i], Kind = "ghost", Height = 32, Font = Theme.Btn, Margin = new Padding(0, 0, 6, 0) };
            b.FitWidth(120);
            b.Click += (_, _) => BsShowSub(k);
            _bsSubTabs[i] = b;
            strip.Controls.Add(b);
        }
        head.Controls.Add(strip);
        head.Controls.Add(sub);
        head.Controls.Add(title);
        _bsPage.Controls.Add(body);
        _bsPage.Controls.Add(head);
        BsShowSub(0);
    }

    private void BsShowSub(int i)
    {
        var all = new[] { _bsStudio, _nfPanel, _ecPanel, _rpPanel, _ehPanel };
        for (int k = 0; k < all.Length; k++) { all[k].Visible = k == i; _bsSubTabs[k].Kind = k == i ? "accent" : "ghost"; }
    }

    // ---------------------------------------------------------------- Bin Studio
    private Panel BuildBinStudio()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(12, 6, 12, 8) };
        ToolButton Btn(string text, string kind, Action act)
        {
            var b = MakeButton(text, kind, 0);
            b.FitWidth(84);
            b.Height = 32;
            b.Margin = new Padding(0, 0, 6, 6);
            b.Click += (_, _) => act();
            return b;
        }
        var row1 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = Theme.Bg };
        row1.Controls.AddRange(new Control[] {
            Btn("OPEN DUMP…", "primary", () => BsBrowse(false)), Btn("OPEN + DEEP SCAN…", "ghost", () => BsBrowse(true)),
            Btn("RELOAD", "ghost", () => BsLoad(false)), Btn("DEEP SCAN", "ghost", () => BsLoad(true)),
            Btn("DIAGNOSE", "accent", BsDiagnose), Btn("LAYOUT REPORT…", "ghost", BsBrowseReport), Btn("MAP FILE…", "ghost", BsBrowseMap) });
        var row2 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = Theme.Bg };
        row2.Controls.AddRange(new Control[] {
            Btn("ADD PARTITION…", "ghost", BsAddPartition), Btn("SAVE MAP…", "ghost", BsSaveMap), Btn("LOAD MAP…", "ghost", BsLoadMap),
            Btn("WRITE REPORTS", "ghost", BsMakeReports), Btn("FACTORY RESET", "warning", BsActFactoryReset),
            Btn("HELP", "ghost", BsShowHelp), Btn("ABOUT", "ghost", BsShowAbout) });

        _bsInfo = new Label { Dock = DockStyle.Top, Height = 24, ForeColor = Theme.Muted, Font = Theme.Small, AutoEllipsis = true, Text = "No dump loaded." };
        var find = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false, BackColor = Theme.Bg };
        _bsSearch = new TextBox { Width = 220, BackColor = Theme.Overlay, ForeColor = Theme.Fg, Font = Theme.UI, BorderStyle = BorderStyle.FixedSingle };
        _bsSearch.TextChanged += (_, _) => BsFilter();
        _bsCount = new Label { AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UI, Margin = new Padding(10, 5, 10, 0) };
        _bsOpenFolder = new CheckBox { Text = "Open the folder after saving", Checked = true, AutoSize = true, ForeColor = Theme.Fg, BackColor = Theme.Bg, Margin = new Padding(10, 4, 0, 0) };
        _bsAutoReport = new CheckBox { Text = "Write layout reports on load", AutoSize = true, ForeColor = Theme.Fg, BackColor = Theme.Bg, Margin = new Padding(10, 4, 0, 0) };
        find.Controls.AddRange(new Control[] {
            new Label { Text = "Find", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UIBold, Margin = new Padding(0, 5, 6, 0) },
            _bsSearch, _bsCount, _bsOpenFolder, _bsAutoReport });

        _bsTree = new BsList { Dock = DockStyle.Fill, BackColor = BsPanel, ForeColor = BsText, Font = BsFont, BorderStyle = BorderStyle.None };
        _bsTree.SmallImageList = new ImageList { ImageSize = new Size(1, 26) };
        BsSetColumns(false);
        BsHeaderFill.Attach(_bsTree, BsHeader);
        _bsTree.DrawSubItem += (_, e) => BsDrawCell(e);
        _bsTree.MouseDown += BsOnMouseDown;
        _bsTree.MouseUp += BsOnMouseUp;
        _bsTree.DoubleClick += (_, _) => BsOnDouble();
        _bsTree.MouseMove += (_, e) =>
        {
            var it = _bsTree.GetItemAt(e.X, e.Y);
            int h = it?.Index ?? -1;
            if (h != _bsHover) { _bsHover = h; _bsTree.Invalidate(); }
        };
        _bsTree.MouseLeave += (_, _) => { _bsHover = -1; _bsTree.Invalidate(); };
        _bsTree.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Space) return;
            foreach (ListViewItem it in _bsTree.SelectedItems) BsToggle((BsRow)it.Tag);
            e.Handled = e.SuppressKeyPress = true;
        };
        _bsTree.ColumnClick += (_, e) =>
        {
            if ((string)_bsTree.Columns[e.Column].Tag != "chk" || _bsRows.Count == 0) return;
            bool on = _bsRows.Any(r => !r.Checked);
            foreach (var r in _bsRows) r.Checked = on;
            BsFilter();
            BsRefreshCount();
        };

        _bsMenu = new ContextMenuStrip { Renderer = new DarkRenderer() };
        _bsMiSave = new ToolStripMenuItem("Save", null, (_, _) => BsActSave());
        _bsMiReplace = new ToolStripMenuItem("Replace with a file…", null, (_, _) => BsActReplace());
        _bsMiOpen = new ToolStripMenuItem("Open (browse files)", null, (_, _) => BsActOpen(false));
        _bsMiErase = new ToolStripMenuItem("Erase (fill with zeros)", null, (_, _) => BsActErase());
        _bsMenu.Items.AddRange(new ToolStripItem[] { _bsMiSave, _bsMiReplace, _bsMiOpen, _bsMiErase });

        var files = BuildFilesPanel();
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 80, BackColor = Theme.Bg, Padding = new Padding(0, 8, 0, 0) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = Theme.Bg };
        _bsSaveChecked = Btn("SAVE TICKED", "primary", () => BsSave(BsCheckedParts(), false));
        _bsSaveAll = Btn("SAVE ALL…", "ghost", () => BsSave(_bsImg?.Partitions.ToList(), true));
        _bsCancelBtn = Btn("CANCEL", "error", () => _bsCancel = true);
        _bsSaveChecked.Enabled = _bsSaveAll.Enabled = _bsCancelBtn.Enabled = false;
        _bsPct = new Label { AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UIBold, Margin = new Padding(8, 7, 0, 0) };
        actions.Controls.AddRange(new Control[] { _bsSaveChecked, _bsSaveAll, _bsCancelBtn, _bsPct });
        _bsBar = new FlatBar { Dock = DockStyle.Top, Height = 8, Maximum = 1000 };
        _bsStatus = new Label { Dock = DockStyle.Top, Height = 24, ForeColor = Theme.Muted, Font = Theme.UI, AutoEllipsis = true,
                                Padding = new Padding(0, 4, 0, 0), Text = "Open an eMMC / UFS dump (Ctrl+O)." };
        bottom.Controls.Add(_bsStatus);
        bottom.Controls.Add(_bsBar);
        bottom.Controls.Add(actions);

        panel.Controls.Add(_bsTree);
        panel.Controls.Add(files);
        panel.Controls.Add(find);
        panel.Controls.Add(_bsInfo);
        panel.Controls.Add(row2);
        panel.Controls.Add(row1);
        panel.Controls.Add(bottom);
        return panel;
    }

    private void BsDrawCell(DrawListViewSubItemEventArgs e)
    {
        var r = (BsRow)e.Item.Tag;
        var tag = (string)e.Header.Tag;
        var back = e.Item.Selected ? BsChk : r.Checked ? BsChkTint : e.ItemIndex == _bsHover ? BsHover : r.Odd ? BsRowAlt : BsPanel;
        using (var b = new SolidBrush(back)) e.Graphics.FillRectangle(b, e.Bounds);
        using (var p = new Pen(BsHair)) e.Graphics.DrawLine(p, e.Bounds.Left, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
        var fore = tag == "chk" ? (r.Checked ? BsOk : BsMuted) : r.Part.Truncated ? BsRed : tag is "content" or "type" ? BsMuted : BsText;
        TextRenderer.DrawText(e.Graphics, e.SubItem.Text, BsFont, Rectangle.Inflate(e.Bounds, -4, 0), fore,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
            (tag == "chk" ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left));
        e.DrawDefault = false;
    }

    private void BsSetColumns(bool type)
    {
        _bsTree.Columns.Clear();
        foreach (var (tag, text, w) in new[] { ("chk", BsChkOff, 34), ("label", "#", 64), ("name", "Partition", 190),
                                               ("offset", "Offset", 130), ("size", "Size", 100), ("type", "Type", 110), ("content", "Content", 320) })
            if (tag != "type" || type) _bsTree.Columns.Add(new ColumnHeader { Text = text, Width = w, Tag = tag });
    }

    private string[] BsCells(BsRow r) => _bsTree.Columns.Cast<ColumnHeader>().Select(c => (string)c.Tag switch
    {
        "chk" => r.Checked ? BsChkOn : BsChkOff,
        "label" => r.Part.Label,
        "name" => r.Part.Name,
        "offset" => "0x" + Bs.Hex(r.Part.Offset),
        "size" => Bs.Human(r.Part.Size),
        "type" => r.Part.PType,
        _ => r.Part.Content ?? "",
    }).ToArray();

    private void BsToggle(BsRow r)
    {
        r.Checked = !r.Checked;
        foreach (ListViewItem it in _bsTree.Items)
            if (it.Tag == r) { it.SubItems[0].Text = r.Checked ? BsChkOn : BsChkOff; break; }
        BsRefreshCount();
        _bsTree.Invalidate();
    }

    private void BsRefreshCount() =>
        _bsCount.Text = _bsRows.Count == 0 ? "" : $"{_bsRows.Count(r => r.Checked)} of {_bsRows.Count} ticked";

    private BsPart BsCtxPart() => _bsTree.SelectedItems.Count > 0 ? ((BsRow)_bsTree.SelectedItems[0].Tag).Part : null;

    private List<BsPart> BsCheckedParts() => _bsRows.Where(r => r.Checked).Select(r => r.Part).ToList();

    private void BsSay(string text) => _bsStatus.Text = text;

    private void BsBarSet(double pct, string text = null)
    {
        pct = Math.Max(0, Math.Min(100, pct));
        _bsBar.Value = (int)(pct * 10);
        _bsPct.Text = pct > 0 && pct < 100 ? pct.ToString("0") + "%" : "";
        if (text != null) BsSay(text);
    }

    private void BsProg(long done, long total) => BsBarSet(done * 100.0 / Math.Max(total, 1));

    private void BsSetBusy(bool busy)
    {
        _bsBusy = busy;
        if (busy) _bsCancel = false;
        _bsCancelBtn.Enabled = busy;
        _bsSaveChecked.Enabled = _bsSaveAll.Enabled = !busy && _bsImg != null;
    }

    // ------------------------------------------------- files panel (ext2/3/4 browser)
    private Panel BuildFilesPanel()
    {
        var p = new Panel { Dock = DockStyle.Right, Width = 360, BackColor = BsFilesBg, Padding = new Padding(8, 0, 0, 0), Visible = false };
        _fbTitle = new Label { Dock = DockStyle.Top, Height = 26, ForeColor = BsText, Font = Theme.UIBold, AutoEllipsis = true, BackColor = BsFilesBg };
        var close = MakeButton("✕", "ghost", 32);
        close.Height = 24;
        close.Click += (_, _) => FbClose();
        var top = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = BsFilesBg };
        close.Dock = DockStyle.Right;
        top.Controls.Add(_fbTitle);
        top.Controls.Add(close);
        _fbTitle.Dock = DockStyle.Fill;
        _fbFind = new TextBox { Dock = DockStyle.Top, BackColor = Theme.Overlay, ForeColor = Theme.Fg, Font = Theme.UI, BorderStyle = BorderStyle.FixedSingle };
        _fbFind.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; FbFind(_fbFind.Text.Trim()); } };
        _fbTree = new TreeView { Dock = DockStyle.Fill, BackColor = BsFilesBg, ForeColor = BsText, Font = BsFont, BorderStyle = BorderStyle.None, HideSelection = false };
        _fbTree.BeforeExpand += (_, e) => FbFill(e.Node);
        _fbTree.NodeMouseDoubleClick += (_, e) => { if (!(e.Node.Tag is long[] t && t[1] == 2)) FbExtract(e.Node); };
        _fbTree.NodeMouseClick += (_, e) => { if (e.Button == MouseButtons.Right) { _fbTree.SelectedNode = e.Node; _fbMenu.Show(_fbTree, e.Location); } };
        _fbMenu = new ContextMenuStrip { Renderer = new DarkRenderer() };
        _fbMiExtract = new ToolStripMenuItem("Extract…", null, (_, _) => { if (_fbTree.SelectedNode != null) FbExtract(_fbTree.SelectedNode); });
        _fbMenu.Items.Add(_fbMiExtract);
        _fbStat = new Label { Dock = DockStyle.Bottom, Height = 40, ForeColor = BsMuted, Font = Theme.Small, BackColor = BsFilesBg, AutoEllipsis = true,
                              Text = "Double-click a file to extract it. Right-click a folder to extract it whole. Enter in the box finds a name." };
        p.Controls.Add(_fbTree);
        p.Controls.Add(_fbFind);
        p.Controls.Add(top);
        p.Controls.Add(_fbStat);
        return p;
    }

    // Opens a partition as an ext2/3/4 filesystem in the files panel; returns why not, or null.
    private string FbOpenPart(EmmcImage img, BsPart p)
    {
        FbClose();
        long len = Math.Min(p.Size, Math.Max(0, img.FileSize - p.Offset));
        Stream fh = null;
        try
        {
            fh = img.OpenData();
            var s = fh;
            _fbFs = new ExtFs((off, n) =>
            {
                lock (s)
                {
                    var b = new byte[Math.Max(0, Math.Min(n, len - off))];
                    s.Position = p.Offset + off;
                    int got = 0, k;
                    while (got < b.Length && (k = s.Read(b, got, b.Length - got)) > 0) got += k;
                    return got == b.Length ? b : Bs.Slice(b, 0, got);
                }
            }, len);
        }
        catch (Exception ex)
        {
            fh?.Dispose();
            return ex.Message;
        }
        _fbFh = fh;
        _fbPart = p;
        _fbTitle.Text = $"{p.Label} '{p.Name}'" + (_fbFs.Label.Length > 0 ? $"  [{_fbFs.Label}]" : "");
        _fbTree.Nodes.Clear();
        var root = FbNode("/", 2, 2);
        _fbTree.Nodes.Add(root);
        root.Expand();
        _fbTree.Parent.Visible = true;
        return null;
    }

    private static TreeNode FbNode(string name, long ino, int type)
    {
        var n = new TreeNode(type == 2 ? "📁 " + name : name) { Tag = new[] { ino, type }, Name = name };
        if (type == 2) n.Nodes.Add(new TreeNode("…"));
        return n;
    }

    private void FbFill(TreeNode node)
    {
        if (_fbFs == null || node.Tag is not long[] t || t[1] != 2 || node.Nodes.Count != 1 || node.Nodes[0].Tag != null) return;
        node.Nodes.Clear();
        try { foreach (var e in _fbFs.ListDir(t[0])) node.Nodes.Add(FbNode(e.Name, e.Inode, e.FileType)); }
        catch (Exception ex) { _fbStat.Text = node.Name + ": " + ex.Message; }
    }

    private void FbFind(string what)
    {
        if (_fbFs == null || what.Length == 0) return;
        var todo = new Queue<TreeNode>();
        todo.Enqueue(_fbTree.Nodes[0]);
        int seen = 0;
        while (todo.Count > 0 && seen++ < 20000)
        {
            var n = todo.Dequeue();
            if (n.Parent != null && n.Name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _fbTree.SelectedNode = n;
                n.EnsureVisible();
                _fbStat.Text = "Found: " + n.FullPath.Replace("📁 ", "");
                return;
            }
            FbFill(n);
            foreach (TreeNode c in n.Nodes) if (c.Tag != null) todo.Enqueue(c);
        }
        _fbStat.Text = "Not found: " + what;
    }

    private void FbExtract(TreeNode node)
    {
        if (_fbFs == null || node.Tag is not long[] t) return;
        string dest;
        if (t[1] == 2)
        {
            using var dlg = new FolderBrowserDialog { Description = "Extract '" + node.Name + "' into folder" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            dest = Path.Combine(dlg.SelectedPath, node.Parent == null ? Bs.Safe(_fbPart.Name) : string.Join("_", node.Name.Split(Path.GetInvalidFileNameChars())));
        }
        else
        {
            using var dlg = new SaveFileDialog { FileName = node.Name, Title = "Extract file" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            dest = dlg.FileName;
        }
        try
        {
            int n = FbWrite(t[0], dest);
            _fbStat.Text = $"Extracted {n} file(s) -> {dest}";
            BsOpenFolder(t[1] == 2 ? dest : Path.GetDirectoryName(dest));
        }
        catch (Exception ex) { BsError("Extract failed:\n" + ex.Message); }
    }

    private int FbWrite(long ino, string dest)
    {
        var raw = _fbFs.Inode(ino);
        if (ExtFs.IsReg(raw)) { File.WriteAllBytes(dest, _fbFs.ReadFile(raw)); return 1; }
        if (!ExtFs.IsDir(raw)) return 0;
        Directory.CreateDirectory(dest);
        int n = 0;
        // an entry name is one name: a separator in it must not lead out of the folder
        foreach (var e in _fbFs.ListDir(ino)) n += FbWrite(e.Inode, Path.Combine(dest, string.Join("_", e.Name.Split(Path.GetInvalidFileNameChars()))));
        return n;
    }

    private void FbClose()
    {
        _fbFs = null;
        _fbPart = null;
        _fbFh?.Dispose();
        _fbFh = null;
        if (_fbTree == null) return;
        _fbTree.Nodes.Clear();
        _fbTree.Parent.Visible = false;
    }

    // ---------------------------------------------------------- RPMB / OP-TEE repair
    private Panel BuildRpmbRepair()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(12, 6, 12, 8) };
        var col = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Bg };
        col.Controls.Add(new Label { Text = "RPMB / OP-TEE REPAIR", AutoSize = true, ForeColor = Theme.Accent, Font = Theme.H3, Margin = new Padding(0, 0, 0, 4) });
        col.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(980, 0), ForeColor = Theme.Muted, Font = Theme.UI, Margin = new Padding(0, 0, 0, 10),
            Text = "A cloned eMMC carries the old board's OP-TEE secure storage. OP-TEE keys its RPMB state to the chip, so on the new chip it "
                 + "refuses to start (no picture, stuck logo, DRM apps fail). Load the dump, keep the OP-TEE partition ticked and REPAIR: "
                 + "a NEW file is written with that partition cleared - the original dump is never changed." });
        _rpPath = NfPathBox();
        col.Controls.Add(NfFileRow("eMMC dump:", _rpPath, RpBrowse));
        _rpInfo = NfInfoLabel("Not loaded.");
        col.Controls.Add(_rpInfo);
        _rpShowAll = new CheckBox { Text = "Show all partitions", AutoSize = true, ForeColor = Theme.Fg, BackColor = Theme.Bg, Font = Theme.UI, Margin = new Padding(0, 6, 0, 4) };
        _rpShowAll.CheckedChanged += (_, _) => RpFill();
        col.Controls.Add(_rpShowAll);

        _rpList = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, MultiSelect = false,
                                 HideSelection = false, BackColor = Theme.Surface, ForeColor = Theme.Fg, BorderStyle = BorderStyle.None, Font = Theme.UI };
        foreach (var (h, w) in new[] { ("Partition", 200), ("Offset", 140), ("Size", 110), ("Content", 400) }) _rpList.Columns.Add(h, w);
        ListStyle.Apply(_rpList, "No dump loaded.\nOpen a dump to find its OP-TEE partition.", 30);
        BsHeaderFill.Attach(_rpList, Theme.WellHead);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 80, BackColor = Theme.Bg, Padding = new Padding(0, 8, 0, 0) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = false, BackColor = Theme.Bg };
        _rpRepair = MakeButton("REPAIR → new file…", "primary", 200);
        _rpStop = MakeButton("Stop", "error", 80);
        _rpRepair.Click += (_, _) => RpRepair();
        _rpStop.Click += (_, _) => _rpCancel = true;
        actions.Controls.AddRange(new Control[] { _rpRepair, _rpStop });
        _rpBar = new FlatBar { Dock = DockStyle.Top, Height = 8, Maximum = 1000 };
        _rpStatus = new Label { Dock = DockStyle.Top, Height = 26, ForeColor = Theme.Muted, Font = Theme.UI, Padding = new Padding(0, 6, 0, 0), AutoEllipsis = true, Text = "Load a dump." };
        bottom.Controls.Add(_rpStatus);
        bottom.Controls.Add(_rpBar);
        bottom.Controls.Add(actions);

        panel.Controls.Add(_rpList);
        panel.Controls.Add(col);
        panel.Controls.Add(bottom);
        RpSetBusy(false);
        return panel;
    }

    private void RpSetBusy(bool busy)
    {
        _rpBusy = busy;
        if (busy) _rpCancel = false;
        _rpRepair.Enabled = !busy && _rpImg != null;
        _rpStop.Enabled = busy;
        if (!busy) _rpBar.Value = 0;
    }

    private void RpSay(string text, Color color) { _rpStatus.Text = text; _rpStatus.ForeColor = color; }

    private void RpBrowse()
    {
        if (_rpBusy) return;
        using var dlg = new OpenFileDialog { Title = "eMMC dump", Filter = "Disk images|*.bin;*.img;*.raw;*.dump;*.emmc;*.mmc;*.dd|All files|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string path = dlg.FileName;
        _rpPath.Text = path;
        _rpImg = null;
        _rpOptee = new List<BsPart>();
        RpFill();
        _rpInfo.Text = "Reading the partition table...";
        _rpInfo.ForeColor = Theme.Info;
        RpSetBusy(true);
        Task.Run(() => new EmmcImage(path).Load(false, null, () => _rpCancel, (_, txt) => Ui(() => _rpInfo.Text = txt)))
            .ContinueWith(t => Ui(() =>
            {
                RpSetBusy(false);
                if (t.IsFaulted)
                {
                    _rpInfo.Text = t.Exception.GetBaseException().Message.Split('\n')[0];
                    _rpInfo.ForeColor = Theme.Error;
                    RpSay("That dump could not be read.", Theme.Error);
                    return;
                }
                _rpImg = t.Result;
                _rpOptee = RpmbRepair.Find(_rpImg);
                _rpInfo.Text = $"{Path.GetFileName(_rpImg.Path)}   ·   {Bs.Human(_rpImg.FileSize)}   ·   {_rpImg.Scheme}   ·   {_rpImg.Partitions.Count} partitions";
                _rpInfo.ForeColor = Theme.Success;
                RpSetBusy(false);
                RpFill();
                RpSay(_rpOptee.Count > 0 ? "OP-TEE partition found: " + string.Join(", ", _rpOptee.Select(p => p.Name)) + ". Press REPAIR."
                                         : "No OP-TEE partition in this dump. Tick 'Show all partitions' to pick one by hand.",
                      _rpOptee.Count > 0 ? Theme.Success : Theme.Warning);
            }));
    }

    private void RpFill()
    {
        _rpList.BeginUpdate();
        _rpList.Items.Clear();
        foreach (var p in _rpImg?.Partitions ?? new List<BsPart>())
        {
            bool tee = _rpOptee.Contains(p);
            if (!tee && !_rpShowAll.Checked) continue;
            var it = new ListViewItem(new[] { p.Name, "0x" + Bs.Hex(p.Offset), Bs.Human(p.Size), p.Content ?? "" }) { Tag = p, Checked = tee };
            if (tee) it.Font = Theme.UIBold;
            _rpList.Items.Add(it);
        }
        _rpList.EndUpdate();
    }

    private void RpRepair()
    {
        if (_rpBusy || _rpImg == null) return;
        var parts = _rpList.CheckedItems.Cast<ListViewItem>().Select(i => (BsPart)i.Tag).ToList();
        if (parts.Count == 0) { RpSay("Tick the partition(s) to clear.", Theme.Warning); return; }
        var img = _rpImg;
        using var dlg = new SaveFileDialog
        {
            Title = "Save the repaired dump as (a NEW file)",
            InitialDirectory = Path.GetDirectoryName(img.Path),
            FileName = Path.GetFileNameWithoutExtension(img.Path) + "_rpmb_fixed" + Path.GetExtension(img.Path),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string outPath = dlg.FileName;
        RpSetBusy(true);
        Task.Run(() => RpmbRepair.Repair(img, outPath, parts, m => Ui(() => RpSay(m, Theme.Info)),
                                         (d, t) => Ui(() => _rpBar.Value = (int)(d * 1000 / Math.Max(t, 1))), () => _rpCancel))
            .ContinueWith(t => Ui(() =>
            {
                RpSetBusy(false);
                if (t.IsFaulted) { RpSay(t.Exception.GetBaseException().Message.Split('\n')[0], Theme.Error); return; }
                RpSay("Cleared " + string.Join(", ", t.Result.Cleared) + " -> " + t.Result.OutPath + ". Write this file to the new eMMC.", Theme.Success);
                LogOk("RPMB repair: cleared " + string.Join(", ", t.Result.Cleared) + " in " + Path.GetFileName(t.Result.OutPath));
            }));
    }
}
