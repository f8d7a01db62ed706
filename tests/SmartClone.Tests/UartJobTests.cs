using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using SmartClone.App;
using SmartClone.Protocol;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

/// <summary>UART page jobs (premium) on the programmer stand-in's TV board: terminal, session records and
/// their upload, Smart Diagnose, eMMC health.</summary>
[Collection("server")]
public class UartJobTests
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uartjobs-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A box of its own (programmer stand-in with its own state), so the board's console stays out of other tests' way.</summary>
    static readonly string Box = StartBox();

    static string StartBox()
    {
        var psi = new ProcessStartInfo("bash", Path.Combine(ProgrammerStandIn.Stubs, "start")) { RedirectStandardOutput = true, UseShellExecute = false };
        psi.EnvironmentVariables["PROGRAMMER_STATE"] = Path.Combine(Path.GetTempPath(), "smartclone-programmer-uart");
        using var p = Process.Start(psi);
        string port = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit();
        return port;
    }

    /// <summary>Opens the main window with premium on the UART page once the box is connected; records sessions
    /// with the given sharing consent.</summary>
    static void OnUart(string consent, Action<MainForm, RichTextBox> body)
    {
        new Settings().Set("last_port", Box);
        SetPremium(true);
        try
        {
            using var f = Open();
            Call(f, "ShowPage", "UART");
            Assert.True(Until(() => Get<CdcProgrammer>(f, "_prog").PortName == Box && Get<CdcProgrammer>(f, "_prog").Connected), "the programmer stand-in never connected");
            var s = Get<Settings>(f, "_settings");
            s.Set("uart_record", "1"); s.Set("uart_ask_outcome", "1"); s.Set("uart_share_consent", consent);
            Get<ComboBox>(f, "_uartBaud").Text = "115200";
            body(f, Get<RichTextBox>(f, "_term"));
            Answering(f, d => d.Close(), () => { if (Get<bool>(f, "_uartOpen")) Call(f, "UartClose"); Pump(400); });
        }
        finally { SetPremium(false); }
    }

    /// <summary>Opens the terminal and breaks into U-Boot: auto-catch, or a held ENTER.</summary>
    static void BreakIn(MainForm f, RichTextBox term, bool autoCatch)
    {
        Get<CheckBox>(f, "_uartAutoCatch").Checked = autoCatch;
        Call(f, "UartOpen");
        Assert.True(Until(() => term.Text.Contains("stop autoboot")), term.Text);
        if (!autoCatch) Get<List<ToolButton>>(f, "_uartKeyBtns")[0].PerformClick();
        Assert.True(Until(() => Get<bool>(f, "_uartConsole")), term.Text);
        Pump(autoCatch ? 2300 : 300);      // auto-catch taps ENTER for 2 s
    }

    /// <summary>Answers the dialogs the form opens while <paramref name="act"/> runs.</summary>
    static void Answering(MainForm main, Action<Form> answer, Action act)
    {
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += (_, _) => { foreach (var d in Application.OpenForms.Cast<Form>().Where(x => x != main && x.Visible).ToArray()) answer(d); };
        t.Start();
        try { act(); } finally { t.Stop(); }
    }

    static string BoxText(Form d) => d.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(d) as string;

    static bool Click(Control c, string text)
    {
        var b = c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(x.Controls.Cast<Control>())).FirstOrDefault(x => x.Text.Replace("&", "") == text);
        if (b is Button bt) bt.PerformClick(); else if (b is ToolButton tb) tb.PerformClick();
        return b != null;
    }

    /// <summary>Answers a file save dialog with <paramref name="path"/>.</summary>
    static bool SaveAs(Form d, string path)
    {
        var save = d.Controls.OfType<Button>().FirstOrDefault(x => x.Text == "Save");
        if (save == null) return false;
        d.Controls.OfType<ComboBox>().First(x => x.Text.EndsWith(".txt")).Text = path;
        save.PerformClick();
        return true;
    }

    static Color ColourOf(RichTextBox term, string text)
    {
        term.Select(term.Text.LastIndexOf(text), 1);
        return term.SelectionColor;
    }

    [Fact]
    public void TerminalBreaksInWithAHeldKeySendsLinesCommandSetsAndKeysThenSavesAndClears() => OnUart("0", (f, term) =>
    {
        Get<CheckBox>(f, "_uartAutoCatch").Checked = false;
        Call(f, "UartOpen");
        Assert.True(Until(() => term.Text.Contains("stop autoboot")));
        Assert.Equal(("OPEN", "on", "○ waiting for console"), (Get<Label>(f, "_uartStatus").Text, Get<StatusLed>(f, "_uartLed").State, Get<Label>(f, "_uartConsoleLed").Text));
        var keys = Get<List<ToolButton>>(f, "_uartKeyBtns");
        keys[0].PerformClick();                  // ENTER while booting: held until the prompt shows
        Assert.True(Get<bool>(f, "_uartHold") && Get<Panel>(f, "_uartHoldBox").Visible);
        Assert.True(Until(() => !Get<bool>(f, "_uartHold") && keys[0].Enabled));
        Assert.Equal("● CONSOLE READY", Get<Label>(f, "_uartConsoleLed").Text);

        term.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text.Contains("local echo")).Checked = true;
        Get<TextBox>(f, "_uartSend").Text = "echo all done\nprintenv nosuch";
        Call(f, "UartSendBox");
        Assert.True(Until(() => term.Text.Contains("not defined")), term.Text);
        Assert.Contains("> echo all done\n> printenv nosuch\n", term.Text);
        Assert.Equal(Theme.Success, ColourOf(term, "\nall done"));
        Assert.Equal(Theme.Error, ColourOf(term, "## Error"));

        Get<ComboBox>(f, "_uartSet").SelectedItem = "Amlogic";
        Assert.True(Click(Get<FlowLayoutPanel>(f, "_uartCmdList"), "HELP"));
        Assert.True(Until(() => term.Text.Contains("amlmmc boot bootm")), term.Text);
        keys[3].PerformClick();                  // CTRL+C at the console: one tap
        Assert.True(Until(() => term.Text.Contains("<INTERRUPT>")), term.Text);
        Assert.False(Get<bool>(f, "_uartHold"));

        string diag = null, log = Path.Combine(Path.GetTempPath(), "uart-" + Guid.NewGuid().ToString("N") + ".txt");
        Answering(f, d => { diag ??= BoxText(d); d.Close(); }, () => Call(f, "UartLinkDiag"));
        Assert.Contains("The link is WORKING", diag);
        Answering(f, d => SaveAs(d, log), () => term.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Save log…").PerformClick());
        Assert.Contains("U-Boot 2015.01", File.ReadAllText(log));
        Assert.Contains("<INTERRUPT>", File.ReadAllText(log));
        File.Delete(log);
        term.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Copy all").PerformClick();
        Assert.Contains("amlmmc boot bootm", Clipboard.GetText());

        Call(f, "UartAllClear");
        Assert.Equal("", term.Text);
        Call(f, "UartClose");
        Assert.Equal(("CLOSED", "off", "○ waiting for console"), (Get<Label>(f, "_uartStatus").Text, Get<StatusLed>(f, "_uartLed").State, Get<Label>(f, "_uartConsoleLed").Text));
        Assert.Contains("[ Device UART stopped ]", term.Text);
    });
}
