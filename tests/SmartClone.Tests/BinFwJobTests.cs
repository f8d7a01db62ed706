using System.Text;
using SmartClone.App;
using SmartClone.Bin;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

[Collection("server")]
public class BinFwJobTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "binfw_" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    string P(string name) => Path.Combine(_dir, name);

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>Runs a handler answering the dialogs it opens, in order: a path (file dialog), a button (message box),
    /// text (input box). Returns what each dialog showed.</summary>
    static List<string> Answering(Action handler, params string[] answers)
    {
        var q = new Queue<string>(answers);
        var shown = new List<string>();
        var seen = new Dictionary<Form, int>();
        var t = new System.Windows.Forms.Timer { Interval = 120 };
        t.Tick += (_, _) =>
        {
            // a file dialog still filling its list in the background hangs Mono when closed: give it time
            foreach (var f in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x.Visible && (seen[x] = seen.TryGetValue(x, out var n) ? n + 1 : 0) == 6).ToArray())
            {
                string a = q.Count > 0 ? q.Dequeue() : null;
                var buttons = All(f).OfType<Button>().ToList();
                shown.Add(Text(f) + f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f));
                var combo = All(f).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                var box = All(f).OfType<TextBox>().FirstOrDefault();
                var act = buttons.FirstOrDefault(b => b.Text is "Open" or "Save" or "OK" && combo != null);
                if (act != null && a != null) { combo.Text = a; act.PerformClick(); continue; }
                if (box != null && a != null) { box.Text = a; buttons.First(b => b.Text == "OK").PerformClick(); continue; }
                var hit = buttons.FirstOrDefault(b => b.Text.Replace("&", "") == (a ?? "OK"));
                if (hit != null) hit.PerformClick(); else f.Close();
            }
        };
        t.Start();
        try { handler(); } finally { t.Stop(); t.Dispose(); }
        return shown;
    }

    static byte[] Fill(int n, byte v) => Enumerable.Repeat(v, n).ToArray();

    /// <summary>A GPT dump built the way BinTests builds them (mke2fs -d for the ext4 partition).</summary>
    string Dump(string name, params (string, int, int, byte[])[] parts) => (string)Call(typeof(BinTests), "Gpt", P(name), 4 << 20, parts);
    byte[] Ext4() => (byte[])Call(typeof(BinTests), "Ext4", Directory.CreateDirectory(P("ext" + Guid.NewGuid().ToString("N"))).FullName);

    static MainForm BinLab()
    {
        var f = Open();
        Call(f, "ShowPage", "BIN LAB");
        Get<CheckBox>(f, "_bsOpenFolder").Checked = false;
        return f;
    }

    static void Studio(MainForm f, Action handler, params string[] answers) => Answering(() =>
    {
        handler();
        Assert.True(Until(() => !Get<bool>(f, "_bsBusy")));
        Pump(100);
    }, answers);

    static string Status(MainForm f) => Get<Label>(f, "_bsStatus").Text;
    static EmmcImage Img(MainForm f) => Get<EmmcImage>(f, "_bsImg");
    static void Select(MainForm f, string part)
    {
        foreach (ListViewItem it in Get<ListView>(f, "_bsTree").Items) it.Selected = it.SubItems[2].Text == part;
    }

    // ------------------------------------------------------------------ Bin Studio
    [Fact]
    public void BinStudioOpensListsFiltersSavesTickedBrowsesExt4DiagnosesAndReports()
    {
        var ext = Ext4();
        string dump = Dump("dump.bin", ("boot", 2048, 1024, Encoding.ASCII.GetBytes("ANDROID!")), ("system", 3072, 2048, ext), ("userdata", 5120, 2048, null));
        using var f = BinLab();
        Studio(f, () => Call(f, "BsBrowse", false), dump);
        var tree = Get<ListView>(f, "_bsTree");
        Assert.Equal(new[] { "boot", "system", "userdata" }, tree.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));

        Get<TextBox>(f, "_bsSearch").Text = "ext4";
        Assert.Equal("system", tree.Items.Cast<ListViewItem>().Single().SubItems[2].Text);
        Get<TextBox>(f, "_bsSearch").Text = "";
        Call(f, "BsToggle", Get<IEnumerable<object>>(f, "_bsRows").ElementAt(1));
        Assert.Equal("1 of 3 ticked", Get<Label>(f, "_bsCount").Text);
        Studio(f, () => Call(f, "BsSave", Call(f, "BsCheckedParts"), false, ""));
        Assert.Equal(ext, File.ReadAllBytes(P("dump_partitions/P2_system.img")));

        Select(f, "system");
        Assert.True((bool)Call(f, "BsActOpen", false));
        Call(f, "FbFind", "hosts");
        var node = Get<TreeView>(f, "_fbTree").SelectedNode;
        Assert.Equal("hosts.txt", node.Text);
        Answering(() => Call(f, "FbExtract", node), P("hosts.txt"));
        Assert.Equal("hello\n", File.ReadAllText(P("hosts.txt")));

        Studio(f, () => Call(f, "BsDiagnose"));
        var report = Application.OpenForms.Cast<Form>().Single(x => x.Text == "Diagnostic report");
        Assert.Contains("GPT header     1 hit(s): 0x200", Text(report));
        report.Close();
        Call(f, "BsMakeReports");
        Assert.StartsWith("Reports written next to the image", Status(f));
        Assert.Contains("\"name\": \"system\"", File.ReadAllText(Directory.GetFiles(_dir, "*.json").Single()));
    }

    [Fact]
    public void BinStudioReplacesErasesResetsAddsAPartitionAndSavesAndLoadsMaps()
    {
        string dump = Dump("dump.bin", ("boot", 2048, 1024, Encoding.ASCII.GetBytes("ANDROID!")), ("system", 3072, 1024, Fill(4096, 0x5A)),
                           ("misc", 4096, 512, Fill(512, 0x11)), ("userdata", 5120, 2048, Fill(8192, 0x77)));
        File.WriteAllBytes(P("small.bin"), new byte[] { 1, 2, 3 });
        using var f = BinLab();
        Studio(f, () => Call(f, "BsBrowse", false), dump);
        Select(f, "boot");
        Studio(f, () => Call(f, "BsActReplace"), P("small.bin"));
        Select(f, "system");
        Studio(f, () => Call(f, "BsActErase"), "Yes");
        Studio(f, () => Call(f, "BsActFactoryReset"), "Yes");
        Assert.StartsWith("Factory reset done", Status(f));
        var d = File.ReadAllBytes(dump);
        Assert.Equal(new byte[] { 1, 2, 3, 0, 0 }, d.Skip(2048 * 512).Take(5));
        Assert.True(d.Skip(3072 * 512).Take(4096).All(b => b == 0));
        Assert.True(d.Skip(4096 * 512).Take(512 * 512 + 8192).All(b => b == 0));

        Answering(() => Call(f, "BsAddPartition"), "extra", "0x1A0000", "0x1000");
        Assert.Equal(("extra", 0x1A0000L, 0x1000L, "manual"), Img(f).Partitions.Select(p => (p.Name, p.Offset, p.Size, p.PType)).Last());
        Answering(() => Call(f, "BsSaveMap"), P("map.json"));
        Assert.Contains("\"extra\"", File.ReadAllText(P("map.json")));

        File.WriteAllText(P("Part_emmc.txt"), "# 1   0x0000100000   0x0000080000   //  boot\r\n# 2   0x0000180000   0x0000100000   //  Ext2/3/4 /system\r\n");
        Answering(() => Call(f, "BsLoadMap"), P("Part_emmc.txt"));
        Assert.Equal("imported map (Skan_dump)", Img(f).Scheme);
        Assert.Equal(new[] { ("boot", 0x100000L), ("system", 0x180000L) }, Img(f).Partitions.Select(p => (p.Name, p.Offset)));
        Answering(() => Call(f, "BsLoadMap"), P("map.json"));
        Assert.Equal(new[] { "boot", "system", "misc", "userdata", "extra" }, Img(f).Partitions.Select(p => p.Name));
    }

    // ------------------------------------------------------------------ Netflix Fixer
    [Fact]
    public void NetflixFixerAutoDetectsMiAndCopiesItsPartitionsOldToNew()
    {
        (string, int, int, byte[])[] Mi(byte v) => new[] { ("factory", 2048, 64, Fill(4096, v)), ("misc", 2112, 64, Fill(512, 1)), ("param", 2176, 64, Fill(4096, (byte)(v + 1))), ("system", 2240, 64, Fill(512, v)) };
        string old = Dump("old.bin", Mi(0x31)), neu = Dump("new.bin", Mi(0x42));
        using var f = BinLab();
        foreach (var (which, path) in new[] { (true, old), (false, neu) })
        {
            Answering(() => Call(f, "NfBrowse", which), path);
            Assert.True(Until(() => Get<EmmcImage>(f, which ? "_nfOld" : "_nfNew") != null && !Get<bool>(f, "_nfBusy")));
        }
        Call(f, "NfPreset", "sony");
        Assert.StartsWith("No eeprom_a / eeprom / pram partition", Get<Label>(f, "_nfStatus").Text);
        Answering(() =>
        {
            Call(f, "NfAuto");
            Assert.True(Until(() => Get<Label>(f, "_nfStatus").Text.StartsWith("Copied")));
            Pump(300);
        }, "Yes", "OK");
        byte[] o = File.ReadAllBytes(old), n = File.ReadAllBytes(neu);
        Assert.Equal(o.Skip(2048 * 512).Take(192 * 512), n.Skip(2048 * 512).Take(192 * 512));
        Assert.Equal(0x42, n[2240 * 512]);
        Assert.Single(Directory.GetDirectories(_dir, "new_netflix_fix_*"));
    }

    // ------------------------------------------------------------------ eMMC Converter
    [Fact]
    public void EmmcConverterTurnsAUfiSetIntoRt809hAndThatIntoEasyJtag()
    {
        var ufi = Directory.CreateDirectory(P("tv_dump")).FullName;
        var user = Enumerable.Range(0, 64 * 1024).Select(i => (byte)(i * 7)).ToArray();
        var ext = new byte[512];
        ext[192] = 8; ext[212] = 128; ext[226] = 1; ext[168] = 1;
        File.WriteAllBytes(Path.Combine(ufi, "userarea.bin"), user);
        File.WriteAllBytes(Path.Combine(ufi, "boot1.bin"), Fill(128 * 1024, 0xB1));
        File.WriteAllBytes(Path.Combine(ufi, "boot2.bin"), Fill(128 * 1024, 0xB2));
        File.WriteAllBytes(Path.Combine(ufi, "ext_csd.bin"), ext);
        using var f = BinLab();
        Call(f, "EcLoadFolder", ufi);
        Assert.Equal(Path.Combine(ufi, "RT809H"), Get<TextBox>(f, "_ecOut").Text);
        Call(f, "EcConvert");
        Assert.True(Until(() => !Get<bool>(f, "_ecBusy") && Get<Label>(f, "_ecStatus").Text.StartsWith("Done")), Get<Label>(f, "_ecStatus").Text);
        Assert.Equal(user, File.ReadAllBytes(Path.Combine(ufi, "RT809H", "tv_dump.BIN")));

        Call(f, "EcLoadFolder", Path.Combine(ufi, "RT809H"));
        Call(f, "EcSetDirection", EcFmt.EasyJtag, false);
        Call(f, "EcConvert");
        Assert.True(Until(() => !Get<bool>(f, "_ecBusy") && Get<Label>(f, "_ecStatus").Text.StartsWith("Done")), Get<Label>(f, "_ecStatus").Text);
        var ej = Directory.GetFiles(Get<TextBox>(f, "_ecOut").Text);
        Assert.Equal(user, File.ReadAllBytes(ej.Single(x => x.Contains("_ROM1_"))));
    }

    // ------------------------------------------------------------------ RPMB / OP-TEE repair
    [Fact]
    public void RpmbRepairWritesANewDumpWithTheOpteePartitionCleared()
    {
        string dump = Dump("tv.bin", ("boot", 2048, 64, Fill(512, 0xAB)), ("optee", 2112, 64, Fill(32 * 1024, 0xEE)), ("system", 2176, 64, Fill(512, 0x5A)));
        var before = File.ReadAllBytes(dump);
        using var f = BinLab();
        Answering(() => Call(f, "RpBrowse"), dump);
        Assert.True(Until(() => Get<EmmcImage>(f, "_rpImg") != null && !Get<bool>(f, "_rpBusy")));
        Assert.Equal(new[] { "optee" }, Get<ListView>(f, "_rpList").CheckedItems.Cast<ListViewItem>().Select(i => i.Text));
        Answering(() => { Call(f, "RpRepair"); Assert.True(Until(() => Get<Label>(f, "_rpStatus").Text.StartsWith("Cleared"))); }, P("fixed.bin"));
        var fixedDump = File.ReadAllBytes(P("fixed.bin"));
        Assert.True(fixedDump.Skip(2112 * 512).Take(64 * 512).All(b => b == 0));
        Array.Clear(before, 2112 * 512, 64 * 512);
        Assert.Equal(before, fixedDump);
        before = File.ReadAllBytes(dump);
        Assert.Equal(0xEE, before[2112 * 512]);
    }

    // ------------------------------------------------------------------ Firmware Update (premium)
    static void Firmware(Action<MainForm> test)
    {
        SetPremium(true);
        try
        {
            using var f = Open();
            Call(f, "ShowPage", "FIRMWARE UPDATE");
            test(f);
        }
        finally { SetPremium(false); }
    }

    [Fact]
    public void FirmwareEngineIsLocatedButRefusedItsDownloadFailsThePinnedShaAndTheDriverInstallReportsWhy()
    {
        string exe = P("STM32CubeProgrammer/bin/STM32_Programmer_CLI.exe"), drv = P("STM32CubeProgrammer/Drivers/DFU_Driver/Driver");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        File.WriteAllText(exe, "MZ");
        foreach (var n in new[] { "installer_x64.exe", "installer_x86.exe", "STM32Bootloader.inf" }) File.WriteAllText(Path.Combine(Directory.CreateDirectory(drv).FullName, n), "");
        Firmware(f =>
        {
            var engine = Get<Label>(f, "_fwEngineLbl");
            Assert.Equal("Update engine not found", engine.Text);
            Answering(() => Call(f, "FwLocateEngine"), exe);
            Assert.Equal("Update engine not found", engine.Text);             // not signed by STMicroelectronics

            var shown = Answering(() => { Call(f, "FwDownloadEngine"); Assert.True(Until(() => engine.Text.Contains("failed"))); Pump(500); }, "OK");
            Assert.Equal("Engine download failed — press FIX ENGINE to retry", engine.Text);
            Assert.Contains("checksum mismatch", string.Join("\n", shown));
            Assert.False(Directory.Exists(SmartClone.Firmware.Stm32Flasher.LocalEngineDir));

            var fi = new FileInfo(exe);   // the test's own call marks the copy trusted
            Get<System.Collections.Concurrent.ConcurrentDictionary<string, bool>>(typeof(SmartClone.Security.TrustedTool), "Cache")
                [fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|STMicroelectronics"] = true;
            Call(f, "FwFindEngine");
            Assert.Equal("Engine incomplete — 7 support file(s) missing", engine.Text);
            Call(f, "FwInstallDriver");
            Assert.True(Until(() => Get<Label>(f, "_fwDevLbl").Text == "USB update driver not installed — press UPDATE to try again"));
            Get<Settings>(f, "_settings").Set("stm32_prog_path", "");
        });
    }

    [Fact]
    public void FirmwareFromTheServerIsRefusedUnsignedAChosenGenuineFileIsTakenAndFlashingStopsAtTheEngine()
    {
        Firmware(f =>
        {
            var server = Get<Label>(f, "_fwServerLbl");
            Assert.True(Until(() => server.Text.StartsWith("Latest firmware is on the server")), server.Text);
            Call(f, "FwDownload");
            Assert.True(Until(() => server.Text == "Download failed — click to try again."));
            Assert.Equal("The downloaded firmware is not signed by BRASALIA — refused.", Get<Label>(f, "_fwStatus").Text);
            Assert.False(Directory.Exists(Path.Combine(Settings.Dir, "firmware")));

            string fw = SmartClone.Firmware.FwServer.DownloadAsync(Get<string[]>(typeof(MainForm), "FwServerUrls"), null).Result, bad = P("bad.bin");
            var bytes = File.ReadAllBytes(fw);
            bytes[bytes.Length - 1] ^= 1;
            File.WriteAllBytes(bad, bytes);
            Call(f, "FwPickFile", bad);
            Assert.Equal("Firmware file is corrupt (checksum failed).", Get<Label>(f, "_fwStatus").Text);
            Answering(() => Call(f, "FwRingClick"), fw);
            Assert.EndsWith("v2.2", Get<Label>(f, "_fwFileLbl").Text);
            Assert.Equal("update", Get<string>(f, "_fwState"));
            Call(f, "FwRingClick");
            Assert.Equal("Update engine not ready — press FIX ENGINE", Get<Label>(f, "_fwStatus").Text);
            Call(f, "FwCheckDevice", (Action<bool>)null);
            Assert.Equal("Update engine not found — press FIX ENGINE", Get<Label>(f, "_fwDevLbl").Text);
            File.Delete(fw);
        });
    }

    // ------------------------------------------------------------------ eMMC Health
    [Fact]
    public void EmmcHealthReadsTheExtCsdFileAndRefusesAShortOne()
    {
        var ext = new byte[512];
        ext[192] = 8; ext[212] = 0x00; ext[213] = 0x00; ext[214] = 0xE9; ext[215] = 0x00; ext[226] = 32; ext[168] = 32;
        ext[267] = 1; ext[268] = 2; ext[269] = 1;
        File.WriteAllBytes(P("chip.EXT_CSD"), ext);
        File.WriteAllBytes(P("short.bin"), new byte[100]);
        using var f = Open();
        Call(f, "ShowPage", "BIN LAB");
        Answering(() => Call(f, "EhBrowse"), P("chip.EXT_CSD"));
        Assert.Equal("HEALTHY by its own counter", Get<Label>(f, "_ehVerdict").Text);
        Assert.Equal("up to 20% of rated life", Get<Label>(f, "_ehPct").Text);
        var rows = Get<ListView>(f, "_ehList").Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems[1].Text);
        Assert.StartsWith("7.", rows["User capacity"]);
        Answering(() => Call(f, "EhBrowse"), P("short.bin"));
        Assert.StartsWith("This file is 100 bytes", Get<Label>(f, "_ehInfo").Text);
        Assert.Equal("—", Get<Label>(f, "_ehVerdict").Text);
    }
}
