using System.Diagnostics;
using System.IO;
using SmartClone.Protocol;

namespace SmartClone.Tests;

/// <summary>Runs stubs/programmer/start (idempotent) and hands out connections to the stand-in box.</summary>
public class ProgrammerStandIn
{
    public static readonly string State = "/tmp/smartclone-programmer";
    public static readonly string Stubs = FindStubs();
    public string Port { get; private set; }

    public ProgrammerStandIn() => Start();

    static string FindStubs()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs/programmer/start"))) return Path.Combine(d.FullName, "stubs/programmer");
        throw new DirectoryNotFoundException("stubs/programmer");
    }

    /// <summary>Runs a stand-in script; with <paramref name="state"/>, for a box of its own kept in that folder.</summary>
    public static string Run(string script, string state = null)
    {
        var psi = new ProcessStartInfo("bash", Path.Combine(Stubs, script)) { RedirectStandardOutput = true, UseShellExecute = false };
        if (state != null) psi.EnvironmentVariables["PROGRAMMER_STATE"] = state;
        using var p = Process.Start(psi);
        string o = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(); return o;
    }

    public void Start() => Port = Run("start");

    /// <summary>Runs body with device.json edited, then puts it back.</summary>
    public static void WithConfig(string from, string to, Action body)
    {
        string cfg = Path.Combine(State, "device.json"), orig = File.ReadAllText(cfg);
        try { File.WriteAllText(cfg, orig.Replace(from, to)); body(); }
        finally { File.WriteAllText(cfg, orig); }
    }

    public CdcProgrammer Connect()
    {
        var p = new CdcProgrammer();
        Assert.Null(p.Connect(Port));
        return p;
    }
}

[CollectionDefinition("programmer")]
public class ProgrammerCollection : ICollectionFixture<ProgrammerStandIn> { }

[Collection("programmer")]
public class DeviceTests(ProgrammerStandIn box)
{
    [Fact]
    public void ConnectFindsTheBoxAmongThePortsWithItsInfo()
    {
        Assert.Contains(CdcProgrammer.GetPorts(), e => e.Port == box.Port);
        var p = box.Connect();
        Assert.Equal("SMART CLONE", p.DevName);
        Assert.Equal("1.7.2", p.DevVersion);
        Assert.Equal("SC2-0417-2291", p.DevSerial);
        Assert.True(p.LinkAlive && p.Probe(2000, null));
        p.Disconnect();
        Assert.False(p.Connected);
    }

    [Fact]
    public void ADeviceReportingAnotherNameIsRefused()
    {
        ProgrammerStandIn.WithConfig("SMART CLONE", "CH340 BRIDGE", () =>
        {
            var p = new CdcProgrammer();
            Assert.Contains("reports 'CH340 BRIDGE'", p.Connect(box.Port));
            Assert.False(p.Connected);
        });
    }

    [Fact]
    public void SpiFlashDetectReadEraseProgramVerify()
    {
        var p = box.Connect();
        var chip = p.AutoDetect();
        Assert.Equal("Winbond", chip.Mfg);
        Assert.Equal("W25Q80", chip.Name);
        Assert.Equal(1 << 20, chip.Size);
        var data = new byte[64 * 1024];
        new Random(1).NextBytes(data);
        Assert.True(p.FlashWriteAll(data, null, false));
        var back = p.FlashReadAll(chip.Size, null);
        Assert.Equal(data, back.Take(data.Length).ToArray());
        // programming without an erase can only clear bits: the verify sees the difference
        var other = data.Select(b => (byte)~b).ToArray();
        Assert.True(p.FlashProgram(other, null, false));
        Assert.All(p.FlashReadAll(4096, null), b => Assert.Equal(0, b));
        Assert.True(p.FlashEraseChip());
        Assert.All(p.FlashReadAll(chip.Size, null), b => Assert.Equal(0xFF, b));
        p.Disconnect();
    }

    [Fact]
    public void EepromDetectSetSizeWriteReadBack() => ProgrammerStandIn.WithConfig("\"spi\"", "\"eeprom\"", () =>
    {
        var p = box.Connect();
        Assert.Equal(ChipType.Eeprom, p.AutoDetect().Type);
        Assert.False(p.EepromSetSize(65536));
        Assert.True(p.EepromSetSize(1024));
        var data = new byte[1024];
        new Random(2).NextBytes(data);
        Assert.True(p.EepromWriteAll(data, null));
        Assert.Equal(data, p.EepromReadAll(1024, null));
        Assert.True(p.EepromErase(1024, null));
        Assert.All(p.EepromReadAll(1024, null), b => Assert.Equal(0xFF, b));
        p.Disconnect();
    });

    [Fact]
    public void EmmcInfoReadWriteVerify()
    {
        var p = box.Connect();
        Assert.True(p.EmmcProbeCard().Present);
        var info = p.EmmcGetInfo();
        Assert.Equal("Samsung", info.Mfg);
        Assert.Equal(64L << 20, info.SizeBytes);
        Assert.Equal(4096, info.BootKb);
        Assert.Equal(512, info.RpmbKb);
        Assert.StartsWith("150100384754463452", info.CidHex);
        var data = new byte[40 * 512];
        new Random(3).NextBytes(data);
        Assert.Equal(40, p.EmmcWriteStream(CdcProgrammer.EMMC_PART_BOOT1, 100, new MemoryStream(data), 40, null));
        Assert.Equal(-1, p.EmmcVerifyStream(CdcProgrammer.EMMC_PART_BOOT1, 100, new MemoryStream(data), 40, 4, null));
        data[17 * 512 + 5] ^= 1;
        Assert.Equal(117, p.EmmcVerifyStream(CdcProgrammer.EMMC_PART_BOOT1, 100, new MemoryStream(data), 40, 4, null));
        var read = new MemoryStream();
        p.EmmcReadStream(CdcProgrammer.EMMC_PART_USER, 100, 40, 1, (chunk, _) => read.Write(chunk, 0, chunk.Length));
        Assert.NotEqual(data, read.ToArray());      // the user area is its own partition
        Assert.Throws<IOException>(() => p.EmmcWriteStream(CdcProgrammer.EMMC_PART_RPMB, 0, new MemoryStream(data), 1, null));
        p.Disconnect();
    }

    [Fact]
    public void IrRemotePressIsReadAndDecoded()
    {
        var p = box.Connect();
        Assert.True(p.IrStart());
        File.WriteAllText(Path.Combine(ProgrammerStandIn.State, "ir_queue.txt"), "nec 0x04 0x08\n");
        var t = p.ReadIrFrame(3000);
        p.IrStop();
        var r = IrDecode.Decode(t);
        Assert.Equal(("NEC", 4, 8, true), (r.Protocol, r.Address, r.Command, r.Valid));
        p.Disconnect();
    }

    [Fact]
    public void StoppingTheBoxIsNoticedAsALostLink()
    {
        var p = box.Connect();
        try
        {
            ProgrammerStandIn.Run("stop");
            Assert.False(p.Probe(1000, null));
            Assert.False(p.LinkAlive);
            Assert.False(CdcProgrammer.PortPresent(box.Port));
        }
        finally { p.Disconnect(); box.Start(); }
    }
}
