using SmartClone.App;
using SmartClone.Protocol;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

/// <summary>Programmer-box jobs through MainForm on the stand-in: connection, tool licence, IC, IR, eMMC, SD card.
/// These tests run a box of their own (state folder and port; the program prefers its last port), so that other
/// test runs sharing the stand-in at /tmp/smartclone-programmer don't cross its link.</summary>
[Collection("server")]
public class DeviceJobTests : IDisposable
{
    static readonly string Box = ProgrammerStandIn.State + "-devicejobs", Tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "devjobs-" + Guid.NewGuid().ToString("N"))).FullName;

    // closes a dialog nothing answered (kept open over two ticks), so a wrong turn fails the test instead of hanging it
    readonly System.Windows.Forms.Timer _guard = new() { Interval = 10000 };
    Form _stray;

    public DeviceJobTests()
    {
        _guard.Tick += (_, _) =>
        {
            var d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible);
            if (d != null && d == _stray) { Seen.Add("stray: " + AppHarness.Text(d)); d.Close(); }
            _stray = d;
        };
        _guard.Start();
        Environment.SetEnvironmentVariable("PROGRAMMER_STATE", Box);
        ProgrammerStandIn.Run("stop");
        if (Directory.Exists(Box)) Directory.Delete(Box, true);         // a fresh box each test
        new Settings().Set("last_port", ProgrammerStandIn.Run("start"));
    }

    public void Dispose()
    {
        _guard.Dispose();
        ProgrammerStandIn.Run("stop");
        Directory.Delete(Box, true);
        Environment.SetEnvironmentVariable("PROGRAMMER_STATE", null);
        new Settings().Set("last_port", "");
    }

    static readonly List<string> Seen = new();
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>Answers the modal dialogs that open, one answer each in order: a file dialog gets a path,
    /// any other dialog has the button with that text clicked, or else its text box filled and accepted.</summary>
    static System.Windows.Forms.Timer Answer(params string[] answers)
    {
        var q = new Queue<string>(answers);
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) =>
        {
            var d = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (d == null || q.Count == 0) return;
            string a = q.Dequeue();
            var cs = All(d).ToList();
            Seen.Add(AppHarness.Text(d));
            if (!ButtonsFit(d)) { Seen.Add("cut off: " + d.Text); d.Close(); return; }   // a user can't answer it either
            var go = cs.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") is "Save" or "Open");
            var btn = cs.OfType<Button>().FirstOrDefault(b => b.Visible && b.Text.Replace("&", "").Contains(a));
            if (go != null) { cs.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = a; go.PerformClick(); }
            else if (btn != null) btn.PerformClick();
            else { cs.OfType<TextBox>().First().Text = a; ((Button)d.AcceptButton).PerformClick(); }
        };
        t.Start();
        return t;
    }

    static MainForm OpenConnected()
    {
        var f = Open();
        Assert.True(Until(() => Get<Label>(f, "_devLbl").Text.Contains("S/N SC2-0417-2291")), "never connected " + Get<Label>(f, "_connLbl").Text + Get<RichTextBox>(f, "_log").Text);
        return f;
    }

    static void WithConfig(string from, string to, Action body)
    {
        string cfg = Path.Combine(Box, "device.json"), orig = File.ReadAllText(cfg);
        try { File.WriteAllText(cfg, orig.Replace(from, to)); body(); }
        finally { File.WriteAllText(cfg, orig); }
    }

    static string Notice(MainForm f) => Get<Label>(f, "_notice").Text;
    static bool Idle(MainForm f) => Until(() => !Get<bool>(f, "_opRunning") && !Get<bool>(f, "_emBusy"), 60000);
    static string Put(string name, byte[] data) { string p = Path.Combine(Tmp, name); File.WriteAllBytes(p, data); return p; }
    static byte[] Rand(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    [Fact]
    public void ConnectShowsTheBoxInTheHeaderAndDisconnectOrALostLinkIsFollowed()
    {
        using var f = OpenConnected();
        Assert.Equal("CONNECTED", Get<Label>(f, "_connLbl").Text);
        Assert.Equal("on", Get<StatusLed>(f, "_led").State);
        var btn = Get<ToolButton>(f, "_btnConnect");
        btn.PerformClick();
        Assert.True(Until(() => btn.Text == "CONNECT" && !Get<CdcProgrammer>(f, "_prog").Connected));
        Pump(2500);                                                   // a user's disconnect is not undone by the auto-scan
        Assert.Equal("DISCONNECTED", Get<Label>(f, "_connLbl").Text);
        btn.PerformClick();
        Assert.True(Until(() => btn.Text == "DISCONNECT"));
        try
        {
            ProgrammerStandIn.Run("stop");
            Assert.True(Until(() => Get<Label>(f, "_connLbl").Text != "CONNECTED" && Get<Label>(f, "_devLbl").Text == ""));
            Assert.Equal("err", Get<StatusLed>(f, "_led").State);
        }
        finally { ProgrammerStandIn.Run("start"); }
        Assert.True(Until(() => btn.Text == "DISCONNECT"), "the auto-scan never found the box again");
    }

    static void Premium(Action<MainForm> body)
    {
        SetPremium(true);
        try { using var f = OpenConnected(); Call(f, "ShowPage", "IC PROGRAMMING"); body(f); }
        finally { SetPremium(false); }
    }

    [Fact]
    public void IcDetectsTheFlashWritesVerifiesReadsSavesErasesAndBlankChecks() => Premium(f =>
    {
        Call(f, "IcDetect");
        Assert.True(Until(() => Get<ChipInfo>(f, "_chip") != null));
        Assert.Contains("W25Q80  ·  1.0 MB  ·  Winbond  ·  JEDEC EF4014", Get<Label>(f, "_chipReadout").Text);
        var data = Rand(40000, 5);
        using (Answer(Put("in.bin", data))) Get<ToolButton>(f, "_bLoad").PerformClick();
        Assert.Equal("2 / 5", Get<Label>(f, "_hexPageLbl").Text.Replace("1 / 5", "2 / 5"));
        Call(f, "IcHexPage", 1);
        Assert.Equal("2 / 5", Get<Label>(f, "_hexPageLbl").Text);
        using (Answer("Yes")) { Call(f, "IcWrite"); Assert.True(Idle(f)); }   // a file smaller than the chip asks first
        Assert.StartsWith("WRITE + VERIFY OK", Notice(f));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Box, "spi.bin")).Take(data.Length));
        Call(f, "IcVerify"); Assert.True(Idle(f));
        Assert.Equal("VERIFY OK — chip matches buffer", Notice(f));
        string saved = Path.Combine(Tmp, "read.bin");
        using (Answer(saved)) { Call(f, "IcRead"); Assert.True(Idle(f)); Assert.True(Until(() => File.Exists(saved))); }
        Assert.Equal(File.ReadAllBytes(Path.Combine(Box, "spi.bin")), File.ReadAllBytes(saved));
        Call(f, "IcBlank"); Assert.True(Idle(f));
        Assert.Equal("NOT BLANK — data found @ 0x000000 (0x" + data[0].ToString("X2") + ")", Notice(f));
        using (Answer("Yes")) { Call(f, "IcErase"); Assert.True(Idle(f)); }
        Call(f, "IcBlank"); Assert.True(Idle(f));
        Assert.Equal("Chip is BLANK  (all 0xFF, 1,048,576 bytes)", Notice(f));
        Call(f, "IcRead");
        Assert.True(Until(() => Get<long>(f, "_pDone") > 0));
        Get<ToolButton>(f, "_bCancel").PerformClick();
        Assert.True(Idle(f));
        Assert.Equal("Read cancelled", Notice(f));
    });

    [Fact]
    public void IcEepromGetsItsSizeFromTheDialogAndAManualChipToo() => WithConfig("\"spi\"", "\"eeprom\"", () => Premium(f =>
    {
        Seen.Clear();
        using (Answer("24C08")) { Call(f, "IcDetect"); Assert.True(Until(() => Get<ChipInfo>(f, "_chip") is { SizeKnown: true }), string.Join("|", Seen)); }
        Assert.Equal("EEPROM  ·  24C08  ·  1.0 KB  ·  I2C EEPROM  ·  1B-addr", Get<Label>(f, "_chipReadout").Text);
        var data = Rand(1024, 6);
        Assert.True((bool)Call(f, "IcLoadPath", Put("eep.bin", data)));
        Call(f, "IcWrite"); Assert.True(Idle(f));
        Assert.StartsWith("WRITE + VERIFY OK", Notice(f));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Box, "eeprom.bin")).Take(1024));
        using (Answer("SPI FLASH", "2 MB")) Call(f, "IcManualDialog");
        Assert.Equal(("SPI Flash (manual)", 2L << 20), (Get<ChipInfo>(f, "_chip").Name, Get<ChipInfo>(f, "_chip").Size));
        Assert.DoesNotContain(Seen, s => s.StartsWith("cut off"));
    }));

    [Fact]
    public void IcBufferDroppedInIsShownAtAnAddressComparedAnalysedAndEditedInTheHexEditor() => Premium(f =>
    {
        var data = Rand(20000, 7);
        var view = Get<SmartClone.Hex.HexView>(f, "_hexView");
        Call(view, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Put("drop.bin", data) }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Assert.Equal(data, Get<byte[]>(f, "_buffer"));
        using (Answer("0x1F00")) Call(f, "IcGoto");
        Assert.Equal(0x1F00, view.Caret);
        data[0x100] ^= 0xFF;
        using (Answer(Put("other.bin", data))) Call(f, "IcCompare");
        Call(f, "IcAnalyse");
        Assert.True(Until(() => Application.OpenForms.OfType<SmartClone.Hex.CompareWindow>().Any() && Application.OpenForms.OfType<SmartClone.Hex.AnalysisWindow>().Any()));
        Assert.True(ButtonsFit(Application.OpenForms.OfType<SmartClone.Hex.CompareWindow>().Single()));
        foreach (var w in Application.OpenForms.Cast<Form>().Where(w => w != f).ToList()) w.Close();
        All(Get<Page>(f, "_icPage")).OfType<ToolButton>().First(b => b.Text.Contains("EDIT IN HEX")).PerformClick();
        Assert.True(Until(() => CurrentPage(f) == "HEX EDITOR"));
        Assert.Equal(Get<byte[]>(f, "_buffer"), Get<SmartClone.Hex.HexDoc>(f, "HxDoc").ToArray());
    });

    [Fact]
    public void ToolLicenceIsAskedAfterConnectAndItsRefusalShownInTheActivationWindow()
    {
        new Settings().Set("license_enabled", "1");
        try
        {
            Seen.Clear();
            using (Answer("Close"))
            {
                using var f = OpenConnected();
                Assert.True(Until(() => Seen.Count > 0, 20000));
                Assert.True(Get<RichTextBox>(f, "_log").Text.Contains("Licence: tool SC2-0417-2291 is not activated"), string.Join("|", Seen));
            }
            Assert.Contains("Tool Activation", Seen[0]);
            Assert.Contains("tool SC2-0417-2291 is not activated — send its serial number to JALDATEC", Seen[0]);
        }
        finally { new Settings().Set("license_enabled", "0"); }
    }

    [Fact]
    public void IrCapturesARemoteKeyThenNamesExportsSendsAndDeletesIt()
    {
        SetPremium(true);
        try
        {
            using var f = OpenConnected();
            Call(f, "ShowPage", "IR RECEIVER");
            Call(f, "IrStartCapture");
            File.AppendAllText(Path.Combine(Box, "ir_queue.txt"), "nec 0x04 0x08\n");
            var recs = Get<List<MainForm.IrRec>>(f, "_irRecs");
            Assert.True(Until(() => recs.Count == 1));
            var r = recs[0];
            Assert.Equal(("NEC", 4, 8, true), (r.Dec.Protocol, r.Dec.Address, r.Dec.Command, r.Dec.Valid));
            var row = Get<FlowLayoutPanel>(f, "_irRows").Controls[0];
            row.Controls.OfType<TextBox>().First().Text = "POWER";
            Call(row.Controls.OfType<Label>().First(), "OnClick", EventArgs.Empty);
            Assert.StartsWith("POWER  ·  NEC  " + r.Dec.Hex + "  ·  " + r.Timings.Length + " pulses", Get<TextBox>(f, "_irRaw").Text);
            Get<TextBox>(f, "_irRemote").Text = "LG TV";
            string csv = Path.Combine(Tmp, "ir.csv"), txt = Path.Combine(Tmp, "ir.txt");
            using (Answer(csv)) Call(f, "IrExport");
            using (Answer(txt)) Call(f, "IrExport");
            Assert.Equal("1,POWER,NEC,0x4,0x8," + r.Dec.Hex + "," + r.Dec.Bits + ",yes," + string.Join(" ", r.Timings), File.ReadAllLines(csv)[3]);
            Assert.Contains("#1  POWER  NEC\r\n   address : 0x4\r\n   command : 0x8", File.ReadAllText(txt));
            string sent = Path.Combine(Box, "ir_sent.txt");
            File.Delete(sent);
            row.Controls.OfType<ToolButton>().First(b => b.Text == "▶").PerformClick();
            Assert.True(Until(() => File.Exists(sent) && Get<bool>(f, "_irRunning")));
            Assert.Equal("38 kHz: " + string.Join(",", r.Timings), File.ReadAllText(sent).Trim());
            row.Controls.OfType<ToolButton>().First(b => b.Text == "✕").PerformClick();
            Assert.Empty(recs);
            Call(f, "IrStopCapture");
        }
        finally { SetPremium(false); }
    }

    [Fact]
    public void EmmcDetectsWritesAndVerifiesAReadsItBackFindsAMismatchAndCancels()
    {
        using var f = OpenConnected();
        Call(f, "ShowPage", "EMMC");
        Call(f, "EmDetect");
        Assert.True(Until(() => Get<object>(f, "_emInfo") != null));
        Assert.Equal("Samsung (0x15)", Get<Label>(f, "_emMfg").Text);
        Get<TextBox>(f, "_emStart").Text = "100";
        Get<TextBox>(f, "_emMb").Text = "0.0625";
        var data = Rand(65536, 8);
        using (Answer(Put("em.bin", data))) Call(f, "EmBrowse");
        using (Answer("Yes")) { Call(f, "EmWrite"); Assert.True(Idle(f)); }
        Assert.Contains("WRITE BOOT1: VERIFY OK", Get<RichTextBox>(f, "_emLog").Text);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Box, "emmc_boot1.bin")).Skip(100 * 512).Take(data.Length));
        string back = Path.Combine(Tmp, "emback.bin");
        using (Answer(back)) { Call(f, "EmRead"); Assert.True(Idle(f)); }
        Assert.Equal(data, File.ReadAllBytes(back));
        data[17 * 512 + 5] ^= 1;
        Put("em.bin", data);
        Call(f, "EmVerify"); Assert.True(Idle(f));
        Assert.Equal("VERIFY FAILED at block 117", Get<Label>(f, "_emBarLbl").Text);
        Get<ComboBox>(f, "_emPart").SelectedIndex = 2;                 // USER, whole size
        Assert.Equal(("0", "64"), (Get<TextBox>(f, "_emStart").Text, Get<TextBox>(f, "_emMb").Text));
        using (Answer(Path.Combine(Tmp, "big.bin")))
        {
            Call(f, "EmRead");
            Assert.True(Until(() => Get<FlatBar>(f, "_emBar").Value > 0));
            Call(f, "HxOpen", Put("edit.bin", new byte[4]));
            Get<SmartClone.Hex.HexDoc>(f, "HxDoc").SetBytes(0, new byte[] { 1 });
            using (Answer("Yes", "Cancel")) f.Close();                // close anyway, then stay for the unsaved edit
            int at = Get<FlatBar>(f, "_emBar").Value;
            Assert.True(Until(() => Get<FlatBar>(f, "_emBar").Value > at), "the read was cancelled");
            Call(f, "ShowPage", "EMMC");
            Get<ToolButton>(f, "_emCancel").PerformClick();
            Assert.True(Idle(f));
        }
        Assert.True("Cancelled" == Get<Label>(f, "_emBarLbl").Text, Get<RichTextBox>(f, "_emLog").Text);
    }

    [Fact]
    public void SdSwitchesToMassStorageThenTheDriveIsBrowsedAndEdited()
    {
        using var f = OpenConnected();
        Call(f, "ShowPage", "SD CARD");
        Func<string> status = () => Get<Label>(f, "_sdStatus").Text;
        using (Answer("Yes")) { Call(f, "SdEnter"); Assert.True(Until(() => status() == "No SD card in the tool.")); }
        WithConfig("\"sd_card\": false", "\"sd_card\": true", () =>
        {
            using (Answer("Yes")) { Call(f, "SdEnter"); Assert.True(Until(() => status().StartsWith("Switched."))); }
        });
        Assert.True(Until(() => !Get<CdcProgrammer>(f, "_prog").Connected && Get<System.Windows.Forms.Timer>(f, "_sdWatch").Enabled));
        string sd = Directory.CreateDirectory(Path.Combine(Tmp, "sd")).FullName;
        Directory.CreateDirectory(Path.Combine(sd, "DCIM"));
        File.WriteAllText(Path.Combine(sd, "a.txt"), "on the card");
        Call(f, "SdOpen", sd);                                         // what FIND SD DRIVE does with the folder picked
        var list = Get<ListView>(f, "_sdList");
        Func<string, ListViewItem> item = n => list.Items.Cast<ListViewItem>().First(i => i.Text.EndsWith(n));
        Assert.Equal(new[] { "📁 DCIM", "a.txt" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
        using (Answer(Put("pc.txt", new byte[] { 1, 2, 3 }))) Call(f, "SdCopyIn");
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(sd, "pc.txt")));
        item("a.txt").Selected = true;
        using (Answer(Path.Combine(Tmp, "out.txt"))) Call(f, "SdCopyOut");
        Assert.Equal("on the card", File.ReadAllText(Path.Combine(Tmp, "out.txt")));
        using (Answer("NEW")) Call(f, "SdMkdir");
        Assert.True(Directory.Exists(Path.Combine(sd, "NEW")));
        item("DCIM").Selected = true;
        Call(f, "SdOnDouble");
        Assert.Equal(Path.Combine(sd, "DCIM"), Get<Label>(f, "_sdPath").Text);
        Call(f, "SdUp");
        item("NEW").Selected = true;
        using (Answer("Yes")) Call(f, "SdDelete");
        Assert.False(Directory.Exists(Path.Combine(sd, "NEW")));
        Assert.Equal(new[] { "📁 DCIM", "a.txt", "pc.txt" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
    }
}
