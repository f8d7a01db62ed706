using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text.Json.Nodes;
using SmartClone.App;
using SmartClone.WebOs;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

[Collection("server")]
public class WebOsUsbJobTests : IDisposable
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wsusb_" + Guid.NewGuid().ToString("N"))).FullName;
    readonly WebOsTests _pak = new();

    public void Dispose() { _pak.Dispose(); Directory.Delete(_dir, true); }

    string Put(string rel, string text)
    {
        string p = Path.Combine(_dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, text);
        return p;
    }

    string Picture(string rel, Color c, ImageFormat fmt)
    {
        string p = Path.Combine(_dir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        using var bmp = new Bitmap(100, 100);
        using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); using var b = new SolidBrush(c); g.FillRectangle(b, 40, 40, 20, 20); }
        bmp.Save(p, fmt);
        return p;
    }

    // Answers the program's dialogs while it waits on them: folder pickers and file dialogs get the next
    // path in turn; every other window (message boxes, guides) is closed, which answers "No".
    static void Answering(MainForm main, Action act, params string[] paths)
    {
        var q = new Queue<string>(paths);
        var given = new Dictionary<Form, string>();
        var cut = new List<string>();
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(x => x != main && x.Visible).ToArray())
            {
                var owner = f.GetType().GetField("owner", Any | BindingFlags.DeclaredOnly)?.GetValue(f) as CommonDialog;
                if (owner == null) { if (!ButtonsFit(f)) cut.Add(f.Text); f.DialogResult = DialogResult.No; f.Close(); continue; }
                if (!given.TryGetValue(f, out var path)) given[f] = path = q.Dequeue();
                if (owner is FolderBrowserDialog fb) { fb.SelectedPath = path; f.DialogResult = DialogResult.OK; }
                else
                {
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(owner)).Text = path;
                    ((Button)typeof(FileDialog).GetField("openSaveButton", Any).GetValue(owner)).PerformClick();
                }
            }
        };
        t.Start();
        try { act(); Assert.True(Until(() => q.Count == 0 && Application.OpenForms.Cast<Form>().All(x => x == main || !x.Visible)), string.Join(",", Application.OpenForms.Cast<Form>().Select(x => x.Text + x.Visible))); Assert.Empty(cut); }
        finally { t.Stop(); t.Dispose(); }
    }

    static void ClickTile(MainForm f, string name)
    {
        var tile = Get<FlowLayoutPanel>(f, "_wsGallery").Controls.Cast<WsTile>().First(x => x.Controls.Cast<Control>().Any(c => c.Text == name));
        Call(tile.Controls[1], "OnClick", EventArgs.Empty);
    }

    [Fact]
    public void WebOsStudioOpensEditsEveryTabAndRepacks()
    {
        string pakPath = (string)Call(_pak, "MakePak"), custom = Picture("custom.png", Color.Blue, ImageFormat.Png), outPak = Path.Combine(_dir, "out.pak");
        using var f = Open();
        Call(f, "ShowPage", "WEBOS STUDIO");
        var boards = Get<ComboBox>(f, "_webBoardBox");
        Assert.Equal(2, boards.Items.Count);
        boards.SelectedIndex = 1;                                            // board profile: UHD (V-by-One)
        Assert.Equal("uhd", Get<BoardProfile>(f, "_webBoard").Kind);
        Call(f, "WsOpenPak", pakPath);
        Assert.True(Until(() => Get<string>(f, "_webRoot") != null && !Get<bool>(f, "_webBusy")), Get<RichTextBox>(f, "_webLog").Text);
        string root = Get<string>(f, "_webRoot");
        Assert.Contains("Model: modelName=43UK6200", Get<RichTextBox>(f, "_webLog").Text);

        // Logo tab gallery: the preset tile, then a custom image through the file dialog → the firmware's logo
        Answering(f, () => ClickTile(f, "BRASALIA"));
        Answering(f, () => ClickTile(f, "＋ Custom image…"), custom);
        Assert.Contains("Both logos updated from: custom.png", Get<RichTextBox>(f, "_webLog").Text);
        Assert.NotNull(Get<PictureBox[]>(f, "_wsPrev")[0].Image);

        // Display tab: the UHD panel shows its division; change it and the PWM
        Call(f, "WsShowTab", 1);
        Assert.True(Get<FlowLayoutPanel>(f, "_wsUhd").Visible);
        Assert.Equal("2", Get<ComboBox>(f, "_webDiv").SelectedItem);
        Get<ComboBox>(f, "_webDiv").SelectedItem = "4";
        Get<TextBox>(f, "_webPwm").Text = "1000";
        Call(f, "WsPwmStep", 1);
        Call(f, "WsApplyDisplay");
        Assert.Equal("Applied (UHD): division=4  pwm=1100", Get<Label>(f, "_wsDispStatus").Text);

        // Brand info tab
        Call(f, "WsShowTab", 2);
        Assert.Equal("LG", Get<TextBox>(f, "_webBrand").Text);
        Get<TextBox>(f, "_webBrand").Text = Get<TextBox>(f, "_webMaker").Text = "BRASALIA";
        Get<TextBox>(f, "_webIr").Text = "4";
        Call(f, "WsApplyBranding");
        Assert.StartsWith("Applied: brand=BRASALIA", Get<Label>(f, "_wsBrandStatus").Text);

        // Files tab: pick a text file in the tree, edit, save; an image is shown read-only
        Call(f, "WsShowTab", 3);
        var tree = Get<TreeView>(f, "_webTree");
        var conf = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "conf");
        tree.SelectedNode = conf.Nodes.Cast<TreeNode>().First(n => n.Text == "homemenu_logo.png");
        Assert.True(Get<TextBox>(f, "_wsFileText").ReadOnly);
        tree.SelectedNode = conf.Nodes.Cast<TreeNode>().First(n => n.Text == "ui_homemenu_style.json");
        Assert.Equal(Path.Combine("conf", "ui_homemenu_style.json"), Get<Label>(f, "_wsFileLbl").Text);
        var text = Get<TextBox>(f, "_wsFileText");
        text.Text = text.Text.Replace("}", ", \"note\": \"edited\"}");
        Call(f, "WsSaveFile");
        string latin = Path.Combine(root, "conf", "latin1.txt");                 // not UTF-8: saved back in Latin-1
        File.WriteAllBytes(latin, new byte[] { 0x53, 0x65, 0xF1, 0x61, 0x6C });
        Call(f, "WsOnFileSelect", new TreeNode { Tag = latin });
        text.Text += "!";
        Call(f, "WsSaveFile");
        Assert.Equal(new byte[] { 0x53, 0x65, 0xF1, 0x61, 0x6C, 0x21 }, File.ReadAllBytes(latin));

        // repack and save through the save dialog, then reopen the result
        Answering(f, () => { Call(f, "WsRepackAs"); Assert.True(Until(() => File.Exists(outPak) && !Get<bool>(f, "_webBusy"), 30000)); }, outPak);
        Assert.Contains("CRC: VALID", Get<RichTextBox>(f, "_webLog").Text);
        var again = PakImage.Open(outPak);
        string r2 = again.Extract(Path.Combine(_dir, "re"), PakImage.TryFindTool("unsquashfs", ""), _ => { });
        var panel = PyJson.Read(PakFiles.Find(r2, "conf/panel_panelOutput.json"));
        Assert.Equal("4 1100", panel["divisionOption"].PyStr() + " " + panel["pwmConfiguration"]["pwmFrequency"].PyStr());
        var ti = PyJson.Read(PakFiles.Find(r2, "conf/TVModelInfo.json"));
        Assert.Equal("BRASALIA BRASALIA 4", ti["TVBrandName"].PyStr() + " " + ti["TVManufacturer"].PyStr() + " " + ti["NecIRCustomCode"].PyStr());
        Assert.Equal("edited", PyJson.Read(PakFiles.Find(r2, "conf/ui_homemenu_style.json"))["note"].PyStr());
        var px = Rgba.Load(PakFiles.Find(r2, "conf/homemenu_logo.png"));
        Assert.Equal((60, 30, (byte)0), (px.W, px.H, px.Px[3]));            // fitted to the firmware's size, background cut
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, px.Px.Skip((15 * 60 + 30) * 4).Take(4));

        // a panel file that doesn't parse is left as it is
        string pf = PakFiles.Find(root, "conf/panel_panelOutput.json");
        File.WriteAllText(pf, "{ broken");
        Call(f, "WsLoadDisplay");
        Answering(f, () => Call(f, "WsApplyDisplay"));
        Assert.Equal("{ broken", File.ReadAllText(pf));
    }

    [Fact]
    public void WebOsSettingsKeepToolPathsAndBlankAutoDetects()
    {
        using var f = Open();
        string fake = Put("bin/unsquashfs", "");
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Settings — tool paths" && x.Visible);
            if (dlg == null) return;
            t.Stop();
            var boxes = dlg.Controls.OfType<TextBox>().ToArray();
            boxes[0].Text = ""; boxes[1].Text = fake;
            Call(dlg.Controls.OfType<ToolButton>().First(b => b.Text == "Save"), "OnClick", EventArgs.Empty);
        };
        t.Start();
        Call(f, "WsOpenSettings");
        t.Dispose();
        Assert.Equal(fake, Get<Settings>(f, "_settings").Get("webos_unsquashfs", ""));
        Assert.Equal(fake, Get<string>(f, "_wsUnsq"));
        Assert.Equal(PakImage.TryFindTool("mksquashfs", ""), Get<string>(f, "_wsMks"));     // blank = auto-detect
        Assert.NotEqual("", Get<string>(f, "_wsMks"));
    }

    [Fact]
    public void UsbLabBuildsTheBoardWithAnotherPanelRemoteAndLogo()
    {
        string lib = Path.Combine(_dir, "lib"), usb = Directory.CreateDirectory(Path.Combine(_dir, "usb")).FullName;
        Put("lib/Realtek_G00gle_2k20/RT_tvconfig/Panel/panel.ini", "board panel");
        Put("lib/Realtek_G00gle_2k20/RT_tvconfig/IR/ir.ini", "board ir");
        Picture("lib/Realtek_G00gle_2k20/RT_tvconfig/bootlogo.jpg", Color.Red, ImageFormat.Jpeg);
        Put("lib/panels/BOE 43/x_tvconfig/Panel/panel.ini", "boe panel");
        Put("lib/remotes/Smart/IR/ir.ini", "smart ir");
        string logo = Picture("new.jpg", Color.Green, ImageFormat.Jpeg);
        using var f = Open();
        Call(f, "ShowPage", "USB LAB");
        Get<TextBox>(f, "_usbLib").Text = lib;
        Call(f, "UsbReload");
        Assert.Equal("1 board(s) · 1 panel(s) · 1 remote(s) found.", Get<Label>(f, "_usbStatus").Text);
        Assert.Equal("REALTEK GOOGLE 2K20", Get<Dictionary<string, ToolButton>>(f, "_usbBoardTabs")["Realtek_G00gle_2k20"].Text);
        Assert.NotNull(Get<PictureBox>(f, "_usbLogo").Image);
        Get<ComboBox>(f, "_usbPanel").SelectedItem = "BOE 43";
        Get<ComboBox>(f, "_usbRemote").SelectedItem = "Smart";
        Answering(f, () => Call(f, "UsbPickLogo"), logo);
        Assert.Equal("new logo: new.jpg", Get<Label>(f, "_usbLogoName").Text);
        Answering(f, () => { Call(f, "UsbBuild"); Assert.True(Until(() => Get<ToolButton>(f, "_usbBuildBtn").Enabled)); }, usb);
        string o = Path.Combine(usb, "RT_tvconfig");
        Assert.StartsWith("Done — tvconfig written to:", Get<Label>(f, "_usbStatus").Text);
        Assert.Equal("boe panel|smart ir", File.ReadAllText(Path.Combine(o, "Panel", "panel.ini")) + "|" + File.ReadAllText(Path.Combine(o, "IR", "ir.ini")));
        Assert.Equal(File.ReadAllBytes(logo), File.ReadAllBytes(Path.Combine(o, "bootlogo.jpg")));
    }

    [Fact]
    public void OnePlusWritesTickedSetsWithTheMirrorFixAndSkipsSetsItCannotFix()
    {
        const string ini = "MIRROR_OSD = False  # osd\nMIRROR_VIDEO = False\nMIRROR_OSD_TYPE = 0\nMIRROR_VIDEO_TYPE = 0\nPMIC_FILE = pm.bin\n";
        Put("tv/LoadData/6683_DATA_32A/panel/Customer_1.ini", ini);
        Put("tv/LoadData/6683_DATA_32A/panel/skyworth_panel.ini", "m_pPanelName = \"HV320\";\nm_wPanelWidth = 1366\nm_wPanelHeight = 768\n");
        Put("tv/LoadData/6683_DATA_32A/aq/a.bin", "aq");
        Put("tv/LoadData/6683_DATA_43B/panel/Customer_1.ini", "MIRROR_OSD = True\nMIRROR_OSD_TYPE = 3\n");
        Put("tv/LoadData/6683_DATA_43B/aq/a.bin", "aq");
        string usb = Directory.CreateDirectory(Path.Combine(_dir, "usb")).FullName;
        using var f = Open();
        Call(f, "ShowPage", "USB LAB");
        Call(f, "UsbSelectMain", "oneplus");
        Get<TextBox>(f, "_opLib").Text = Path.Combine(_dir, "tv");
        Call(f, "OpScan");
        var list = Get<ListView>(f, "_opList");
        Assert.Equal(new[] { "6683_DATA_32A HV320 1366×768 pm.bin Off #1", "6683_DATA_43B ? ? — Both #1" },
            list.Items.Cast<ListViewItem>().Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).OrderBy(s => s));
        foreach (ListViewItem i in list.Items) i.Checked = true;
        Get<ComboBox>(f, "_opMirror").SelectedIndex = 3;                         // L↔R
        Answering(f, () => { Call(f, "OpWrite"); Assert.True(Until(() => Get<ToolButton>(f, "_opWriteBtn").Enabled)); }, usb);
        Assert.EndsWith("(1 skipped)", Get<Label>(f, "_opStatus").Text);
        Assert.Equal("MIRROR_OSD = True # osd\nMIRROR_VIDEO = True\nMIRROR_OSD_TYPE = 1\nMIRROR_VIDEO_TYPE = 1\nPMIC_FILE = pm.bin\n",
            File.ReadAllText(Path.Combine(usb, "LoadData", "6683_DATA_32A", "panel", "Customer_1.ini")).Replace("\r", ""));
        Assert.True(File.Exists(Path.Combine(usb, "LoadData", "6683_DATA_32A", "aq", "a.bin")));
        Assert.False(Directory.Exists(Path.Combine(usb, "LoadData", "6683_DATA_43B")));
    }

    [Fact]
    public void RealmeWritesAValidProjectIdPickedFromTheList()
    {
        string list = Put("ids.csv", "# brand,id\nRealme 32 HD,96_RM_32HD-HV320\nbad row,not an id\n"), usb = Directory.CreateDirectory(Path.Combine(_dir, "usb")).FullName;
        using var f = Open();
        Call(f, "ShowPage", "USB LAB");
        Call(f, "UsbSelectMain", "realme");
        Get<TextBox>(f, "_rmId").Text = "96 RM";
        Assert.Equal("✗ not a valid Project ID format", Get<Label>(f, "_rmValid").Text);
        Call(f, "RmWrite");                                                       // refused before any dialog
        Assert.Equal("Type or pick a valid Project ID first.", Get<Label>(f, "_rmStatus").Text);
        Answering(f, () => Call(f, "RmLoadList"), list);
        var lv = Get<ListView>(f, "_rmList");
        Assert.Equal(2, lv.Items.Count);
        lv.Items[1].Selected = true;
        Call(f, "RmPick");
        Assert.Equal("96 RM", Get<TextBox>(f, "_rmId").Text);                    // an invalid row is not taken
        lv.Items[1].Selected = false;
        lv.Items[0].Selected = true;
        Call(f, "RmPick");
        Assert.Equal("✓ valid", Get<Label>(f, "_rmValid").Text);
        Answering(f, () => Call(f, "RmWrite"), usb);
        Assert.Equal("[product]\r\nproject_id=\"96_RM_32HD-HV320\";\r\n", File.ReadAllText(Path.Combine(usb, "CH_SYSTEM_KEYS", "PROJECT", "project_id.ini")));
    }

    [Fact]
    public void ADamagedPakIsNotOpenedAndUsbLabNeedsItsLibrary()
    {
        string pak = (string)Call(_pak, "MakePak");
        var b = File.ReadAllBytes(pak);
        b[b.Length / 2] ^= 1;
        File.WriteAllBytes(pak, b);
        using var f = Open();
        Answering(f, () => { Call(f, "WsOpenPak", pak); Assert.True(Until(() => !Get<bool>(f, "_webBusy"))); });
        Assert.Contains("ERROR: fw.pak: CRC mismatch", Get<RichTextBox>(f, "_webLog").Text);
        Assert.Null(Get<string>(f, "_webRoot"));
        Get<TextBox>(f, "_usbLib").Text = Path.Combine(_dir, "none");
        Call(f, "UsbReload");
        Assert.Equal("Library folder not found — set it above.", Get<Label>(f, "_usbStatus").Text);
        Call(f, "UsbBuild");                                                      // no board: refused before any dialog
        Assert.Equal("Pick a board tab first.", Get<Label>(f, "_usbStatus").Text);
    }
}
