/*
 * Gathers the files of an eMMC dump into an EcSet from an RT809H, EasyJtag or plain folder layout,
 * and reads the chip's sizes and CID/CSD from its EXT_CSD into an EcChip. It then turns the set
 * into a list of EcJob copies, moves and text writes named for a target layout. The usual order is
 * a From* call, then ReadChip on the set's ExtCsd, then Check for notes, then Plan, then Refuse as
 * a last veto, then Run. Plan and Refuse only look at names, sizes and path roots, and Run alone
 * writes. In Check, notes that start with '!' are warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Convert / rebuild an eMMC dump set between the layouts of common programmers.
//   Rt809h    <name>.BIN + .BOOT1/.BOOT2/.EXT_CSD/.RPMB sidecars (+ .partN when split).
//   EasyJtag  EMMC_<product>_ROM1..ROM4_<offset>_<size>.bin (12-digit uppercase hex),
//             a 512-byte .extcsd and an _info.txt with the chip identity.
//   Plain     userarea.bin / boot1.bin / boot2.bin / ext_csd.bin / rpmb.bin.
// Sizes are checked against the chip's own EXT_CSD where one exists.

namespace SmartClone.Bin
{
    public static class EmmcConvert
    {
        // RT809H piece size used when the user area is split (3.875 GB).
        public const long Rt809hPart = 4152360960L;

        /// <summary>
        /// Returns 0 for a null or empty path and for any failure such as a missing file, so absent
        /// files sort and sum as empty instead of throwing.
        /// </summary>
        public static long Size(string f) { try { return string.IsNullOrEmpty(f) ? 0 : new FileInfo(f).Length; } catch { return 0; } }

        /// <summary>
        /// Hands back the path itself or null, so an absent optional sidecar simply stays null and
        /// Plan skips it.
        /// </summary>
        static string Exists(string f) { return File.Exists(f) ? f : null; }

        // ---------- sets ----------
        public static EcSet FromRt809h(string bin)
        {
            var s = new EcSet { IsRt809h = true };
            // The base .BIN is always the first user piece; the chain stops at the first missing
            // number, so with .part1 and .part3 only .part1 is taken.
            s.User.Add(bin);
            // The .partN chain continues the user area.
            for (int i = 1; File.Exists(bin + ".part" + i); i++) s.User.Add(bin + ".part" + i);
            s.Boot1 = Exists(bin + ".BOOT1"); s.Boot2 = Exists(bin + ".BOOT2");
            s.ExtCsd = Exists(bin + ".EXT_CSD"); s.Rpmb = Exists(bin + ".RPMB");
            return s;
        }

        // An RT809H image sits next to its sidecars (.BOOT1, .EXT_CSD, .part1).
        // Pick the largest .bin that has one.
        public static string FindRt809hBin(string dir)
        {
            // Only files ending in .bin (any case) qualify, and null comes back when none has a
            // sidecar.
            return Directory.GetFiles(dir).Where(f => f.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                .Where(b => File.Exists(b + ".BOOT1") || File.Exists(b + ".EXT_CSD") || File.Exists(b + ".part1"))
                .OrderByDescending(b => Size(b)).FirstOrDefault();
        }

        // eMMC manufacturer IDs (first CID byte).
        static readonly Dictionary<int, string> Makers = new Dictionary<int, string> {
            {0x15,"Samsung"},{0x11,"Toshiba / Kioxia"},{0x13,"Micron"},{0xFE,"Micron"},
            {0x90,"SK Hynix"},{0x45,"SanDisk / WD"},{0x70,"Kingston"},{0x88,"Foresee"},
            {0xD6,"Foresee"},{0x9B,"YMTC"},{0xF4,"Biwin"},{0x32,"Phison"},{0x8F,"UNIC"}};

        /// <summary>
        /// Compared against the lowercased extension, so notes, archives, pictures and scripts in
        /// the folder are never taken as dump parts.
        /// </summary>
        static readonly string[] SkipExt = { ".txt", ".zip", ".rar", ".7z", ".jpg", ".jpeg", ".png", ".ini", ".log", ".exe", ".pdf", ".sh" };

        /// <summary>
        /// Group 1 is the single ROM digit, and groups 2 and 3 are hex offset and size of 6 to 16
        /// digits. ROM must start the name or follow an underscore, and the name must end in .bin.
        /// For example EMMC_X_ROM2_000000000000_000000400000.bin gives ROM 2 at offset 0.
        /// </summary>
        static readonly Regex EjRom = new Regex(@"(?:^|_)ROM(\d)_([0-9A-Fa-f]{6,16})_([0-9A-Fa-f]{6,16})\.bin$", RegexOptions.IgnoreCase);

        public static EcSet FromUfiFolder(string dir)
        {
            var s = new EcSet();
            // Files named like RT809H sidecars (x.bin.boot1, x.bin.part3, x.bin.rpmb) are dropped,
            // so a mixed folder does not feed them in as plain parts.
            var files = Directory.GetFiles(dir).Where(f => !SkipExt.Contains(Path.GetExtension(f).ToLowerInvariant()))
                      .Where(f => !Regex.IsMatch(Path.GetFileName(f), @"\.bin\.(boot\d|ext_csd|rpmb|part\d+)$", RegexOptions.IgnoreCase)).ToList();
            Func<string,string> nm = f => Path.GetFileName(f).ToLowerInvariant();
            // An exact userarea.bin wins; otherwise the largest file whose name contains "user" is
            // taken.
            var user = files.FirstOrDefault(f => nm(f) == "userarea.bin") ?? files.Where(f => nm(f).Contains("user")).OrderByDescending(Size).FirstOrDefault();
            if (user != null) s.User.Add(user);
            // Boot candidates exclude the chosen user file and need "boot", an optional underscore
            // or space, then 0, 1 or 2.
            var boots = files.Where(f => f != user && Regex.IsMatch(nm(f), @"boot[_ ]?[012]")).ToList();
            // The digit must be followed by a non-digit or the end, so boot1 does not match
            // boot10.bin.
            Func<string,string> pick = n => boots.FirstOrDefault(f => Regex.IsMatch(nm(f), @"boot[_ ]?" + n + @"(\D|$)"));
            // Numbering may start at 0 or 1. With boot0.bin and boot1.bin present, Boot1 =
            // boot0.bin and Boot2 = boot1.bin, and any boot2 file is then ignored. Without a
            // boot0, boot1 and boot2 are used.
            if (pick("0") != null) { s.Boot1 = pick("0"); s.Boot2 = pick("1"); } else { s.Boot1 = pick("1"); s.Boot2 = pick("2"); }
            // Same 512..4096 byte window that ReadChip accepts.
            s.ExtCsd = files.FirstOrDefault(f => (nm(f).Contains("ext_csd") || nm(f).Contains("extcsd")) && Size(f) >= 512 && Size(f) <= 4096);
            // First name containing "rpmb", with no size check.
            s.Rpmb  = files.FirstOrDefault(f => nm(f).Contains("rpmb"));
            return s;
        }

        /// <summary>
        /// Keeps the folder's boot, EXT_CSD and RPMB picks but replaces whatever user area the scan
        /// found with the given file.
        /// </summary>
        public static EcSet FromUfiUser(string user)                  // given only the main file, find siblings
        { var s = FromUfiFolder(Path.GetDirectoryName(user) ?? "."); s.User.Clear(); s.User.Add(user); return s; }

        public static bool IsEasyJtagFolder(string dir)
        {
            // A folder that cannot be listed counts as not EasyJtag.
            try { return Directory.GetFiles(dir).Any(f => EjRom.IsMatch(Path.GetFileName(f))); } catch { return false; }
        }
        public static bool IsEasyJtagName(string fileName) { return EjRom.IsMatch(fileName ?? ""); }

        public static EcSet FromEasyJtagFolder(string dir)
        {
            var s = new EcSet { IsEasyJtag = true };
            // Keyed by the ROM digit. Each entry pairs the offset parsed from the name with the
            // path; the size group in the name is not used here.
            var roms = new Dictionary<int, List<Tuple<long,string>>>();
            string[] all;
            // An unreadable folder yields an empty set rather than an exception.
            try { all = Directory.GetFiles(dir); } catch { return s; }
            foreach (var f in all)
            {
                var m = EjRom.Match(Path.GetFileName(f));
                if (!m.Success) continue;
                int rom = int.Parse(m.Groups[1].Value);
                long off = long.Parse(m.Groups[2].Value, System.Globalization.NumberStyles.HexNumber);
                if (!roms.ContainsKey(rom)) roms[rom] = new List<Tuple<long,string>>();
                roms[rom].Add(Tuple.Create(off, f));
            }
            // Sorts by the offset in the name, so split ROM1 pieces join in address order whatever
            // order the directory lists them. A ROM number with no files gives an empty list.
            Func<int, List<string>> pieces = rom => roms.ContainsKey(rom)
                ? roms[rom].OrderBy(t => t.Item1).Select(t => t.Item2).ToList() : new List<string>();
            // All ROM1 pieces form the user area, while ROM2, ROM3 and ROM4 each contribute only
            // their lowest-offset file.
            s.User.AddRange(pieces(1));
            s.Boot1 = pieces(2).FirstOrDefault();
            s.Boot2 = pieces(3).FirstOrDefault();
            s.Rpmb  = pieces(4).FirstOrDefault();
            // The extcsd: a .extcsd file of 512..4096 bytes, else any file named like one.
            s.ExtCsd = all.Where(f => f.EndsWith(".extcsd", StringComparison.OrdinalIgnoreCase) && Size(f) >= 512 && Size(f) <= 4096)
                           .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                    ?? all.FirstOrDefault(f => Path.GetFileName(f).ToLowerInvariant().Contains("extcsd") && Size(f) >= 512 && Size(f) <= 4096);
            // RPMB falls back to any file whose name contains "rpmb" when there is no ROM4 file.
            if (s.Rpmb == null) s.Rpmb = all.FirstOrDefault(f => Path.GetFileName(f).ToLowerInvariant().Contains("rpmb"));
            return s;
        }

        public static EcSet FromEasyJtagUser(string user)
        {
            // For a ROM1 file, or a name EjRom does not match, the folder's whole ROM1 chain stays
            // as the user area.
            var s = FromEasyJtagFolder(Path.GetDirectoryName(user) ?? ".");
            var m = EjRom.Match(Path.GetFileName(user));
            if (m.Success && m.Groups[1].Value != "1") { s.User.Clear(); s.User.Add(user); }   // a boot/rpmb was picked - that is the one to convert
            return s;
        }

        // ---------- chip identity from EXT_CSD ----------
        // EXT_CSD is 512 bytes; a longer dump may carry CID (512..527) and CSD (528..543), byte-reversed.
        public static EcChip ReadChip(string extCsd)
        {
            // Null here, and for sizes outside 512..4096, is what Check reports as "not an
            // EXT_CSD".
            if (string.IsNullOrEmpty(extCsd) || !File.Exists(extCsd)) return null;
            long sz = Size(extCsd); if (sz < 512 || sz > 4096) return null;
            var d = File.ReadAllBytes(extCsd);
            // SEC_COUNT is a 32-bit value at byte 212, times 512. For example 30777344 sectors
            // gives 15758000128 bytes. A BOOT_SIZE_MULT of 32 gives 32 × 128 KiB = 4194304 bytes
            // per boot area.
            var c = new EcChip { FileSize = d.Length,
                UserBytes = BitConverter.ToUInt32(d, 212) * 512L,     // SEC_COUNT
                BootBytes = ((long)d[226]) * 128 * 1024,              // BOOT_SIZE_MULT
                RpmbBytes = ((long)d[168]) * 128 * 1024,              // RPMB_SIZE_MULT
                Rev = d[192] };
            // When the dump lacks CID/CSD they are taken from info.txt next to it.
            byte[] cid = null, csd = null;
            // Reversal puts byte 527 into cid[0], the manufacturer byte; this needs at least 528
            // bytes.
            if (d.Length >= 528) { cid = new byte[16]; for (int i = 0; i < 16; i++) cid[i] = d[527 - i]; }
            // CSD needs the full 544 bytes; a 528-byte dump has CID but not CSD.
            if (d.Length >= 544) { csd = new byte[16]; for (int i = 0; i < 16; i++) csd[i] = d[543 - i]; }
            if (cid == null || csd == null)
            {
                // info.txt is only consulted for whichever of CID or CSD is still missing; values
                // read from the dump are kept.
                string info = FindInfoTxt(Path.GetDirectoryName(extCsd) ?? ".");
                try
                {
                    // With no info file the text is empty, and ParseHex16 then returns null for
                    // both keys.
                    string txt = info != null ? File.ReadAllText(info) : "";
                    if (cid == null) cid = ParseHex16(txt, "CID"); if (csd == null) csd = ParseHex16(txt, "CSD");
                }
                catch (IOException) { }
            }
            if (cid != null)
            {
                // 32 uppercase hex digits, with CID byte 0 first.
                c.Cid = BitConverter.ToString(cid).Replace("-", "");
                // An unlisted first byte is shown as e.g. "maker 0x42".
                c.Maker = Makers.TryGetValue(cid[0], out var mk) ? mk : "maker 0x" + cid[0].ToString("X2");
                // The product name is the six CID bytes 3..8, with non-printable characters
                // dropped and spaces trimmed.
                c.Product = new string(Encoding.ASCII.GetString(cid, 3, 6).Where(ch => ch >= ' ' && ch < 127).ToArray()).Trim();
            }
            if (csd != null) c.Csd = BitConverter.ToString(csd).Replace("-", "");
            return c;
        }

        // info.txt sits next to the dump, also under a longer name ending in info.txt.
        static string FindInfoTxt(string dir)
        {
            try
            {
                // An exact info.txt is preferred; otherwise the first file whose name ends in
                // info.txt, such as the <token>_<serial>_info.txt that Plan writes. Null is
                // returned if the folder cannot be listed.
                string p = Path.Combine(dir, "info.txt");
                if (File.Exists(p)) return p;
                return Directory.GetFiles(dir).FirstOrDefault(f => f.EndsWith("info.txt", StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }
        // "CID: <32 hex digits>" or "CID: xxxxxxxx xxxxxxxx xxxxxxxx xxxxxxxx".
        static byte[] ParseHex16(string txt, string key)
        {
            if (string.IsNullOrEmpty(txt)) return null;
            // First form: the key (case-sensitive), an optional colon, then 32 contiguous hex
            // digits ending at a word boundary.
            var m = Regex.Match(txt, key + @"\s*:?\s*([0-9A-Fa-f]{32})\b"); string hex = m.Success ? m.Groups[1].Value : null;
            if (hex == null)
            {
                // Second form needs the colon and four 8-digit groups separated by whitespace,
                // joined in the order written.
                var m2 = Regex.Match(txt, key + @":\s*([0-9A-Fa-f]{8})\s+([0-9A-Fa-f]{8})\s+([0-9A-Fa-f]{8})\s+([0-9A-Fa-f]{8})");
                if (m2.Success) hex = m2.Groups[1].Value + m2.Groups[2].Value + m2.Groups[3].Value + m2.Groups[4].Value;
            }
            if (hex == null) return null;
            // Each hex pair becomes one byte, so "15010044..." starts with 0x15, 0x01, 0x00, 0x44.
            try { return Enumerable.Range(0, 16).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray(); } catch { return null; }
        }
        public static List<string> Check(EcSet s, EcChip c)
        {
            var notes = new List<string>();
            long user = s.UserBytes;
            // Exactly one user-area note is added: missing, unchecked without a chip, equal to the
            // SEC_COUNT size, smaller (partial), or larger (mismatch).
            if (s.User.Count == 0) notes.Add("!No user-area file.");
            else if (c == null) notes.Add("User area: " + Bs.Human(user) + (s.User.Count > 1 ? " in " + s.User.Count + " pieces" : "") + " (no EXT_CSD to check it against).");
            else if (user == c.UserBytes) notes.Add("User area: " + Bs.Human(user) + (s.User.Count > 1 ? " in " + s.User.Count + " pieces" : "") + " - the full chip.");
            else if (user <= c.UserBytes) notes.Add("!User area is only " + Bs.Human(user) + " of " + Bs.Human(c.UserBytes) + " - a PARTIAL dump (only that much can be written back).");
            else notes.Add("!User area is " + Bs.Human(user) + " but the chip has only " + Bs.Human(c.UserBytes) + " - wrong EXT_CSD or wrong file?");
            // Each boot area is checked on its own. A missing one is always a warning, but the
            // size comparison runs only when a chip is given and its BOOT_SIZE_MULT is not zero.
            foreach (var b in new[] { Tuple.Create("Boot 1", s.Boot1), Tuple.Create("Boot 2", s.Boot2) })
            {
                if (b.Item2 == null) { notes.Add("!" + b.Item1 + " missing - the user area can still be written, the boot area not."); continue; }
                long bs = Size(b.Item2);
                if (c != null && c.BootBytes > 0 && bs != c.BootBytes) notes.Add("!" + b.Item1 + " is " + Bs.Human(bs) + " but the chip's boot area is " + Bs.Human(c.BootBytes) + ".");
            }
            // With an EXT_CSD path but no chip, the file is reported as not being an EXT_CSD.
            if (s.ExtCsd == null) notes.Add("!EXT_CSD missing - the chip size cannot be checked.");
            else if (c == null) notes.Add("!" + Path.GetFileName(s.ExtCsd) + " is not an EXT_CSD (" + Size(s.ExtCsd) + " bytes, 512 expected).");
            return notes;
        }

        // ---------- plan ----------
        static List<EcSeg> Whole(IEnumerable<string> files) { return files.Select(f => new EcSeg { Path = f, Offset = 0, Length = Size(f) }).ToList(); }

        /// <summary>
        /// Splits a run of segments into pieces of at most `piece` bytes, cutting inside a source
        /// file where needed. For files a (5 bytes) and b (4 bytes) with piece 3, the result is [a
        /// 0..3], [a 3..5, b 0..1], [b 1..4]. `piece` must be positive or the loop never ends.
        /// </summary>
        static List<List<EcSeg>> Cut(List<EcSeg> segs, long piece)
        {
            var pieces = new List<List<EcSeg>> { new List<EcSeg>() };
            long room = piece;
            foreach (var s in segs)
            {
                long off = s.Offset, left = s.Length;
                while (left > 0)
                {
                    // A new piece opens only when more data arrives, so there is never an empty
                    // trailing piece. With no input at all, one empty piece is still returned.
                    if (room == 0) { pieces.Add(new List<EcSeg>()); room = piece; }
                    long take = Math.Min(left, room);
                    pieces[pieces.Count - 1].Add(new EcSeg { Path = s.Path, Offset = off, Length = take });
                    off += take; left -= take; room -= take;
                }
            }
            return pieces;
        }

        public static string SafeName(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            // Invalid characters and spaces become '_', and leading or trailing dots and
            // underscores are trimmed, so " my dump. " becomes "my_dump".
            string n = new string((name ?? "").Trim().Select(ch => bad.Contains(ch) || ch == ' ' ? '_' : ch).ToArray()).Trim('.', '_');
            // An empty result falls back to EMMC_DUMP, and longer names are cut to 60 characters.
            return n.Length == 0 ? "EMMC_DUMP" : (n.Length > 60 ? n.Substring(0, 60) : n);
        }

        /// <summary>
        /// Zero-padded uppercase hex, so 4194304 becomes "000000400000".
        /// </summary>
        static string Hex12(long v) { return v.ToString("X12"); }

        // Letters and digits only, uppercase.
        static string EjToken(string s)
        {
            // Only ASCII letters and digits survive, so "my-chip 1" becomes "MYCHIP1".
            string t = new string((s ?? "").Where(ch => (ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')).ToArray());
            return t.ToUpperInvariant();
        }

        static string BuildEasyJtagInfo(EcSet s, EcChip c, string name, long userBytes)
        {
            // Boot size comes from the Boot1 file, else from the chip's BOOT_SIZE_MULT, else 0,
            // and a 0 omits that line. RPMB follows the same rule.
            long boot = s.Boot1 != null ? Size(s.Boot1) : (c != null ? c.BootBytes : 0);
            long rpmb = s.Rpmb != null ? Size(s.Rpmb) : (c != null ? c.RpmbBytes : 0);
            // Each character's code in hex, so "AB" becomes "4142".
            string nameHex = string.Concat((name ?? "").Select(ch => ((int)ch).ToString("X2")));
            // Characters 18..19 of the CID hex, i.e. CID byte 9.
            string rev = c != null && c.Cid.Length == 32 ? c.Cid.Substring(18, 2) : "";
            var sb = new StringBuilder();
            if (c != null && c.Cid.Length == 32) sb.Append("EMMC CID: ").Append(c.Cid.ToUpperInvariant()).Append("\r\n");
            if (c != null && c.Csd.Length == 32) sb.Append("EMMC CSD: ").Append(c.Csd.ToUpperInvariant()).Append("\r\n");
            sb.Append("EMMC NAME: ").Append(name)
              .Append(" , Vendor: ").Append(c != null && c.Maker.Length > 0 ? c.Maker : "Unknown")
              .Append(" , S/N: ").Append(c != null && c.Serial.Length > 0 ? c.Serial : "00000000");
            if (rev.Length > 0) sb.Append(" , rev. ").Append(rev);
            sb.Append("\r\n");
            sb.Append("EMMC NAME (HEX): ").Append(nameHex).Append("\r\n\r\n");
            // Sizes are shifted down and truncated: 4194304 bytes is written as 4096 KB, and user
            // sizes drop any part below 1 MiB. Lines end in CRLF.
            sb.Append("EMMC ROM 1 (Main User Data) Capacity: ").Append(userBytes >> 20).Append(" MB (").Append(Hex12(userBytes)).Append(")\r\n");
            if (boot > 0) sb.Append("EMMC ROM 2/3 (Boot Partition 1/2) Capacity: ").Append(boot >> 10).Append(" KB (").Append(Hex12(boot)).Append(")\r\n");
            if (rpmb > 0) sb.Append("EMMC RPMB (Replay Protected Memory Block) Capacity: ").Append(rpmb >> 10).Append(" KB (").Append(Hex12(rpmb)).Append(")\r\n");
            if (c != null && c.Rev > 0) sb.Append("\r\nExtended CSD rev: ").Append(c.Rev).Append("\r\n");
            sb.Append("\r\nConverted by SmartClone Bin Lab.\r\n");
            return sb.ToString();
        }

        public static List<EcJob> Plan(EcSet s, EcFmt target, string outDir, string name, bool move, bool split, EcChip chip = null, long piece = Rt809hPart)
        {
            var jobs = new List<EcJob>();
            // A job may move its source only when moving was asked for and the job is exactly one
            // whole file.
            Action<string, List<EcSeg>> add = (to, segs) => {
                // Only a job that is one whole source file may be moved.
                bool whole = segs.Count == 1 && segs[0].Offset == 0 && segs[0].Length == Size(segs[0].Path);
                jobs.Add(new EcJob { To = Path.Combine(outDir, to), From = segs, Move = move && whole });
            };
            // Text jobs carry no segments; Run writes their string directly.
            Action<string, string> text = (to, t) => jobs.Add(new EcJob { To = Path.Combine(outDir, to), Text = t });
            long userBytes = s.UserBytes;

            if (target == EcFmt.Rt809h)
            {
                string nm = SafeName(name) + ".BIN";
                var user = Whole(s.User);
                // Splitting happens only when asked for and when the user total exceeds `piece`.
                // The pieces are named .BIN, .BIN.part1, .BIN.part2…, the chain that FromRt809h
                // reads back.
                if (split && user.Sum(x => x.Length) > piece)
                {
                    var pieces = Cut(user, piece);
                    for (int i = 0; i < pieces.Count; i++) add(i == 0 ? nm : nm + ".part" + i, pieces[i]);
                }
                else add(nm, user);                                   // one whole image
                if (s.Boot1 != null) add(nm + ".BOOT1", Whole(new[] { s.Boot1 }));
                if (s.Boot2 != null) add(nm + ".BOOT2", Whole(new[] { s.Boot2 }));
                // RT809H keeps the EXT_CSD whole, while the other layouts copy only its first 512
                // bytes.
                if (s.ExtCsd != null) add(nm + ".EXT_CSD", Whole(new[] { s.ExtCsd }));
                if (s.Rpmb != null) add(nm + ".RPMB", Whole(new[] { s.Rpmb }));
            }
            else if (target == EcFmt.EasyJtag)
            {
                // EasyJtag names carry a token from the chip's product name and its serial.
                string tok = EjToken(chip != null && chip.Product.Length > 0 ? chip.Product : name);
                // A name with no letters or digits, and no chip product, falls back to the token
                // EMMC.
                if (tok.Length == 0) tok = "EMMC";
                string ser = chip != null && chip.Serial.Length > 0 ? chip.Serial : "000000000000";
                // ROM1 is named with offset 0 and the total user size, so a split source is merged
                // into one output file.
                add("EMMC_" + tok + "_ROM1_" + Hex12(0) + "_" + Hex12(userBytes) + ".bin", Whole(s.User));
                if (s.Boot1 != null) add("EMMC_" + tok + "_ROM2_" + Hex12(0) + "_" + Hex12(Size(s.Boot1)) + ".bin", Whole(new[] { s.Boot1 }));
                if (s.Boot2 != null) add("EMMC_" + tok + "_ROM3_" + Hex12(0) + "_" + Hex12(Size(s.Boot2)) + ".bin", Whole(new[] { s.Boot2 }));
                if (s.Rpmb != null) add("EMMC_" + tok + "_ROM4_" + Hex12(0) + "_" + Hex12(Size(s.Rpmb)) + ".bin", Whole(new[] { s.Rpmb }));
                // Only the 512-byte EXT_CSD is kept; CID and CSD survive only through the info
                // text written next.
                if (s.ExtCsd != null) add(tok + "_" + ser + ".extcsd", new List<EcSeg> { new EcSeg { Path = s.ExtCsd, Offset = 0, Length = Math.Min(512L, Size(s.ExtCsd)) } });
                text(tok + "_" + ser + "_info.txt", BuildEasyJtagInfo(s, chip, chip != null && chip.Product.Length > 0 ? chip.Product : tok, userBytes));
            }
            else
            {
                // Plain layout; every source is copied under its fixed name whatever the input
                // layout was.
                add("userarea.bin", Whole(s.User));
                if (s.Boot1 != null) add("boot1.bin", Whole(new[] { s.Boot1 }));
                if (s.Boot2 != null) add("boot2.bin", Whole(new[] { s.Boot2 }));
                if (s.ExtCsd != null) add("ext_csd.bin", new List<EcSeg> { new EcSeg { Path = s.ExtCsd, Offset = 0, Length = Math.Min(512L, Size(s.ExtCsd)) } });
                if (s.Rpmb != null) add("rpmb.bin", Whole(new[] { s.Rpmb }));
            }
            // rename in place only on the same drive, only when it is one clean file, only when asked.
            foreach (var j in jobs.Where(j => j.Move))
                if (!string.Equals(Path.GetPathRoot(Path.GetFullPath(j.From[0].Path)), Path.GetPathRoot(Path.GetFullPath(j.To)), StringComparison.OrdinalIgnoreCase))
                    j.Move = false;
            return jobs;
        }

        public static string Refuse(List<EcJob> jobs, Func<string, long> freeSpace)
        {
            // Full paths of every source, compared case-insensitively.
            var src = new HashSet<string>(jobs.SelectMany(j => j.From).Select(x => Path.GetFullPath(x.Path)), StringComparer.OrdinalIgnoreCase);
            // Refuses any output path that equals a source path.
            foreach (var j in jobs) if (src.Contains(Path.GetFullPath(j.To))) return Path.GetFileName(j.To) + " would overwrite one of the source files - choose another output folder.";
            // Two jobs aimed at the same path are refused as well.
            if (jobs.Select(j => j.To).Distinct(StringComparer.OrdinalIgnoreCase).Count() != jobs.Count) return "Two files would get the same name.";
            // Moved files need no new space, so only copies and merges count.
            long need = jobs.Where(j => !j.Move).Sum(j => j.Bytes);
            // Only the first job's drive is checked; all targets share outDir in Plan.
            string root = jobs.Count > 0 ? Path.GetPathRoot(Path.GetFullPath(jobs[0].To)) : null;
            // A negative value from freeSpace skips the space check.
            long free = root != null ? freeSpace(root) : -1;
            if (free >= 0 && need > free) return "Not enough free space on " + root + " - " + Bs.Human(need) + " needed, " + Bs.Human(free) + " free.";
            // Null means the jobs may run.
            return null;
        }

        public static void Run(List<EcJob> jobs, Action<long, long, string> progress, Func<bool> cancel)
        {
            // Floored at 1 so a plan of only moves and text still gives a non-zero total for
            // progress.
            long total = Math.Max(1L, jobs.Where(j => !j.Move).Sum(j => j.Bytes));
            long done = 0;
            // One 4 MiB buffer is reused for every segment.
            var buf = new byte[4 << 20];
            foreach (var j in jobs)
            {
                // Cancellation is checked before each job and before each chunk; it throws
                // OperationCanceledException.
                if (cancel != null && cancel()) throw new OperationCanceledException();
                Directory.CreateDirectory(Path.GetDirectoryName(j.To));
                if (progress != null) progress(done, total, Path.GetFileName(j.To));
                // Text is written as UTF-8 without a byte-order mark.
                if (j.Text != null) { File.WriteAllText(j.To, j.Text, new UTF8Encoding(false)); continue; }
                // An existing target is deleted first, because File.Move does not overwrite.
                if (j.Move) { if (File.Exists(j.To)) File.Delete(j.To); File.Move(j.From[0].Path, j.To); continue; }
                // Copies go to a .tmp file so the real name appears only after the size check
                // passes.
                string tmp = j.To + ".tmp";
                try
                {
                    using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                    foreach (var s in j.From)
                    using (var i = new FileStream(s.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, FileOptions.SequentialScan))
                    {
                        // Seeks to the segment's offset, and each read is capped at the bytes the
                        // segment still needs.
                        i.Position = s.Offset; long left = s.Length;
                        while (left > 0)
                        {
                            if (cancel != null && cancel()) throw new OperationCanceledException();
                            int n = i.Read(buf, 0, (int)Math.Min(buf.Length, left));
                            // A source shorter than its planned length aborts the job.
                            if (n <= 0) throw new IOException(Path.GetFileName(s.Path) + " ended early.");
                            o.Write(buf, 0, n); left -= n; done += n;
                            if (progress != null) progress(done, total, Path.GetFileName(j.To));
                        }
                    }
                    // j.Bytes is the planned total; any difference discards the .tmp file.
                    if (Size(tmp) != j.Bytes) throw new IOException(Path.GetFileName(j.To) + ": written size does not match.");
                    // An existing target is deleted, then the .tmp file is renamed over to the
                    // final name.
                    if (File.Exists(j.To)) File.Delete(j.To); File.Move(tmp, j.To);
                }
                catch { try { File.Delete(tmp); } catch { } throw; }
            }
            // Signals completion with done equal to total and an empty name.
            if (progress != null) progress(total, total, "");
        }
    }
}
