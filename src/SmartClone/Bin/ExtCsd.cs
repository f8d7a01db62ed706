using System;

namespace SmartClone.Bin
{
/// <summary>
/// eMMC EXT_CSD - the 512-byte register block a cloner reads from the chip.
///
/// It is the chip's *own* report of its internal blocks: how many times the flash
/// has been erased, and how "worn out" those blocks are. The health verdict is keyed off
/// DEVICE_LIFE_TIME_EST_TYP_A/B (bytes 268/269) and PRE_EOL_INFO (byte 267).
///
/// It is 512 bytes wherever it comes from: read off the bus, or saved as a .ext_csd file
/// (SD and NVMe have no EXT_CSD at all).
/// </summary>
public sealed class ExtCsdInfo
{
    /// <summary>Parsed.</summary>
    public bool Valid;
    /// <summary>EXT_CSD_REV - the eMMC version (8 is 5.1, 7 is 5.0…).</summary>
    public int Rev;
    /// <summary>Version name.</summary>
    public string Version = "";
    /// <summary>User areas in 512-byte sectors (SEC_COUNT) - the real addressed capacity.</summary>
    public long SecCount;
    /// <summary>SEC_COUNT * 512.</summary>
    public long UserBytes;
    /// <summary>Boot partition size, in bytes.</summary>
    public long BootBytes;
    /// <summary>RPMB partition size, in bytes.</summary>
    public long RpmbBytes;
    /// <summary>PRE_EOL_INFO (byte 267) - the raw value.</summary>
    public int PreEol;
    /// <summary>DEVICE_LIFE_TIME_EST_TYP_A (byte 268) - raw value. 0 not reported, 1..10 ten % bands, 0x0B exceeded.</summary>
    public int LifeA;
    /// <summary>DEVICE_LIFE_TIME_EST_TYP_B (byte 269) - the same, for the second block population.</summary>
    public int LifeB;
    /// <summary>PRE_EOL_INFO as words.</summary>
    public string PreEolText = "";
    /// <summary>DEVICE_LIFE_TIME_EST_TYP_A as words.</summary>
    public string LifeAText = "";
    /// <summary>DEVICE_LIFE_TIME_EST_TYP_B as words.</summary>
    public string LifeBText = "";
    /// <summary>Worn blocks use, in percent - the worse Type A/B band times 10 (capped at 100), -1 when not reported.</summary>
    public int LifePercent = -1;
    /// <summary>Health level of the package.</summary>
    public int Level;
    /// <summary>One-line verdict.</summary>
    public string Verdict = "";
    /// <summary>Set when the buffer is too short to be an EXT_CSD.</summary>
    public string Error = "";
}

/// <summary>Pure .NET parse of the EXT_CSD eMMC register block - byte offsets are JEDEC's, fixed.</summary>
public static class ExtCsd
{
    /// <summary>
    /// Folds anything outside 1..11 to 0, so reserved values count as no wear. 11 (0x0B, exceeded)
    /// is kept so it ranks above band 10.
    /// </summary>
    static int Band(int v) { return v < 1 || v > 11 ? 0 : v; }

    /// <summary>DEVICE_LIFE_TIME_EST_TYP_A/B and PRE_EOL_INFO - fixed JEDEC EXT_CSD bytes.</summary>
    static string LifeText(int v)
    {
        if (v == 0) return "not reported";
        if (v == 0x0B) return "exceeded rated life - replace (0x0B)";
        if (v >= 1 && v <= 10) return ((v - 1) * 10) + "-" + (v * 10) + "% used (0x" + v.ToString("X2") + ")";
        return "unknown (0x" + v.ToString("X2") + ")";
    }

    static string EolText(int v)
    {
        switch (v)
        {
            case 0: return "not reported";
            case 1: return "Normal";
            case 2: return "Warning - 80% of reserved blocks used";
            case 3: return "Urgent - replace soon";
            default: return "unknown (0x" + v.ToString("X2") + ")";
        }
    }

    static string RevName(int r)
    {
        switch (r)
        {
            case 8: return "eMMC 5.1";
            case 7: return "eMMC 5.0";
            case 6: return "eMMC 4.5 / 4.51";
            case 5: return "eMMC 4.41";
            case 3: return "eMMC 4.3";
            case 2: return "eMMC 4.2";
            case 1: return "eMMC 4.1";
            case 0: return "eMMC 4.0";
            default: return "rev 0x" + r.ToString("X2");
        }
    }

    /// <summary>Parse a 512-byte EXT_CSD buffer.</summary>
    public static ExtCsdInfo Parse(byte[] b)
    {
        var info = new ExtCsdInfo();
        // A short or null buffer returns with Valid false and LifePercent still -1. A longer
        // buffer is accepted, and only its first 512 bytes are read.
        if (b == null || b.Length < 512)
        {
            info.Error = "An EXT_CSD is 512 bytes; this file is " + (b == null ? 0 : b.Length) + " bytes.";
            return info;
        }

        info.Rev = b[192];
        info.Version = RevName(info.Rev);
        // SEC_COUNT is little-endian in bytes 212..215. The uint cast stops a top byte of 0x80 or
        // more from making the int negative. Bytes 00 00 A4 03 give 0x03A40000 = 61,079,552
        // sectors, or 31,272,730,624 bytes.
        info.SecCount = (uint)(b[212] | b[213] << 8 | b[214] << 16 | b[215] << 24);
        info.UserBytes = info.SecCount * 512L;
        // The size byte counts 128 KiB units: 0x20 (32) gives 4,194,304 bytes.
        info.BootBytes = b[226] * 128L * 1024L;
        // RPMB uses the same 128 KiB unit as the boot size above.
        info.RpmbBytes = b[168] * 128L * 1024L;
        info.PreEol = b[267];
        info.LifeA = b[268];
        info.LifeB = b[269];
        info.PreEolText = EolText(info.PreEol);
        info.LifeAText = LifeText(info.LifeA);
        info.LifeBText = LifeText(info.LifeB);
        int worst = Math.Max(Band(info.LifeA), Band(info.LifeB));
        // A=3 and B=0 give 30. A=3 and B=0x0B give 11*10 = 110, capped at 100. Zero or reserved
        // values in both give -1.
        info.LifePercent = worst > 0 ? Math.Min(100, worst * 10) : -1;

        // Two populations: the SLC cache and the main MLC area age separately.
        bool replace = info.PreEol == 3 || info.LifeA == 11 || info.LifeB == 11 || worst >= 10;
        // Band 7 means 60-70% of rated life used.
        bool aging = info.PreEol == 2 || worst >= 7;
        // Order matters: replace is tested before aging, so a chip matching both gets Level 2.
        // Level 3 means not reported, so Level is not a severity scale above 2.
        if (replace) { info.Level = 2; info.Verdict = "REPLACE - the chip reports end of life"; }
        else if (aging) { info.Level = 1; info.Verdict = "AGING - plan to replace it"; }
        else if (worst >= 1 || info.PreEol == 1) { info.Level = 0; info.Verdict = "HEALTHY by its own counter"; }
        else { info.Level = 3; info.Verdict = "Health not reported by this chip"; }

        // Valid is set only once every field is filled.
        info.Valid = true;
        return info;
    }
}
}
