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
    /// <summary>A box of its own (programmer stand-in with its own state), so the board's console stays out of other tests' way.</summary>
    static readonly string BoxState = Path.Combine(Path.GetTempPath(), "smartclone-programmer-uart"), Box = ProgrammerStandIn.Run("start", BoxState);

    /// <summary>Opens the main window with premium on the UART page once the box is connected; records sessions
    /// with the given sharing consent.</summary>
    static void OnUart(string consent, Action<MainForm, RichTextBox> body)
    {
        new Settings().Set("last_port", Box);
        SetPremium(true);
        using var f = Open();
        try
        {
            Call(f, "ShowPage", "UART");
            Assert.True(Until(() => Get<CdcProgrammer>(f, "_prog").PortName == Box && Get<CdcProgrammer>(f, "_prog").Connected), "the programmer stand-in never connected");
            var s = Get<Settings>(f, "_settings");
            s.Set("uart_record", "1"); s.Set("uart_ask_outcome", "1"); s.Set("uart_share_consent", consent);
            Get<ComboBox>(f, "_uartBaud").Text = "115200";
            body(f, Get<RichTextBox>(f, "_term"));
        }
        finally
        {
            Answering(f, d => { if (!Click(d, "Yes")) d.Close(); }, () => { if (Get<bool>(f, "_uartOpen")) Call(f, "UartClose"); Pump(400); f.Close(); });
            SetPremium(false);
        }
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

    static Control Find(Control c, string text) => c.Controls.Cast<Control>().Select(x => x.Text.Replace("&", "") == text ? x : Find(x, text)).FirstOrDefault(x => x != null);

    static bool Click(Control c, string text)
    {
        var b = Find(c, text) as Button;
        b?.PerformClick();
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

        string hex = Path.Combine(Path.GetTempPath(), "uart-" + Guid.NewGuid().ToString("N") + ".bin");
        File.WriteAllBytes(hex, new byte[4]);
        Call(f, "HxOpen", hex);
        Get<SmartClone.Hex.HexDoc>(f, "HxDoc").SetBytes(0, new byte[] { 1 });
        Answering(f, d => Click(d, "Cancel"), () => f.Close());      // unsaved edits: the user stays
        Assert.True(Get<bool>(f, "_uartOpen") && Get<object>(f, "_uartRec") != null);
        Assert.Equal("OPEN", Get<Label>(f, "_uartStatus").Text);
        Answering(f, d => Click(d, "No"), () => Call(f, "HxClose", 0));
        File.Delete(hex);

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

    [Fact]
    public void AutoCatchStopsAutobootAndReArmsWhenAChainedCommandResetsTheBoard() => OnUart("0", (f, term) =>
    {
        BreakIn(f, term, autoCatch: true);
        Assert.Contains("[ AUTO-CATCH: boot prompt seen — sending ENTER ]", term.Text);
        Assert.True(Click(Get<FlowLayoutPanel>(f, "_uartCmdList"), "Recovery 2 · recovery+reset  ⇢"));
        Assert.True(Until(() => term.Text.Contains("re-armed")), term.Text);
        int rearmed = term.Text.IndexOf("re-armed");
        Assert.True(Until(() => Get<bool>(f, "_uartConsole") && term.Text.IndexOf("boot prompt seen", rearmed) > 0), term.Text);
        Assert.Contains("Unknown command 'recovery'", term.Text);
    });

    [Fact]
    public void ASharedSessionIsUploadedRedactedWithItsBoardResult() => OnUart("", (f, term) =>
    {
        BreakIn(f, term, autoCatch: true);
        Get<TextBox>(f, "_uartSend").Text = "echo wifi password=hunter2";
        Call(f, "UartSendBox");
        Assert.True(Until(() => term.Text.Contains("\nwifi password=hunter2")));
        string asked = null;
        Answering(f, d =>
        {
            if (BoxText(d) is { } t) { asked = t; Click(d, "Yes"); }
            else if (d is UartOutcomeForm o)
            {
                Get<ComboBox>(o, "_brand").Text = "Hisense";
                Get<ComboBox>(o, "_symptom").SelectedIndex = 1;
                Get<TextBox>(o, "_notes").Text = "owner: tech@example.com";
                Click(o, "SAVE");
            }
        }, () => { Call(f, "UartClose"); Until(() => File.Exists(Path.Combine(UartSessionRecorder.DefaultDir, Get<string>(f, "_uartLastSession") + ".outcome.json"))); });
        Assert.Contains("Share UART session logs", asked);
        Assert.Equal("1", Get<Settings>(f, "_settings").Get("uart_share_consent"));
        string id = Get<string>(f, "_uartLastSession"), up = null;
        Assert.True(Until(() => (up = Uploads().FirstOrDefault(u => u.Contains(id) && u.Contains("Hisense"))) != null), "no upload with the board result");
        var o = (Dictionary<string, object>)SmartClone.Hex.MiniJson.Parse(up);
        Assert.Equal(id, ((Dictionary<string, object>)o["session"])["session"]);
        Assert.Equal(UartSessionRecorder.Symptoms[1], ((Dictionary<string, object>)o["outcome"])["symptom"]);
        Assert.Equal("owner: [removed]", ((Dictionary<string, object>)o["outcome"])["notes"]);
        Assert.Contains("wifi [removed]", (string)o["log"]);
        Assert.DoesNotContain("hunter2", (string)o["log"]);
    });

    [Fact]
    public void WithoutConsentASessionIsKeptButNotUploaded() => OnUart("", (f, term) =>
    {
        Get<CheckBox>(f, "_uartAutoCatch").Checked = false;
        Call(f, "UartOpen");
        Assert.True(Until(() => term.Text.Contains("stop autoboot")));
        Answering(f, d => { if (!Click(d, "No")) d.Close(); }, () => { Call(f, "UartClose"); Until(() => Get<Settings>(f, "_settings").Get("uart_share_consent") != ""); Pump(500); });
        Assert.Equal("0", Get<Settings>(f, "_settings").Get("uart_share_consent"));
        UartUploader.Kick(null);
        Assert.True(Until(() => Get<int>(typeof(UartUploader), "_busy") == 0));
        string id = Get<string>(f, "_uartLastSession");
        Assert.True(File.Exists(Path.Combine(UartSessionRecorder.DefaultDir, id + ".log")));
        Assert.False(File.Exists(Path.Combine(UartSessionRecorder.DefaultDir, id + ".sent")));
        Assert.DoesNotContain(Uploads(), u => u.Contains(id));
    });

    static IEnumerable<string> Uploads()
    {
        string d = Path.Combine(ServerStandIn.State, "uart-logs");
        return Directory.Exists(d) ? Directory.GetFiles(d).Select(File.ReadAllText) : [];
    }

    [Fact]
    public void SmartDiagnoseTurnsTheBootLogIntoAReportToSaveAndCopy() => OnUart("0", (f, term) =>
    {
        Get<CheckBox>(f, "_uartAutoCatch").Checked = false;
        Answering(f, d => { if (d is UartOutcomeForm) d.Close(); }, () => Call(f, "ShowSmartDiagnose"));
        var report = Application.OpenForms.Cast<Form>().First(x => x.Text == "Diagnose Report");
        string text = Text(report), path = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N") + ".txt");
        Assert.Contains("Boot OK — no faults", text);
        Assert.Contains("Reached bootloader autoboot prompt", text);
        Answering(f, d => SaveAs(d, path), () => Click(report, "SAVE REPORT…"));
        var saved = File.ReadAllText(path);
        Assert.Contains("0 critical, 0 fail, 0 warn, 2 ok", saved);
        Assert.Contains("--- boot log ---", saved);
        Assert.Contains("G12A:BL:", saved);
        Assert.Contains("Starting kernel ...", saved);
        Assert.True(Click(report, "COPY REPORT") && Find(report, "COPIED ✓") != null);
        Assert.Equal(saved.Substring(0, saved.IndexOf("\r\n--- boot log")), Clipboard.GetText());
        report.Close();
        File.Delete(path);
    });

    [Fact]
    public void EmmcHealthIsReadOverTheConsoleAndAWornChipIsFlagged() => OnUart("0", (f, term) =>
    {
        Get<ComboBox>(f, "_uartSet").SelectedItem = "🩺 eMMC Health";
        var panel = Get<Panel>(f, "_ehuPanel");
        Assert.True(panel.Visible && !Get<FlowLayoutPanel>(f, "_uartCmdList").Visible);
        var status = Get<Label>(f, "_ehuStatus");
        Assert.True(Click(panel, "🩺  CHECK eMMC HEALTH"));
        Assert.Equal("Open UART first.", status.Text);
        BreakIn(f, term, autoCatch: true);
        Click(panel, "🩺  CHECK eMMC HEALTH");
        Assert.True(Until(() => status.Text.Contains("life left")), status.Text);
        Assert.Equal("GOOD   ·   ~70% life left", status.Text);
        Assert.StartsWith("Life: 20–30% used   ·   PRE-EOL: Normal", Get<Label>(f, "_ehuDetail").Text);
        Assert.Equal(70, Get<FlatBar>(f, "_ehuBar").Value);
        Get<TextBox>(f, "_uartSend").Text = "amlmmc ext_csd 1 268 0a";      // the chip wears out
        Call(f, "UartSendBox");
        try
        {
            Assert.True(Until(() => term.Text.Contains("val[0xa]")), term.Text);
            Click(panel, "🩺  CHECK eMMC HEALTH");
            Assert.True(Until(() => status.Text.StartsWith("WORN")), status.Text);
            Assert.Equal(("WORN — replace eMMC   ·   ~0% life left", Theme.Error), (status.Text, status.ForeColor));
            Assert.StartsWith("Life: 90–100% used", Get<Label>(f, "_ehuDetail").Text);
        }
        finally
        {
            using var e = File.OpenWrite(Path.Combine(BoxState, "tv_ext_csd.bin"));
            e.Position = 268; e.WriteByte(3);
        }
    });
}
