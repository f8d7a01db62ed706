/*
 * Parses bootloader partition listings into Partition records and builds per-SoC command pairs
 * that dump a partition to a USB file or flash one back. It also decodes captured IR timing bursts
 * into protocol, address and command, and defines a serial console command entry. ParseMmcPart's
 * output feeds BuildCmds along with a profile from Vendors, and the RAM address can come from
 * GuessRam or from the profile's default. Decode tries the NEC, Samsung, Sony and RC-5 decoders in
 * that order, keeps the first result that is not null, and otherwise returns a raw fingerprint.
 * The only fields the static classes use are the readonly Vendors table and the regexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SmartClone.Firmware;

namespace SmartClone.Protocol
{
    // ---- Partition table ---------------------------------------------------
    public class Partition
    {
        public int Index;
        public string Name;
        public long Length;   // sectors
        public long Base;
        /// <summary>
        /// Sectors are taken as 512 bytes, so a Length of 0x800 gives 1 MiB.
        /// </summary>
        public long SizeBytes => Length * 512;
        public string BaseHex => "0x" + Base.ToString("X");
        public string LenHex  => "0x" + Length.ToString("X");
        public string SizeHex => "0x" + SizeBytes.ToString("X");
        public string SizeLabel()
        {
            // For example, 4194304 sectors gives "2.00 GB", 2048 sectors gives "1 MB", 3072
            // sectors gives "1.50 MB", and 6 sectors (3072 bytes) gives "3 KB".
            double mib = SizeBytes / 1048576.0;
            if (mib >= 1024) return (mib / 1024).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
            if (mib >= 1)    return (mib == Math.Floor(mib) ? mib.ToString("0", CultureInfo.InvariantCulture) : mib.ToString("0.00", CultureInfo.InvariantCulture)) + " MB";
            return (SizeBytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
        }
    }

    public static class PartitionEngine
    {
        // per-SoC bootloader command templates for dumping and writing partitions
        public static readonly VendorProfile[] Vendors =
        {
            new VendorProfile {
                // Fill expands the placeholders in these templates. The mmc-style profiles address
                // a partition by its sector base and count, while the Amlogic profile addresses it
                // by name with a byte size and offset 0.
                Name = "MStar / SigmaStar", List = "mmc part", UsbStart = new[] { "usb start 1" },
                Read = "mmc read {ram} {base} {len}", Write = "mmc write {ram} {base} {len}",
                Load = "fatload {usb} {ram} {file}", Save = "fatwrite {usb} {ram} {file} {size}",
                Usb = "usb 0:1", Ram = "0x21000000",
                Note = "MStar/SigmaStar TV SoCs (M7332, etc.) — Mboot 'mmc' commands. Uses USB port 1 only (port 0 disables USB on these boards)."
            },
            new VendorProfile {
                Name = "MediaTek (MTK)", List = "mmc part", UsbStart = new[] { "usb start 1" },
                Read = "mmc read {ram} {base} {len}", Write = "mmc write {ram} {base} {len}",
                Load = "fatload {usb} {ram} {file}", Save = "fatwrite {usb} {ram} {file} {size}",
                Usb = "usb 0:1", Ram = "0x40008000",
                Note = "MediaTek Android-TV SoCs — Mboot 'mmc' commands. Uses USB port 1 only."
            },
            new VendorProfile {
                Name = "Amlogic", List = "amlmmc part 1", UsbStart = new[] { "usb start" }, ByName = true,
                Read = "store read {name} {ram} 0 {size}", Write = "store write {name} {ram} 0 {size}",
                Load = "fatload usb 0 {ram} {file}", Save = "fatwrite usb 0 {ram} {file} {size}",
                Usb = "usb 0", Ram = "0x1080000",
                Note = "Amlogic — 'store read/write <name> <addr> <off> <size>' (name first, offset 0)."
            },
            new VendorProfile {
                Name = "HiSilicon", List = "mmc part", UsbStart = new[] { "usb start" },
                Read = "mmc read {ram} {base} {len}", Write = "mmc write {ram} {base} {len}",
                Load = "fatload usb 0:1 {ram} {file}", Save = "fatwrite usb 0:1 {ram} {file} {size}",
                Usb = "usb 0:1", Ram = "0x40000000",
                Note = "HiSilicon — 'mmc' commands, similar to MStar."
            },
            new VendorProfile {
                Name = "Realtek", List = "mmc part", UsbStart = new[] { "usb start" },
                Read = "mmc read {ram} {base} {len}", Write = "mmc write {ram} {base} {len}",
                Load = "fatload usb 0:1 {ram} {file}", Save = "fatwrite usb 0:1 {ram} {file} {size}",
                Usb = "usb 0:1", Ram = "0x1500000",
                Note = "Realtek — 'mmc' commands."
            },
        };

        /// <summary>
        /// Matches "N: name length @ base" with decimal numbers. For example, "1: boot 16384 @
        /// 8192" gives Index 1, Length 16384 and Base 8192.
        /// </summary>
        static readonly Regex Row = new Regex(@"^\s*(\d+):\s+([A-Za-z0-9_.\-]+)\s+(\d+)\s*@\s*(\d+)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Amlogic rows have the base before the sector count, then one numeric column and one
        /// non-space column, and end with the name.
        /// </summary>
        static readonly Regex RowAml = new Regex(@"^\s*(\d+)\s+(\d+)\s+(\d+)\s+\d+\s+\S+\s+([A-Za-z0-9_.\-]+)\s*$", RegexOptions.CultureInvariant);
        public static List<Partition> ParseMmcPart(string text)
        {
            // A log may hold the table more than once: each header line starts a fresh list,
            // and the last list that received a row is returned.
            var best = new List<Partition>();
            var cur = new List<Partition>();
            bool inTable = false;
            // Row lines are matched even outside a header, so they still go into the current list.
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // A header starts a new list. If that table never gets a row, best still points at
                // the earlier list.
                if (line.Contains("Partition Map for MMC") || line.Contains("Partition Type: EMMC") || line.Contains("Partition Type: AML"))
                { inTable = true; cur = new List<Partition>(); continue; }
                var m2 = Row.Match(line);
                if (m2.Success)
                {
                    cur.Add(new Partition {
                        Index = int.Parse(m2.Groups[1].Value, CultureInfo.InvariantCulture), Name = m2.Groups[2].Value,
                        Length = long.Parse(m2.Groups[3].Value, CultureInfo.InvariantCulture), Base = long.Parse(m2.Groups[4].Value, CultureInfo.InvariantCulture)
                    });
                    // best refers to the same list object as cur, so rows added later to cur are
                    // also in the result.
                    best = cur;   // keep growing snapshot
                    continue;
                }
                if (inTable)
                {
                    // Amlogic row: index, base, sectors, ..., name
                    var m3 = RowAml.Match(line);
                    if (m3.Success)
                    {
                        long sectors = long.Parse(m3.Groups[3].Value, CultureInfo.InvariantCulture);
                        if (sectors > 0) // zero-length rows are skipped
                        {
                            cur.Add(new Partition {
                                Index = int.Parse(m3.Groups[1].Value, CultureInfo.InvariantCulture), Name = m3.Groups[4].Value,
                                Base = long.Parse(m3.Groups[2].Value, CultureInfo.InvariantCulture), Length = sectors
                            });
                            best = cur;
                        }
                    }
                    else if (cur.Count > 0 && line.Trim().Length == 0) inTable = false; // blank line ends that table
                }
            }
            // Returns an empty list, never null, when no row matched.
            return best;
        }
        static string Fill(string tpl, VendorProfile p, Partition part, string ram)
        {
            // For Base 8192 and Length 16384 this yields {base}=0x2000, {len}=0x4000,
            // {size}=0x800000 and {file}=boot.bin.
            return tpl.Replace("{ram}", ram).Replace("{base}", part.BaseHex).Replace("{len}", part.LenHex)
                      .Replace("{name}", part.Name).Replace("{size}", part.SizeHex).Replace("{usb}", p.Usb)
                      .Replace("{file}", part.Name + ".bin");
        }
        /// <summary>
        /// Returns exactly two commands. A read gives the device read followed by the USB save, and
        /// a write gives the USB load followed by the device write.
        /// </summary>
        public static string[] BuildCmds(Partition part, VendorProfile p, string ram, bool read)
        {
            if (string.IsNullOrWhiteSpace(ram)) ram = p.Ram;
            if (read) return new[] { Fill(p.Read, p, part, ram), Fill(p.Save, p, part, ram) };  // device -> RAM -> USB file
            else      return new[] { Fill(p.Load, p, part, ram), Fill(p.Write, p, part, ram) }; // USB file -> RAM -> device
        }

        // heuristic RAM pick from mmc dump lines
        static readonly Regex[] RamHints = {
            new Regex(@"(?:loadaddr|kernel_addr_r|load\s*addr)\s*[=:]?\s*(0x[0-9A-Fa-f]{6,10})"),
            new Regex(@"mmc\s+(?:read|write)\s+(0x[0-9A-Fa-f]{6,10})"),
            new Regex(@"fat(?:load|write)\s+\S+\s+(0x[0-9A-Fa-f]{6,10})"),
        };
        public static string GuessRam(string log)
        {
            // Patterns are tried in their listed order, and the first pattern that matches
            // anywhere in the log wins, even if a later pattern matches earlier in the text. The
            // result is in lowercase.
            foreach (var rx in RamHints) { var m = rx.Match(log); if (m.Success) return m.Groups[1].Value.ToLowerInvariant(); }
            return null;
        }
    }

    /// <summary>Protocol and address/command decoded from a captured IR burst (timings in µs).</summary>
    public class IrResult
    {
        public string Protocol;
        /// <summary>
        /// -1 means not decoded, which is what the raw fallback leaves.
        /// </summary>
        public int Address = -1, Command = -1;
        public string Hex;
        /// <summary>
        /// False for raw bursts and for NEC frames whose command byte fails its inverse check.
        /// </summary>
        public bool Valid;
        public int Bits;
    }

    public static class IrDecode
    {
        /// <summary>
        /// The tolerance is relative to the target. For example, Near(900, 600, 0.5) holds because
        /// 300 ≤ 300.
        /// </summary>
        static bool Near(int v, int target, double tol) => Math.Abs(v - target) <= target * tol;

        // NEC / Samsung: 32 bits after the lead mark/space, read as 8b addr / 8b ~addr / 8b cmd / 8b ~cmd
        static IrResult Nec32(int[] t, int leadLo, int leadHi, int spLo, int spHi, bool samsung)
        {
            // 66 durations are one lead mark and space plus 32 mark/gap pairs.
            if (t.Length < 66) return null;
            int start = -1;
            // The lead pair may start at any of the first four positions.
            for (int i = 0; i < Math.Min(4, t.Length - 1); i++)
                if (t[i] >= leadLo && t[i] <= leadHi && t[i + 1] >= spLo && t[i + 1] <= spHi) { start = i; break; }
            if (start < 0) return null;
            uint code = 0; int bits = 0;
            for (int i = start + 2; i + 1 < t.Length && bits < 32; bits++, i += 2)
            {
                int mark = t[i], gap = t[i + 1];
                // The first mark or gap outside these bounds ends decoding, and the frame is then
                // rejected for having fewer than 32 bits.
                if (mark < 200 || mark > 1000 || gap <= 200 || gap >= 2400) break;
                // A gap of 1000 µs or more is a 1. Bits are stored LSB-first, so the first byte
                // received lands in b0.
                code |= (uint)(gap >= 1000 ? 1 : 0) << bits;
            }
            if (bits < 32) return null;
            int b0 = (int)(code & 0xFF), b1 = (int)((code >> 8) & 0xFF),
                b2 = (int)((code >> 16) & 0xFF), b3 = (int)((code >> 24) & 0xFF);
            // No inverse bytes are checked for Samsung, so the result is always marked valid.
            if (samsung)
                return new IrResult { Protocol = "Samsung", Address = b0, Command = b2, Hex = "0x" + code.ToString("X8"), Valid = true, Bits = 32 };
            // For example, with b0=0x04 and b1=0xFB the address is a plain 4. If b1 is not the
            // inverse, the address becomes 16 bits, (b0<<8)|b1.
            bool ext = b1 != (b0 ^ 0xFF);
            return new IrResult
            {
                Protocol = ext ? "NEC (extended)" : "NEC",
                Address = ext ? (b0 << 8) | b1 : b0, Command = b2,
                Hex = "0x" + code.ToString("X8"), Valid = b3 == (b2 ^ 0xFF), Bits = 32
            };
        }
        /// <summary>
        /// The NEC lead mark range (7000–11000 µs) does not overlap Samsung's (3800–5600 µs).
        /// </summary>
        public static IrResult Nec(int[] t) => Nec32(t, 7000, 11000, 3400, 5600, samsung: false);
        public static IrResult Samsung(int[] t) => Nec32(t, 3800, 5600, 3800, 5600, samsung: true);

        // SONY SIRC: 2.4 ms lead, then 1-bit=1.2ms, 0-bit=0.6ms mark, LSB-first; 12/15/20 bits
        public static IrResult Sony(int[] t)
        {
            // The lead must be the first duration.
            if (t.Length < 2 || !Near(t[0], 2400, 0.35)) return null;
            var bits = new List<int>();
            // Only marks at the even positions are classified, and the gaps are not checked.
            for (int i = 2; i < t.Length; i += 2)
            {
                if (Near(t[i], 1200, 0.40)) bits.Add(1);
                else if (Near(t[i], 600, 0.50)) bits.Add(0);
                else break;
            }
            if (bits.Count != 12 && bits.Count != 15 && bits.Count != 20) return null;
            int cmd = 0, addr = 0;
            // The first 7 bits are the command, LSB-first, and the remaining 5, 8 or 13 bits are
            // the address.
            for (int i = 0; i < 7; i++) cmd |= bits[i] << i;
            for (int i = 7; i < bits.Count; i++) addr |= bits[i] << (i - 7);
            return new IrResult { Protocol = "Sony SIRC " + bits.Count + "-bit", Address = addr, Command = cmd,
                                  Hex = "0x" + addr.ToString("X2") + cmd.ToString("X2"), Valid = true, Bits = bits.Count };
        }

        // RC-5 is Manchester-coded: a bit = pair of half-times (889 µs each). Expand the burst's
        // mark/gap durations to half-time cells, then read Manchester pairs until they stop being 01/10.
        public static IrResult Rc5(int[] t)
        {
            var cells = new List<int> { 0 };   // leading space half of the start bit is not captured
            int level = 1;            // bursts start with a mark
            foreach (int d in t)
            {
                // Each duration becomes at least one half-time cell. For example, 1778 µs becomes
                // 2 cells.
                int n = Math.Max(1, (int)Math.Round(d / 889.0));
                for (int k = 0; k < n; k++) cells.Add(level);
                level ^= 1;
            }
            if (cells.Count % 2 == 1) cells.Add(0);        // nor is the trailing space half of a final 0 bit
            // 26 cells are 13 bit pairs, which is the minimum accepted below.
            if (cells.Count < 26) return null;             // not even a partial frame
            var half = new List<int>();
            for (int i = 0; i + 1 < cells.Count; i += 2)
            {
                int a = cells[i], b = cells[i + 1];
                if (a == 0 && b == 1) half.Add(1);          // logic 1 (low->high)
                else if (a == 1 && b == 0) half.Add(0);     // logic 0 (high->low)
                else break;                                 // not Manchester -- stop
                // Reading stops at 14 bits, so trailing cells are ignored.
                if (half.Count == 14) break;
            }
            if (half.Count < 13) return null;
            int code = 0;
            foreach (int b in half) code = (code << 1) | b;
            // Bits are shifted in MSB-first. The low 6 bits are the command and the next 5 are the
            // address, and any higher start or toggle bits are dropped.
            int addr = (code >> 6) & 31, cmd = code & 63;
            return new IrResult { Protocol = "RC5", Address = addr, Command = cmd,
                                  Hex = "0x" + addr.ToString("X2") + cmd.ToString("X2"), Valid = true, Bits = half.Count };
        }

        // Fingerprint for a burst no decoder claims: bucket each duration into 50 µs
        // bins and CRC the bin sequence.
        static string RawSignature(int[] t)
        {
            var bytes = new byte[t.Length];
            // Each bin is capped at 255, so every duration of about 12.7 ms or more lands in the
            // same bin. For example, 560 µs becomes 11.
            for (int i = 0; i < t.Length; i++) bytes[i] = (byte)Math.Min(255, (int)Math.Round(t[i] / 50.0));
            // Bursts whose durations fall into the same bins produce the same 8-hex-digit
            // signature.
            return FwLock.Crc32(bytes, 0, bytes.Length, 0).ToString("X8");
        }

        public static IrResult Decode(int[] t)
        {
            // Null or empty input gives null rather than a raw result.
            if (t == null || t.Length == 0) return null;
            foreach (var decoder in new Func<int[], IrResult>[] { Nec, Samsung, Sony, Rc5 })
            {
                // A decoder that throws is treated as a non-match, and the next one is tried.
                try { var r = decoder(t); if (r != null) return r; } catch { }
            }
            // Bits holds the number of durations here, not decoded bits.
            return new IrResult { Protocol = "RAW / unknown", Hex = "RAW-" + RawSignature(t), Valid = false, Bits = t.Length };
        }
    }

    // ---- Serial console commands -------------------------------------------
    public class UartCmd
    {
        public string Label; public string Command; public bool Destructive;
        /// <summary>
        /// The optional warning flag is stored as Destructive.
        /// </summary>
        public UartCmd(string l, string c, bool warning = false) { Label = l; Command = c; Destructive = warning; }
    }
}
