using SmartClone.App;
using SmartClone.Protocol;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

/// <summary>Programmer-box jobs through MainForm on the stand-in: connection, tool licence, IC, IR, eMMC, SD card.</summary>
[Collection("server")]
public class DeviceJobTests
{
    static readonly string Box = ProgrammerStandIn.State, Tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "devjobs-" + Guid.NewGuid().ToString("N"))).FullName;

    public DeviceJobTests() => new ProgrammerStandIn();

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
        Assert.True(Until(() => Get<Label>(f, "_devLbl").Text.Contains("S/N SC2-0417-2291")), "never connected");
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
}
