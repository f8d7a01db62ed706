using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SmartClone.Firmware;

namespace SmartClone.Bin
{
    /// <summary>One partition of an eMMC dump; Label is its row name (P1, P2 ...).</summary>
    public sealed class BsPart
    {
        public int Index;
        public string Name = "", PType = "", TypeId = "", Scheme = "", Guid = "";
        public long StartLba, EndLba, Offset, Size;
        public int Sector = 512;
        public ulong Attrs;
        public bool Truncated;
        public string Content = "";
        public string Label => "P" + Index;
    }

    public class ImageError : Exception
    {
        public ImageError(string message) : base(message) { }
    }

    /// <summary>eMMC dump set layouts: UFI (plain files), RT809H, EasyJTAG.</summary>
    public enum EcFmt { Ufi, Rt809h, EasyJtag }

    /// <summary>Byte and text helpers of Bin Studio (Python-style strip/format, little-endian reads, tables).</summary>
    public static class Bs
    {
        public static string Human(long n)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = n;
            int u = 0;
            while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return u == 0 ? n + " B" : v.PyFixed(2) + " " + units[u];
        }

        public static string Safe(string name)
        {
            var s = Regex.Replace(name ?? "", @"[^A-Za-z0-9._-]+", "_").Trim('_', '.');
            return s.Length > 0 ? s : "part";
        }

        public static string Hex(long v) => v.ToString("X", CultureInfo.InvariantCulture);

        public static string PyFixed(this double v, int digits) =>
            v.ToString("F" + digits, CultureInfo.InvariantCulture);

        public static string PyStrip(this string s, string chars = null) =>
            s == null ? "" : chars == null ? s.Trim() : s.Trim(chars.ToCharArray());

        public static string[] PySplitLines(string s)
        {
            var lines = Regex.Split(s ?? "", "\r\n|[\n\r\v\f\x1c\x1d\x1e\x85\u2028\u2029]");
            return lines.Length > 0 && lines[lines.Length - 1].Length == 0 ? lines.Take(lines.Length - 1).ToArray() : lines;
        }

        /// <summary>d[off:off+len], clamped to the array like a Python slice.</summary>
        public static byte[] Slice(byte[] d, int off, int len)
        {
            off = Math.Min(Math.Max(off, 0), d.Length);
            var r = new byte[Math.Max(0, Math.Min(len, d.Length - off))];
            Buffer.BlockCopy(d, off, r, 0, r.Length);
            return r;
        }

        /// <summary>Latin-1: one byte per char.</summary>
        public static byte[] B(string s) => s.Select(c => (byte)c).ToArray();

        /// <summary>First pat in buf[start..len), or -1.</summary>
        public static int Find(byte[] buf, int len, byte[] pat, int start)
        {
            if (start < 0 || start > len - pat.Length) return -1;
            int i = new ReadOnlySpan<byte>(buf, start, len - start).IndexOf(pat);
            return i < 0 ? -1 : start + i;
        }

        public static bool StartsWith(byte[] b, string magic) => EqAt(b, 0, magic);

        public static bool EqAt(byte[] b, int o, string magic)
        {
            if (o < 0 || o + magic.Length > b.Length) return false;
            for (int i = 0; i < magic.Length; i++)
                if (b[o + i] != (byte)magic[i]) return false;
            return true;
        }

        public static int U16(byte[] b, int o) => BitConverter.ToUInt16(b, o);
        public static uint U32(byte[] b, int o) => BitConverter.ToUInt32(b, o);
        public static ulong U64(byte[] b, int o) => BitConverter.ToUInt64(b, o);
        public static ulong U64BE(byte[] b, int o) => BinaryPrimitives.ReadUInt64BigEndian(new ReadOnlySpan<byte>(b, o, 8));

        public static uint Crc32(byte[] b) => FwLock.Crc32(b, 0, b.Length);

        /// <summary>A GUID as stored on disk (mixed endian), upper case.</summary>
        public static string GuidStr(byte[] b, int o) => new Guid(Slice(b, o, 16)).ToString().ToUpperInvariant();

        public static string Utf16Ignore(byte[] b, int o, int len) =>
            Encoding.Unicode.GetString(b, o, Math.Max(0, Math.Min(len, b.Length - o)) & ~1);

        /// <summary>ASCII text up to the first NUL, stripped.</summary>
        public static string Clean(byte[] b, int o, int len)
        {
            var sb = new StringBuilder();
            for (int i = o; i < Math.Min(o + len, b.Length) && b[i] != 0; i++)
                if (b[i] < 128) sb.Append((char)b[i]);
            return sb.ToString().Trim();
        }

        public static readonly Encoding Utf8Ignore =
            Encoding.GetEncoding(65001, new EncoderReplacementFallback(""), new DecoderReplacementFallback(""));

        public static readonly Dictionary<string, string> GptTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "C12A7328-F81F-11D2-BA4B-00A0C93EC93B", "EFI System" },
            { "21686148-6449-6E6F-744E-656564454649", "BIOS boot" },
            { "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7", "Microsoft basic data" },
            { "0FC63DAF-8483-4772-8E79-3D69D8477DE4", "Linux filesystem" },
            { "0657FD6D-A4AB-43C4-84E5-0933C84B4F4F", "Linux swap" },
            { "E6D6D379-F507-44C2-A23C-238F2A3DF928", "Linux LVM" },
            { "A19D880F-05FC-4D3B-A006-743F0F84911E", "Linux RAID" },
            { "933AC7E1-2EB4-4F13-B844-0E14E2AEF915", "Linux home" },
        };

        public static readonly Dictionary<int, string> MbrTypes = new Dictionary<int, string>
        {
            { 0x01, "FAT12" }, { 0x04, "FAT16 <32M" }, { 0x05, "Extended" }, { 0x06, "FAT16" },
            { 0x07, "NTFS/exFAT" }, { 0x0B, "FAT32" }, { 0x0C, "FAT32 LBA" }, { 0x0E, "FAT16 LBA" },
            { 0x0F, "Extended LBA" }, { 0x82, "Linux swap" }, { 0x83, "Linux" }, { 0x85, "Linux extended" },
            { 0x8E, "Linux LVM" }, { 0xEE, "GPT protective" }, { 0xEF, "EFI System" },
        };

        public static readonly HashSet<int> ExtendedTypes = new HashSet<int> { 0x05, 0x0F, 0x85 };

        public static readonly int[] SectorCandidates = { 512, 4096 };

        /// <summary>Files that are not raw dumps: {magic, what it is, what to do}.</summary>
        public static readonly string[][] Containers =
        {
            new[] { "PK\x03\x04", "ZIP archive", "Unpack it and open the dump inside." },
            new[] { "Rar!", "RAR archive", "Unpack it and open the dump inside." },
            new[] { "7z\xbc\xaf\x27\x1c", "7-Zip archive", "Unpack it and open the dump inside." },
            new[] { "\x1f\x8b\x08", "gzip file", "Unpack it and open the dump inside." },
            new[] { "\xfd" + "7zXZ\0", "xz file", "Unpack it and open the dump inside." },
            new[] { "ustar", "tar archive", "Unpack it and open the dump inside." },
            new[] { ":\xff&\xed", "Android sparse image", "Turn it into a raw image first (simg2img)." },
        };

        /// <summary>Partition-table and vendor signatures: {magic, name}.</summary>
        public static readonly string[][] MagicTable =
        {
            new[] { "EFI PART", "GPT header" },
            new[] { "softw411", "sunxi MBR" },
            new[] { "softw311", "sunxi MBR v3" },
            new[] { "PARM", "Rockchip PARM" },
            new[] { "v\x98" + "4\x12", "Samsung PIT" },
            new[] { "@X\0\0", "MStar table" },
            new[] { "MTK_BLOADER_INFO", "MTK preloader" },
            new[] { "BRLYT", "MTK BRLYT" },
            new[] { "EMMC_BOOT", "MTK EMMC_BOOT" },
            new[] { "AMLC", "Amlogic AMLC" },
            new[] { "@AML", "Amlogic @AML" },
            new[] { "MPT\0", "Amlogic MPT" },
        };

        public static string MagicName(string magic) => MagicTable.FirstOrDefault(m => m[0] == magic)?[1];

        static readonly (int At, string Magic, string Name)[] Sniffs =
        {
            (0, "ANDROID!", "Android boot image"), (0, "VNDRBOOT", "Android vendor boot"),
            (0, "AVB0", "AVB vbmeta"), (0, "hsqs", "SquashFS"), (1024, "\x10\x20\xf5\xf2", "F2FS"),
            (0, ":\xff&\xed", "Android sparse image"), (0, "UBI#", "UBI"), (82, "FAT32", "FAT32"),
            (54, "FAT", "FAT"), (3, "NTFS    ", "NTFS"), (3, "EXFAT   ", "exFAT"),
            (8, "AML_RES!", "Amlogic logo (AML_RES!)"), (0, "\xd0\x0d\xfe\xed", "device tree (DTB)"),
        };

        /// <summary>What a partition's first block holds; "" when unknown.</summary>
        public static string SniffContent(byte[] b)
        {
            if (b.Length == 0) return "";
            if (b.All(x => x == 0)) return "empty (all 0x00)";
            if (b.All(x => x == 0xFF)) return "erased (all 0xFF)";
            if (b.Length >= 1280 && EqAt(b, 1080, "S\xef"))
            {
                string kind = (U32(b, 1120) & 0x40) != 0 ? "ext4" : (U32(b, 1116) & 4) != 0 ? "ext3" : "ext2";
                string label = Clean(b, 1144, 16);
                return label.Length > 0 ? kind + " '" + label + "'" : kind;
            }
            foreach (var s in Sniffs)
                if (EqAt(b, s.At, s.Magic)) return s.Name;
            return "";
        }
    }
}
