/*
 * Describes a detected memory chip and decodes the three SPI ID bytes (manufacturer, memory type,
 * capacity) into one. SpiDecode looks up the manufacturer in SpiMfg and the capacity name in
 * SpiCapName, and turns the capacity byte into a byte size. SpiFlashSizes and EepromSizes are
 * fixed lists for choosing a size by hand, and FmtSize renders byte counts for display.
 * ChipProfile only holds settings passed to its constructor.
 */
using System.Collections.Generic;

namespace SmartClone.Protocol
{
    public class ChipInfo
    {
        public ChipType Type;
        public string Name = "";
        public string Mfg = "";
        public long Size;             // 0 = unknown
        public int AddrBytes = 1;
        /// <summary>
        /// Example: bytes 0xEF, 0x40, 0x18 pack to 0xEF4018.
        /// </summary>
        public int Jedec;             // pack(mfg,mtype,cap)
        public byte[] RawJedec;
        public bool SizeKnown => Size > 0;
        /// <summary>
        /// MemberwiseClone is shallow, so a clone shares the same RawJedec array with the original.
        /// </summary>
        public ChipInfo Clone() => (ChipInfo)MemberwiseClone();
    }

    public static class ChipDb
    {
        /// <summary>
        /// Both all-zero and all-ones bytes count as empty.
        /// </summary>
        static bool Blank(int b) => b == 0 || b == 255;

        // A blank (0x00 / 0xFF) manufacturer byte means no chip was detected.
        public static ChipInfo SpiDecode(int mfg, int mtype, int cap)
        {
            if (Blank(mfg) && Blank(mtype) && Blank(cap)) return null;
            if (Blank(mfg)) return null;
            // An unlisted manufacturer gets a hex placeholder name and the prefix "SPI", so the
            // name becomes e.g. "SPI128".
            if (!SpiMfg.TryGetValue(mfg, out var v))
                v = new[] { $"Unknown(0x{mfg:X2})", "SPI" };
            // The capacity byte is a power-of-two exponent: 0x18 (24) gives 16,777,216 bytes (16
            // MB). Values outside 1..34 leave Size at 0, so SizeKnown is false.
            long size = (cap >= 1 && cap <= 34) ? (1L << cap) : 0;
            // The suffix is appended to the part prefix, e.g. manufacturer 0xEF with capacity 0x18
            // gives "W25Q128".
            string capS = SpiCapName.TryGetValue(cap, out var c) ? c : $"(0x{cap:X2})";
            return new ChipInfo
            {
                Type = ChipType.Flash, Name = v[1] + capS, Mfg = v[0],
                Size = size, Jedec = (mfg << 16) | (mtype << 8) | cap,
                RawJedec = new byte[] { (byte)mfg, (byte)mtype, (byte)cap }
            };
        }

        /// <summary>
        /// Uses 1024-based units with one decimal: 1536 gives "1.5 KB". Just below 1 MB, rounding
        /// can show "1024.0 KB".
        /// </summary>
        public static string FmtSize(long n)
        {
            if (n >= 1048576) return $"{n / 1048576.0:0.0} MB";
            if (n >= 1024) return $"{n / 1024.0:0.0} KB";
            return n + " B";
        }

        // ---- Custom-size options ----
        public class SizeOption
        {
            public string Label; public long Size; public int AddrBytes;
            public SizeOption(string l, long s, int a) { Label = l; Size = s; AddrBytes = a; }
            /// <summary>
            /// The dropdown shows only the label, so Size and AddrBytes travel with the selected
            /// item.
            /// </summary>
            public override string ToString() => Label;   // dropdown text
        }

        /// <summary>
        /// Twelve power-of-two sizes from 64 KB to 128 MB. Each carries 0 as AddrBytes, unlike the
        /// EEPROM list.
        /// </summary>
        public static readonly SizeOption[] SpiFlashSizes = {
            new SizeOption("64 KB   (512 Kbit)", 65536L, 0),
            new SizeOption("128 KB  (1 Mbit)", 131072L, 0),
            new SizeOption("256 KB  (2 Mbit)", 262144L, 0),
            new SizeOption("512 KB  (4 Mbit)", 524288L, 0),
            new SizeOption("1 MB    (8 Mbit)", 1048576L, 0),
            new SizeOption("2 MB    (16 Mbit)", 2097152L, 0),
            new SizeOption("4 MB    (32 Mbit)", 4194304L, 0),
            new SizeOption("8 MB    (64 Mbit)", 8388608L, 0),
            new SizeOption("16 MB   (128 Mbit)", 16777216L, 0),
            new SizeOption("32 MB   (256 Mbit)", 33554432L, 0),
            new SizeOption("64 MB   (512 Mbit)", 67108864L, 0),
            new SizeOption("128 MB  (1 Gbit)", 134217728L, 0),
        };
        /// <summary>
        /// Parts up to 24C16 use 1 address byte, and 24C32 and larger use 2.
        /// </summary>
        public static readonly SizeOption[] EepromSizes = {
            new SizeOption("24C01", 128L, 1), new SizeOption("24C02", 256L, 1),
            new SizeOption("24C04", 512L, 1), new SizeOption("24C08", 1024L, 1),
            new SizeOption("24C16", 2048L, 1), new SizeOption("24C32", 4096L, 2),
            new SizeOption("24C64", 8192L, 2), new SizeOption("24C128", 16384L, 2),
            new SizeOption("24C256", 32768L, 2),
        };

        /// <summary>
        /// Key is the manufacturer ID byte. Element 0 becomes ChipInfo.Mfg and element 1 the
        /// part-name prefix.
        /// </summary>
        public static readonly Dictionary<int, string[]> SpiMfg = new Dictionary<int, string[]> {
            {0xEF,new[]{"Winbond","W25Q"}},{0xC8,new[]{"GigaDevice","GD25Q"}},
            {0xC2,new[]{"Macronix","MX25L"}},{0x85,new[]{"Puya","P25Q"}},
            {0x1C,new[]{"EON","EN25Q"}},{0xBF,new[]{"SST/Microchip","SST25VF"}},
            {0x9D,new[]{"ISSI","IS25LP"}},{0x20,new[]{"Micron/Numonyx","N25Q"}},
            {0x01,new[]{"Spansion/Cypress","S25FL"}},{0x0B,new[]{"XTX","XT25F"}},
            {0x68,new[]{"BOYA","BY25Q"}},{0x1F,new[]{"Atmel/Adesto","AT25SF"}},
            {0x37,new[]{"AMIC","A25LQ"}},{0x7F,new[]{"AMIC/PMC","PM25LQ"}},
            {0x8C,new[]{"ESMT","F25L"}},{0xA1,new[]{"Fudan Micro","FM25Q"}},
            {0x5E,new[]{"Zbit Semi","ZB25VQ"}},{0x25,new[]{"Zetta Device","ZD25Q"}},
            {0xD8,new[]{"PCT","PCT26VF"}},{0x0E,new[]{"FMD","FT25H"}},
            {0xE0,new[]{"Paragon","PN25F"}},{0xBA,new[]{"Zempro","ZP25"}},
            {0x4A,new[]{"Solaris/ESI","ES25P"}},{0x54,new[]{"XTXTECH","XT25W"}},
            {0xCD,new[]{"TH Semi","TH25Q"}},{0x52,new[]{"Alliance Mem","AS25F"}},
            {0x34,new[]{"Cypress/Infin","S25HL"}},{0xAB,new[]{"Douqi Tech","DQ25Q"}},
            {0x5C,new[]{"Elan Micro","EL25T"}},{0x0D,new[]{"Fidelix","FM25Q"}},
            {0x62,new[]{"Sanyo","LE25U"}},{0xC4,new[]{"GT Semi","GT25Q"}},
            {0xF8,new[]{"Dosilicon","DS25M"}},{0x2C,new[]{"Micron (2C)","MT25Q"}},
        };
        /// <summary>
        /// Keys are capacity bytes 0x10 to 0x1C, that is 64 KB to 256 MB by the shift in SpiDecode.
        /// Values are the part-number capacity suffixes.
        /// </summary>
        public static readonly Dictionary<int, string> SpiCapName = new Dictionary<int, string> {
            {0x10,"05"},{0x11,"10"},{0x12,"20"},{0x13,"40"},{0x14,"80"},
            {0x15,"16"},{0x16,"32"},{0x17,"64"},{0x18,"128"},{0x19,"256"},
            {0x1A,"512"},{0x1B,"01G"},{0x1C,"02G"},
        };
    }

    public class ChipProfile
    {
        public string[] Keys;
        public int IntervalMs;
        public string[] RecoveryCmds;
        public string Name;
        public string WdtOff, SelfReboot;
        /// <summary>
        /// wdtOff and selfReboot are optional and stay null when omitted.
        /// </summary>
        public ChipProfile(string[] k, int ms, string[] cmds, string name, string wdtOff = null, string selfReboot = null)
        { Keys = k; IntervalMs = ms; RecoveryCmds = cmds; Name = name; WdtOff = wdtOff; SelfReboot = selfReboot; }
    }
}
