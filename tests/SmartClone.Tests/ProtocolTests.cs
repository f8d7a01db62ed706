using SmartClone.Protocol;

namespace SmartClone.Tests;

public class ProtocolTests
{
    [Fact]
    public void BootLogWithAuthFailAndRebootLoopIsDiagnosed()
    {
        var an = new BootLogAnalyzer();
        foreach (var l in new[] { "BL2 Built : 10:20:00", "DRAM: 1 GiB", "AUTH FAIL at stage 2",
                                  "BL2 Built : 10:20:00", "BL2 Built : 10:20:00" })
            an.AnalyzeLine(l);
        an.FinalizeLog();
        Assert.True(an.Bootloop);
        Assert.Contains(an.Results, r => r.Component == "Secure Boot" && r.Severity == Sev.Fail);
        Assert.Contains(an.Results, r => r.Component == "CPU/RAM" && r.Severity == Sev.Crit);
        Assert.Equal(Sev.Crit, an.WorstFirst().First().Severity);

        var ok = new BootLogAnalyzer();
        foreach (var l in new[] { "U-Boot 2015.01", "Starting kernel ...", "Starting kernel ..." }) ok.AnalyzeLine(l);
        ok.FinalizeLog();
        Assert.False(ok.Bootloop);
        var kernel = Assert.Single(ok.Results, r => r.Component == "Boot" && r.Problem == "Kernel started");
        Assert.Equal(2, kernel.Hits);
        Assert.Contains(ok.Results, r => r.Problem.StartsWith("Boot OK"));
    }

    [Fact]
    public void UartPromptsAreToldFromLogLines()
    {
        foreach (var p in new[] { "=> ", "MBoot> ", "root@mt5882:/ # ", "console:/ $", "/ # ", "<< MStar >>#" })
            Assert.True(UartDetect.IsPrompt(p), p);
        foreach (var l in new[] { "Hit any key to stop autoboot: 3", "[    1.234] init: done.", "error at 0x10 > limit", "" })
            Assert.False(UartDetect.IsPrompt(l), l);
        Assert.True(UartDetect.IsBootloaderPrompt("=> "));
        Assert.False(UartDetect.IsBootloaderPrompt("root@android:/ #"));
    }

    [Fact]
    public void MmcPartTablesKeepTheLastTableAndSkipEmptyAmlogicRows()
    {
        string log = "Partition Map for MMC device 0\n  1: boot 2048 @ 0\n\n"
                   + "Partition Map for MMC device 0\n  1: boot 4096 @ 2048\n  2: system 8192 @ 6144\n";
        var p = PartitionEngine.ParseMmcPart(log);
        Assert.Equal(new[] { "boot", "system" }, p.Select(x => x.Name));
        Assert.Equal(4096L * 512, p[0].SizeBytes);
        Assert.Equal("0x1800", p[1].BaseHex);

        var aml = PartitionEngine.ParseMmcPart("Partition Type: AML\n 0 0 8192 0 - bootloader\n 1 8192 0 0 - empty\n 2 8192 1024 0 - logo\n\n");
        Assert.Equal(new[] { "bootloader", "logo" }, aml.Select(x => x.Name));
        Assert.Equal("0x1080000", PartitionEngine.GuessRam("mmc read 0x1080000 0x4000 0x100"));
    }

    static int[] NecFrame(int addr, int cmd)
    {
        var t = new List<int> { 9000, 4500 };
        uint code = (uint)((cmd ^ 0xFF) << 24 | cmd << 16 | (addr ^ 0xFF) << 8 | addr);
        for (int i = 0; i < 32; i++) { t.Add(560); t.Add(((code >> i) & 1) != 0 ? 1690 : 560); }
        t.Add(560);
        return t.ToArray();
    }

    [Fact]
    public void IrFramesDecodeByProtocolAndUnknownBurstsGetAStableRawId()
    {
        var nec = IrDecode.Decode(NecFrame(0x04, 0x08));
        Assert.Equal(("NEC", 0x04, 0x08, true), (nec.Protocol, nec.Address, nec.Command, nec.Valid));

        // RC-5 start bits 1 1, toggle 0, address 5, command 12, in 889 µs halves from the first mark to the last
        var rc5 = IrDecode.Decode(new[] { 889, 889, 1778, 889, 889, 889, 889, 1778, 1778, 1778, 1778, 889, 889, 1778, 889, 889, 1778, 889, 889 });
        Assert.Equal(("RC5", 5, 12, 14), (rc5.Protocol, rc5.Address, rc5.Command, rc5.Bits));

        var sony = new List<int> { 2400, 600 };
        int code = 0x15 | (0x01 << 7);                     // command 21, address 1, 12 bits LSB first
        for (int i = 0; i < 12; i++) { sony.Add(((code >> i) & 1) != 0 ? 1200 : 600); sony.Add(600); }
        var s = IrDecode.Decode(sony.ToArray());
        Assert.Equal(("Sony SIRC 12-bit", 1, 0x15), (s.Protocol, s.Address, s.Command));

        var raw = new[] { 300, 300, 5000, 300 };
        Assert.False(IrDecode.Decode(raw).Valid);
        Assert.Equal(IrDecode.Decode(raw).Hex, IrDecode.Decode(new[] { 310, 290, 5010, 300 }).Hex);
    }
}
