using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using SmartClone.App;
using SmartClone.Protocol;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

[Collection("server")]
public class UartRecoveryJobTests
{
    // A box of their own (programmer stand-in with its own state): the board's reboots stay out of other tests' way.
    static readonly string State = Path.Combine(Path.GetTempPath(), "smartclone-programmer-uartrec"), Box = ProgrammerStandIn.Run("start", State);
    static string Store => Path.Combine(State, "tv_store.bin");
    static string Usb(string f) => Path.Combine(State, "tv_usb", f);

    // Premium UART page with the programmer connected; with console, the terminal open at the board's U-Boot prompt.
    static void OnUart(Action<MainForm> body, bool console = true)
    {
        new Settings().Set("last_port", Box);
        SetPremium(true);
        try
        {
            using var f = Open();
            var s = Get<Settings>(f, "_settings");
            s.Set("uart_ask_outcome", "0"); s.Set("uart_share_consent", "no");
            Call(f, "ShowPage", "UART");
            Assert.True(Until(() => Get<CdcProgrammer>(f, "_prog").PortName == Box && Get<CdcProgrammer>(f, "_prog").Connected), "programmer not connected");
            if (console)
            {
                Call(f, "UartOpen");
                var term = Get<RichTextBox>(f, "_term");
                Assert.True(Until(() => term.Text.Contains("autoboot")), term.Text);
                Call(f, "UartKeyTap", new byte[] { 13 });
                Assert.True(Until(() => Get<bool>(f, "_uartConsole")), term.Text);
            }
            body(f);
            Call(f, "UartClose");
            Pump(300);
            Get<CdcProgrammer>(f, "_prog").Disconnect();   // the next window finds the box free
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

    // Answers the dialogs that open while body runs: a file dialog gets path, a message box Yes (or OK).
    static void Answer(Action body, string path = null)
    {
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) =>
        {
            foreach (var w in Application.OpenForms.Cast<Form>().Where(w => w.Modal).ToArray())
            {
                var b = w.Controls.OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") is "Yes" or "OK" or "Save" or "Open");
                if (b != null && path != null && b.Text.Replace("&", "") is "Save" or "Open")
                    w.Controls.OfType<ComboBox>().First(x => x.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                b?.PerformClick();
            }
        };
        t.Start();
        try { body(); } finally { t.Stop(); }
    }

    [Fact]
    public void PartitionPanelFindsTheTableAndReadsAndWritesAPartitionThroughTheUsbStick()
    {
        OnUart(f =>
        {
            var set = Get<ComboBox>(f, "_uartSet");
            set.SelectedIndex = 1;
            Assert.True(Get<Panel>(f, "_ptPanel").Visible);
            Get<ComboBox>(f, "_ptVendor").SelectedIndex = 2;   // Amlogic
            Send(f, "printenv loadaddr");
            Call(f, "PtAutoRam");
            Assert.Equal("0x1080000", Get<TextBox>(f, "_ptRam").Text);
            Call(f, "PtAuto");
            Assert.True(Until(() => Get<List<Partition>>(f, "_ptParts").Count == 28), Get<RichTextBox>(f, "_term").Text);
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
            Answer(() =>
            {
                Call(f, "PtAction", misc, false);
                Assert.True(Until(() => Get<Label>(f, "_ptStatus").Text.StartsWith("WRITE misc sent")), Get<Label>(f, "_ptStatus").Text);
            });
            Pump(500);
            using (var st = File.OpenRead(Store)) { st.Seek(misc.Base * 512, SeekOrigin.Begin); var back = new byte[data.Length]; st.Read(back, 0, back.Length); Assert.Equal(data, back); }
            using (var st = File.OpenWrite(Store)) { st.Seek(misc.Base * 512, SeekOrigin.Begin); st.Write(orig, 0, orig.Length); }
        });
    }

    static ToolButton Btn(Control panel, string text) => panel.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<ToolButton>().First(b => b.Text.Contains(text));

    [Fact]
    public void RotationPanelReadsTheEnvironmentAndSavesAMode()
    {
        string env = Path.Combine(State, "tv_env.txt"), orig = File.ReadAllText(env);
        try
        {
            OnUart(f =>
            {
                Get<ComboBox>(f, "_uartSet").SelectedIndex = 3;
                Btn(Get<Panel>(f, "_rotPanel"), "READ CURRENT").PerformClick();
                Assert.True(Until(() => Get<Label>(f, "_rotCur").Text == "current:  Normal (0°)"), Get<Label>(f, "_rotStatus").Text);
                Get<ComboBox>(f, "_rotMode").SelectedIndex = 1;
                Answer(() => Call(f, "RoSave"));
                Assert.True(Until(() => Get<Label>(f, "_rotStatus").Text == "Saved. Reset the board to apply."), Get<Label>(f, "_rotStatus").Text);
                Assert.Contains("osd_reverse=all,true\nvideo_reverse=1\n", File.ReadAllText(env));
            });
        }
        finally { File.WriteAllText(env, orig); }
    }

    [Fact]
    public void VbmetaRescueReadsTheBoardVersionAndFlashesTheChosenSlot()
    {
        var data = new byte[3000];
        new Random(6).NextBytes(data);
        Encoding.ASCII.GetBytes("AVB0").CopyTo(data, 0);
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, data);
        OnUart(f =>
        {
            Get<ComboBox>(f, "_uartSet").SelectedIndex = 4;
            Call(f, "VbmReadVersion");
            Assert.True(Until(() => Get<Label>(f, "_vbmVer").Text == "board version:  Android 11   (patch 2023-06)"), Get<Label>(f, "_vbmStatus").Text);
            Answer(() => Call(f, "VbmChoose"), file);
            Assert.Equal("file:  " + Path.GetFileName(file) + "  (2 KB)", Get<Label>(f, "_vbmFile").Text);
            Get<ComboBox>(f, "_vbmSlot").SelectedIndex = 1;
            Answer(() => Call(f, "VbmFlash"));
            Assert.True(Until(() => Get<Label>(f, "_vbmStatus").Text.StartsWith("vbmeta written, slot B active."), 60000), Get<Label>(f, "_vbmStatus").Text);
        });
        using var st = File.OpenRead(Store);
        st.Seek(0x1c00000, SeekOrigin.Begin);   // vbmeta_b
        var back = new byte[data.Length];
        st.Read(back, 0, back.Length);
        Assert.Equal(data, back);
    }

    [Fact]
    public void ChangeLogoReadsTheBoardLogoReplacesItsImageUploadsAndSaves()
    {
        string dir = Path.Combine(Path.GetTempPath(), "logo-" + Guid.NewGuid().ToString("N")), png = Path.Combine(dir, "new.png");
        Directory.CreateDirectory(dir);
        using (var bmp = new Bitmap(200, 100)) { using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Lime); bmp.Save(png); }
        byte[] orig;
        using (var st = File.OpenRead(Store)) { st.Seek(0xc00000, SeekOrigin.Begin); orig = new byte[15734]; st.Read(orig, 0, orig.Length); }
        try
        {
            OnUart(f =>
            {
                Get<ComboBox>(f, "_uartSet").SelectedIndex = 2;
                Call(f, "LgReadBoard");
                Assert.True(Until(() => Get<byte[]>(f, "_lgTemplate") != null, 60000), Get<Label>(f, "_lgStatus").Text);
                Assert.Equal(orig, Get<byte[]>(f, "_lgTemplate"));
                Assert.Equal("bootup", Get<ComboBox>(f, "_lgItem").Text.Split(' ')[0]);
                Assert.Equal(96, Get<PictureBox>(f, "_lgPreview").Image.Width);
                Answer(() => Call(f, "LgSaveCurrent"), Path.Combine(dir, "backup.bin"));
                Assert.Equal(orig, File.ReadAllBytes(Path.Combine(dir, "backup.bin")));
                Answer(() => Call(f, "LgLoadTemplate"), Path.Combine(dir, "backup.bin"));
                Assert.StartsWith("Loaded (file) — 1 items: bootup", Get<Label>(f, "_lgInfo").Text);
                Answer(() => Call(f, "LgLoadImage"), png);
                var output = Get<byte[]>(f, "_lgOutput");
                Assert.Equal(Color.Lime.ToArgb(), ((Bitmap)Get<PictureBox>(f, "_lgPreview").Image).GetPixel(48, 27).ToArgb());
                Answer(() => Call(f, "LgSaveFile"), Path.Combine(dir, "logo.bin"));
                Assert.Equal(output, File.ReadAllBytes(Path.Combine(dir, "logo.bin")));
                Answer(() => Call(f, "LgUpload"));
                Assert.True(Until(() => Get<Label>(f, "_lgStatus").Text.StartsWith("Done! Logo written."), 60000), Get<Label>(f, "_lgStatus").Text);
                using var st = File.OpenRead(Store);
                st.Seek(0xc00000, SeekOrigin.Begin);
                var back = new byte[output.Length];
                st.Read(back, 0, back.Length);
                Assert.Equal(output, back);
            });
        }
        finally
        {
            using (var st = File.OpenWrite(Store)) { st.Seek(0xc00000, SeekOrigin.Begin); st.Write(orig, 0, orig.Length); }
            Directory.Delete(dir, true);
        }
    }

    // Runs a recovery wizard: answers its confirmation, closes its window when it is done; returns its last status.
    static string Recover(MainForm f, int mode)
    {
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) =>
        {
            foreach (var w in Application.OpenForms.Cast<Form>().Where(w => w.Modal).ToArray())
                if (w.Controls.OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == "Yes") is { } yes) yes.PerformClick();
                else if (w.Text.EndsWith("Recovery") && !Get<bool>(f, "_recovRunning")) w.Close();
        };
        t.Start();
        typeof(MainForm).GetField("_recovVerbose", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(f, true);
        try { Call(f, "RunRecovery", mode); } finally { t.Stop(); }
        return Get<Label>(f, "_easyStatus").Text + " | " + Get<RichTextBox>(f, "_easyTail").Text;
    }

    [Fact]
    public void EasyAndSuperRecoveryCatchTheConsoleAndRecoverOrWipeTheBoard()
    {
        var off = 126976 * 512L;   // cache, then data
        using (var st = File.OpenWrite(Store)) { st.Seek(off, SeekOrigin.Begin); st.Write(new byte[] { 1, 2, 3 }, 0, 3); st.Seek(off + (16 << 20), SeekOrigin.Begin); st.Write(new byte[] { 4, 5, 6 }, 0, 3); }
        OnUart(f =>
        {
            string easy = Recover(f, 0);
            Assert.True(easy.StartsWith("RECOVERY SENT ✓") && easy.Contains("• Processor: Amlogic") && easy.Contains("→ command: run update"), easy);
            Assert.False(Get<bool>(f, "_uartOpen"));
            string wipe = Recover(f, 1);
            Assert.True(wipe.StartsWith("WIPE SENT ✓") && wipe.Contains("Erasing cache 0x8000 blocks erase OK"), wipe);
        }, console: false);
        using var s = File.OpenRead(Store);
        var b = new byte[3];
        s.Seek(off, SeekOrigin.Begin); s.Read(b, 0, 3); Assert.Equal(new byte[3], b);
        s.Seek(off + (16 << 20), SeekOrigin.Begin); s.Read(b, 0, 3); Assert.Equal(new byte[3], b);
    }

    [Fact]
    public void PartitionRecoveryFlashesTheNumberedSetAndKeepsTheBoardsFactoryData()
    {
        string backup = Path.GetTempFileName();
        File.Copy(Store, backup, true);
        var names = new[] { 4, 6, 7, 8, 9, 10, 11, 12, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 85 }.Select(n => n.ToString("00") + ".bin").ToList();
        var rnd = new Random(7);
        foreach (var n in names) { var b = new byte[4096]; rnd.NextBytes(b); File.WriteAllBytes(Usb(n), b); }
        long factory = 0x47000 * 512L;
        try
        {
            var head = File.ReadAllBytes(Store);
            Array.Resize(ref head, Math.Max(head.Length, 0x42000 * 512));
            using (var o = File.Create(Usb("84.bin"))) o.Write(head, 0, 0x42000 * 512);   // the board's own boot/keys area
            using (var st = File.OpenWrite(Store)) { st.Seek(factory, SeekOrigin.Begin); st.Write(Encoding.ASCII.GetBytes("MAC=00:11:22"), 0, 12); }
            OnUart(f =>
            {
                string r = Recover(f, 2);
                Assert.True(r.StartsWith("FLASH DONE ✓") && r.Contains("• Writing 22  (large)…") && r.Contains("• Restoring ID…"), r);
            }, console: false);
            var now = File.ReadAllBytes(Store);
            Assert.Equal(File.ReadAllBytes(Usb("27.bin")), now.Skip(0x9900000).Take(4096));   // super
            Assert.Equal(File.ReadAllBytes(Usb("85.bin")), now.Take(4096));                    // bootloader, after the keys area
            using (var sha = System.Security.Cryptography.SHA1.Create())   // the rest of the keys area is the board's own again
                Assert.Equal(sha.ComputeHash(head, 0x400000, 0x42000 * 512 - 0x400000), sha.ComputeHash(now, 0x400000, 0x42000 * 512 - 0x400000));
            Assert.Equal("MAC=00:11:22", Encoding.ASCII.GetString(now, (int)factory, 12));
            Assert.Equal("MAC=00:11:22", Encoding.ASCII.GetString(File.ReadAllBytes(Usb("factory.bin")), 0, 12));
        }
        finally
        {
            File.Copy(backup, Store, true); File.Delete(backup);
            foreach (var n in names.Concat(new[] { "84.bin", "factory.bin" })) File.Delete(Usb(n));
        }
    }
}
