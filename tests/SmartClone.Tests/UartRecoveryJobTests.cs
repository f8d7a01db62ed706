using System.IO;
using SmartClone.App;
using SmartClone.Protocol;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

[Collection("server")]
public class UartRecoveryJobTests
{
    static string Store => Path.Combine(ProgrammerStandIn.State, "tv_store.bin");
    static string Usb(string f) => Path.Combine(ProgrammerStandIn.State, "tv_usb", f);

    // Premium UART page with the terminal open at the board's U-Boot prompt.
    static void AtConsole(Action<MainForm> body)
    {
        new ProgrammerStandIn();
        SetPremium(true);
        try
        {
            using var f = Open();
            var s = Get<Settings>(f, "_settings");
            s.Set("uart_ask_outcome", "0"); s.Set("uart_share_consent", "no");
            Call(f, "ShowPage", "UART");
            Assert.True(Until(() => Get<CdcProgrammer>(f, "_prog").Connected));
            Call(f, "UartOpen");
            var term = Get<RichTextBox>(f, "_term");
            Assert.True(Until(() => term.Text.Contains("autoboot")), term.Text);
            Call(f, "UartKeyTap", new byte[] { 13 });
            Assert.True(Until(() => Get<bool>(f, "_uartConsole")), term.Text);
            body(f);
            Call(f, "UartClose");
            Pump(300);
        }
        finally { SetPremium(false); }
    }

    static void Send(MainForm f, string cmd)
    {
        var term = Get<RichTextBox>(f, "_term");
        int n = term.TextLength;
        Call(f, "UartSendCommandRaw", cmd, "\r");
        Assert.True(Until(() => term.Text.Substring(Math.Min(n, term.TextLength)).TrimEnd().EndsWith("T950X4T#")), term.Text);
    }

    // Answers every message box that opens while body runs with Yes (or OK).
    static void AnswerYes(Action body)
    {
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) =>
        {
            foreach (var w in Application.OpenForms.Cast<Form>().Where(w => w.Modal).ToArray())
                (w.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") is "Yes" or "OK") as IButtonControl ?? null)?.PerformClick();
        };
        t.Start();
        try { body(); } finally { t.Stop(); }
    }

    [Fact]
    public void PartitionPanelFindsTheTableAndReadsAndWritesAPartitionThroughTheUsbStick()
    {
        AtConsole(f =>
        {
            var set = Get<ComboBox>(f, "_uartSet");
            set.SelectedIndex = 1;
            Assert.True(Get<Panel>(f, "_ptPanel").Visible);
            Get<ComboBox>(f, "_ptVendor").SelectedIndex = 2;   // Amlogic
            Send(f, "printenv loadaddr");
            Call(f, "PtAutoRam");
            Assert.Equal("0x1080000", Get<TextBox>(f, "_ptRam").Text);
            Call(f, "PtAuto");
            Assert.True(Until(() => Get<List<Partition>>(f, "_ptParts").Count == 12), Get<RichTextBox>(f, "_term").Text);
            var parts = Get<List<Partition>>(f, "_ptParts");
            var misc = parts.Single(p => p.Name == "misc");
            Assert.True(Until(() => Get<RichTextBox>(f, "_term").Text.Contains("Storage Device(s) found")), Get<RichTextBox>(f, "_term").Text);
            File.Delete(Usb("misc.bin"));
            Call(f, "PtAction", misc, true);
            Assert.True(Until(() => File.Exists(Usb("misc.bin")) && Get<Label>(f, "_ptStatus").Text.StartsWith("READ misc sent")));
            var orig = File.ReadAllBytes(Usb("misc.bin"));
            Assert.Equal(2 << 20, orig.Length);
            var data = new byte[orig.Length];
            new Random(5).NextBytes(data);
            File.WriteAllBytes(Usb("misc.bin"), data);
            Pump(1600);
            AnswerYes(() =>
            {
                Call(f, "PtAction", misc, false);
                Assert.True(Until(() => Get<Label>(f, "_ptStatus").Text.StartsWith("WRITE misc sent")), Get<Label>(f, "_ptStatus").Text);
            });
            Pump(500);
            using (var st = File.OpenRead(Store)) { st.Seek(misc.Base * 512, SeekOrigin.Begin); var back = new byte[data.Length]; st.Read(back, 0, back.Length); Assert.Equal(data, back); }
            using (var st = File.OpenWrite(Store)) { st.Seek(misc.Base * 512, SeekOrigin.Begin); st.Write(orig, 0, orig.Length); }
        });
    }
}
