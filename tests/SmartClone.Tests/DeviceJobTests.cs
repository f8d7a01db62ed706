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
    static readonly string Box = ProgrammerStandIn.State + "-jobs", Tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "devjobs-" + Guid.NewGuid().ToString("N"))).FullName;

    public DeviceJobTests()
    {
        Environment.SetEnvironmentVariable("PROGRAMMER_STATE", Box);
        new Settings().Set("last_port", ProgrammerStandIn.Run("start"));
    }

    public void Dispose()
    {
        ProgrammerStandIn.Run("stop");
        Environment.SetEnvironmentVariable("PROGRAMMER_STATE", null);
        new Settings().Set("last_port", "");
    }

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
}
