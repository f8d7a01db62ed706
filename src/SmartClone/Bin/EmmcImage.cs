/*
 * Opens a raw eMMC dump, either one file or a split RT809H set, and treats it as one contiguous
 * byte range for reading, scanning and writing. Load drives a long chain of partition-table
 * detectors in a fixed order, and the first detector that succeeds wins. Each successful parser
 * replaces the shared fields Sector, Base, Partitions, Scheme and DiskGuid, adds to Notes, and
 * then calls SniffAll to label what each partition holds. After the table is found, Load appends
 * Realtek areas in front of a GPT, logical partitions inside super, and notes about split dumps,
 * in that order. Extract, Erase and Replace work on partition bounds clipped to the dump size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SmartClone.Bin
{
    /// <summary>
    /// A raw eMMC dump (one file, or an RT809H set of .partN files) presented
    /// as one contiguous block device, together with its partition list.
    /// </summary>
    public class EmmcImage
    {
        /// <summary>
        /// After construction this holds the base .bin path, even when the caller passed one of the
        /// .partN files.
        /// </summary>
        public string Path { get; protected set; }
        /// <summary>
        /// Total length of all backing files; every bounds check in this class compares against
        /// this combined size, not the size of one file.
        /// </summary>
        public long FileSize { get; protected set; }
        /// <summary>
        /// True only when none of the backing files has the read-only attribute; Erase and Replace
        /// refuse to run otherwise.
        /// </summary>
        public bool Writable { get; protected set; }

        /// <summary>
        /// Bytes per LBA for the current table. GPT probing may leave another value from
        /// Bs.SectorCandidates here; the other parsers set it to 512.
        /// </summary>
        public int Sector = 512;
        public string MapPath;
        /// <summary>
        /// Byte offset added to every MStar record start in ParseMstar, so that records count
        /// sectors from this point rather than from file offset 0.
        /// </summary>
        public long MapBase;
        /// <summary>
        /// Byte offset of LBA 0 inside the file. It is nonzero when a GPT sits behind a pre-area,
        /// and GPT partition offsets are computed as Base + LBA * Sector.
        /// </summary>
        public long Base;
        /// <summary>
        /// Text label of the detected table kind. Load tests it with StartsWith("GPT") and
        /// LoadTable tests it with StartsWith("SIGNATURE"), so those prefixes carry meaning.
        /// </summary>
        public string Scheme = "unknown";
        public string DiskGuid = "";
        /// <summary>
        /// Each successful parser replaces this list as a whole; on failure a parser leaves the
        /// previous list in place.
        /// </summary>
        public List<BsPart> Partitions = new();
        /// <summary>
        /// User-facing messages. LoadTable clears it first, and some steps insert at the front so
        /// that split-dump and scan notes come first.
        /// </summary>
        public List<string> Notes = new();

        /// <summary>
        /// Used by subclasses. Files stays null, so OpenData falls back to a single FileStream on
        /// Path.
        /// </summary>
        protected EmmcImage() { }

        /// <summary>
        /// Only resolves the files and sizes; nothing is parsed until Load is called. For example,
        /// given "dump.bin.part2" while "dump.bin" exists, Path becomes "dump.bin" and Files lists
        /// the whole set.
        /// </summary>
        public EmmcImage(string path, string mapPath = null)
        {
            Path = SplitBase(System.IO.Path.GetFullPath(path));
            MapPath = mapPath == null ? null : System.IO.Path.GetFullPath(mapPath);
            if (!File.Exists(Path))
                throw new ImageError("File not found: " + Path);
            // Files must be filled before FileSize, because the size is the sum over this list.
            Files = SplitFiles(Path);
            FileSize = Files.Sum(f => new FileInfo(f).Length);
            if (FileSize == 0)
                throw new ImageError("File is empty (0 bytes).");
            // Each file's attributes are tested bit-wise; a single read-only file makes the whole
            // image read-only.
            Writable = Files.All(f => (File.GetAttributes(f) & FileAttributes.ReadOnly) == 0);
        }

        // ------------------------------------------------------ raw access

        private const uint MstarTag = 0x5840;
        /// <summary>
        /// One 512-byte unit. It is also used as a plain sector size elsewhere, for example for FAT
        /// boot sectors, tar headers and vendor-table LBAs.
        /// </summary>
        private const int MstarRec = 512;
        /// <summary>
        /// 64 KiB. It serves as the FileStream buffer size, as the window for the early vendor
        /// probes, and as the block size of the deep-scan data map.
        /// </summary>
        private const int DataBlock = 65536;
        /// <summary>
        /// The backup GPT header is looked for only in the last 64 MiB of the dump.
        /// </summary>
        private const long GptTailScan = 64L * 1024 * 1024;
        /// <summary>
        /// Headerless GPT entry runs are looked for only in the first 64 MiB.
        /// </summary>
        private const long GptEntryScan = 64L * 1024 * 1024;
        /// <summary>
        /// One letter per flag bit, bit 0 first. ParseLgPartinfo prints the letter when the bit is
        /// set and '_' when it is clear.
        /// </summary>
        private const string LgFlags = "FMICDSE";

        /// <summary>The file(s) that back the image, in order.</summary>
        public IReadOnlyList<string> Files { get; protected set; }

        /// <summary>'X' and 'X.part1', 'X.part2' ... are one RT809H dump.</summary>
        private static string SplitBase(string path)
        {
            // Captures everything up to and including ".bin" when the path ends in ".partN",
            // ignoring case. The base is used only if that base file actually exists.
            var m = Regex.Match(path, @"^(.+\.bin)\.part\d+$", RegexOptions.IgnoreCase);
            return m.Success && File.Exists(m.Groups[1].Value) ? m.Groups[1].Value : path;
        }

        /// <summary>
        /// The presence of "&lt;path&gt;.part1" is the only test for a split dump. In that case
        /// EmmcConvert.FromRt809h supplies the ordered list of user-area files.
        /// </summary>
        private static IReadOnlyList<string> SplitFiles(string path) =>
            File.Exists(path + ".part1") ? EmmcConvert.FromRt809h(path).User
                                         : new List<string> { path };

        /// <summary>
        /// The caller owns and disposes the returned stream. A single file gets a FileStream: write
        /// mode lets others read but not write, and read mode shares read and write. A split set is
        /// wrapped in SpanStream so that offsets span all of the files.
        /// </summary>
        public Stream OpenData(bool write = false, bool sequential = false)
        {
            if (Files == null || Files.Count <= 1)
                return new FileStream(Path, FileMode.Open,
                   write ? FileAccess.ReadWrite : FileAccess.Read,
                   write ? FileShare.Read : FileShare.ReadWrite, DataBlock,
                   sequential ? FileOptions.SequentialScan : FileOptions.None);
            return new SpanStream(Files, write);
        }

        /// <summary>Flush a written file through to the disk, not only to the cache.</summary>
        private static void FlushHard(Stream s)
        {
            // Flush(true) also asks the operating system to write its buffers to the device. Other
            // stream types get an ordinary Flush.
            if (s is FileStream fs) fs.Flush(true);
            else s.Flush();
        }

        /// <summary>Note when the image is an RT809H readout - it is several files.</summary>
        private void SplitNotes()
        {
            // The split set is read again here to reach its ExtCsd. Without a second file and
            // without ExtCsd there is nothing to report.
            var set = EmmcConvert.FromRt809h(Path);
            if ((Files == null || Files.Count < 2) && set.ExtCsd == null) return;
            var msgs = new List<string>();
            if (Files != null && Files.Count > 1)
                msgs.Add("RT809H dump in " + Files.Count + " files (" +
                   System.IO.Path.GetFileName(Path) + " + .part1" +
                   (Files.Count > 2 ? " ... .part" + (Files.Count - 1) : "") +
                   ") - read and written as one " + Bs.Human(FileSize) + " user area.");
            // The chip data is decoded from ExtCsd; only a chip with a positive user-area size is
            // checked against the dump.
            var chip = EmmcConvert.ReadChip(set.ExtCsd);
            if (chip != null && chip.UserBytes > 0)
            {
                // Only the first message of the check is used. A leading "!" marks a warning, for
                // example "!size differs" becomes "WARNING: size differs". A hint about missing
                // part files is added when a single file is smaller than the chip's user area.
                var check = EmmcConvert.Check(set, chip).FirstOrDefault() ?? "";
                msgs.Add(check.StartsWith("!")
                   ? "WARNING: " + check[1..] +
                     ((Files == null || Files.Count == 1) && FileSize < chip.UserBytes
                      ? " Are the .part1, .part2 ... files missing?" : "")
                   : check);
            }
            // Inserted at the front, so these messages appear above any notes the table parsers
            // have added.
            Notes.InsertRange(0, msgs);
        }

        /// <summary>
        /// Progress is reported only while _stage is set; LoadTable sets it from the stage callback
        /// it is given.
        /// </summary>
        private void St(int pct, string txt) { _stage?.Invoke(pct, txt); }
        private Action<int, string> _stage;

        /// <summary>
        /// Returns an empty array when off lies outside [0, FileSize) or ln is not positive, and
        /// clips the length at the end of the dump. For example, with FileSize 1000, Read(900, 200)
        /// returns at most 100 bytes. Every call opens and disposes its own stream.
        /// </summary>
        public virtual byte[] Read(long off, int ln)
        {
            if (off < 0 || off >= FileSize || ln <= 0) return new byte[0];
            using var fs = OpenData();
            fs.Position = off;
            var data = new byte[(int)Math.Min(ln, FileSize - off)];
            int got = 0;
            // A stream may return fewer bytes than asked, so reading repeats until the buffer is
            // full or the stream reports end of data.
            while (got < data.Length)
            {
                int n = fs.Read(data, got, data.Length - got);
                if (n <= 0) break;
                got += n;
            }
            // When the stream ended early, the result is cut to the bytes actually read.
            return got == data.Length ? data : Bs.Slice(data, 0, got);
        }

        /// <summary>Overlapped scan for several magics - one pass over the file.</summary>
        public virtual Dictionary<string, List<long>> Scan(
            IList<string> magics, long? limit = null, int cap = 4096,
            Action<long, long> progress = null, Func<bool> cancel = null)
        {
            // The scan stops at limit or at the end of the dump, whichever comes first.
            long end = Math.Min(limit ?? FileSize, FileSize);
            var res = new Dictionary<string, List<long>>();
            var pats = new byte[magics.Count][];
            for (int i = 0; i < magics.Count; i++)
            {
                res[magics[i]] = new List<long>();
                pats[i] = Bs.B(magics[i]);
            }
            // Keeping the last (longest magic - 1) bytes of each chunk lets a magic that straddles
            // a chunk boundary still be found in the next pass.
            int overlap = magics.Max(m => m.Length) - 1;
            const int chunk = 8 * 1024 * 1024;
            // The buffer holds the carried-over bytes followed by one 8 MiB chunk.
            var buf = new byte[overlap + chunk];
            int carry = 0;
            using var fs = OpenData(false, true); long start = 0;
            while (start < end)
            {
                int want = (int)Math.Min(chunk, end - start);
                int n = 0;
                while (n < want)
                {
                    int r = fs.Read(buf, carry + n, want - n);
                    if (r <= 0) break;
                    n += r;
                }
                // Zero bytes read means the source ended before end, so the scan stops.
                if (n == 0) break;
                // Cancellation is checked once per chunk, after the read, and surfaces as an
                // ImageError.
                if (cancel != null && cancel()) throw new ImageError("Cancelled.");
                int plen = carry + n;
                // basePos is the absolute offset of buf[0]. For example, with start 8 MiB and 7
                // carried bytes, buf[0] is at 8 MiB - 7, so a match at index 10 lies at 8 MiB + 3.
                long basePos = start - carry;
                for (int k = 0; k < magics.Count; k++)
                {
                    var hits = res[magics[k]];
                    // Once a magic has cap hits it is skipped for the rest of the scan, which
                    // keeps the result lists bounded.
                    if (hits.Count >= cap) continue;
                    int at = Bs.Find(buf, plen, pats[k], 0);
                    while (at != -1 && hits.Count < cap)
                    {
                        hits.Add(basePos + at);
                        at = Bs.Find(buf, plen, pats[k], at + 1);
                    }
                }
                // The tail of the data in the buffer moves to the front and becomes the carry for
                // the next chunk.
                int keep = overlap > 0 ? Math.Min(overlap, plen) : 0;
                Buffer.BlockCopy(buf, plen - keep, buf, 0, keep);
                carry = keep;
                start += n;
                // The callback gets the bytes scanned so far and the scan end, not FileSize.
                if (progress != null) progress(start, end);
            }
            return res;
        }

        // -------------------------------------------------------------- load

        public EmmcImage Load(bool deep = false, Action<long, long> progress = null,
                              Func<bool> cancel = null, Action<int, string> stage = null)
        {
            // The steps run in a fixed order. Realtek areas are only looked for in front of a GPT.
            // SuperRows needs the finished partition list. SplitNotes runs last and puts its
            // messages at the top. The method returns this so calls can be chained.
            LoadTable(deep, progress, cancel, stage);
            if (Scheme.StartsWith("GPT"))
                RealtekAreas();
            SuperRows();
            SplitNotes();
            return this;
        }

        /// <summary>
        /// Tries the detectors from cheap and exact to slow and heuristic, and returns on the first
        /// success. If nothing works it throws an ImageError that explains the options.
        /// </summary>
        private EmmcImage LoadTable(bool deep, Action<long, long> progress,
                                    Func<bool> cancel, Action<int, string> stage)
        {
            // Clearing here means a second Load does not mix old partitions or notes into the new
            // result.
            Partitions.Clear();
            Notes.Clear();
            _stage = stage;
            St(4, "Opening image...");
            // With an external map, the dump itself is never probed.
            if (MapPath != null)                  // body + separate partition map
            {
                St(20, "Reading partition map file...");
                return LoadExternalMap();
            }
            St(10, "Checking file format...");
            // The first 8 KiB are reused below for the container check and for the MBR parse.
            var head = Read(0, 8192);
            // Each entry of Bs.Containers is used as (magic, name, hint). A tar archive is
            // recognised by "ustar" at offset 257 rather than at the start.
            foreach (var tag in Bs.Containers)
                if (Bs.StartsWith(head, tag[0]) || (tag[0] == "ustar" && Bs.EqAt(head, 257, "ustar")))
                    throw new ImageError("This file is a " + tag[1] +
                        ", not a raw eMMC dump.\n" + tag[2]);

            St(20, "Looking for GPT...");
            // A primary GPT header sits at LBA 1, so for each candidate sector size the header is
            // looked for at byte offset ss.
            foreach (int ss in Bs.SectorCandidates)
                if (Bs.StartsWith(Read(ss, 8), "EFI PART"))
                {
                    Sector = ss; Base = 0;
                    if (ParseGpt(ss)) return this;
                }
            St(30, "Looking for MBR...");
            // The Amlogic table is tried at its fixed offset before the MBR, so an MBR-looking
            // first sector does not hide it.
            if (ParseAmlogicMpt(0x2400000)) return this;     // Amlogic keeps it here
            // The MBR is tried only when the first sector ends in the boot signature bytes at 510
            // and 511.
            if (head.Length >= MstarRec && head[510] == 0x55 && head[511] == 0xAA && ParseMbr(head))
                return this;

            // ---- vendor tables a GPT may have been added in front of ----
            St(40, "Probing vendor partition tables...");
            // The vendor probes below search only the first 64 KiB, and only when at least 1 KiB
            // could be read.
            var blob = Read(0, DataBlock);
            if (blob.Length >= 1024)
            {
                var gpt = Bs.B("EFI PART");
                int at = Bs.Find(blob, blob.Length, gpt, 0);
                // Offset 0 is excluded because a header there has no room for LBA 0 in front of
                // it. Only 512-aligned hits are handed to TryGptAt.
                while (at != -1)
                {
                    // only sector-aligned headers
                    if (at != 0 && at % MstarRec == 0 && TryGptAt(at)) return this;
                    at = Bs.Find(blob, blob.Length, gpt, at + 1);
                }
                // Each Allwinner magic is tried at its first occurrence only.
                foreach (string sw in new[] { "softw411", "softw311" })
                {
                    at = Bs.Find(blob, blob.Length, Bs.B(sw), 0);
                    if (at != -1 && ParseSunxi(at)) return this;
                }
                at = Bs.Find(blob, blob.Length, Bs.B("PARM"), 0);
                if (at != -1 && ParseRockchip(at)) return this;
                // Samsung PIT - at a 4-byte word boundary
                at = Bs.Find(blob, blob.Length, Bs.B("\x00\x00\x08\x3e"), 0);
                if (at != -1 && at % 4 == 0 && ParsePit(at)) return this;
                // MStar records are only looked for on 512-byte boundaries within the first 16
                // KiB.
                for (int r = 0; r < Math.Min(blob.Length, 16384); r += MstarRec)
                    if (Bs.EqAt(blob, r, "@X\0\0") && ParseMstar(r))
                        return this;
            }

            // ---- wide scan: late tables and engineering images ----
            St(50, "Scanning for partition tables...");
            // The wide scan covers at most 256 MiB. Its results feed the GPT rescue, VendorTables
            // and the notes below. Each literal key read from res must be one of the scanned
            // magics, or the dictionary lookup throws.
            const long scanLimit = 256L * 1024 * 1024;
            var magics = Bs.MagicTable.Select(m => m[0]).Concat(VendorMagics).ToList();
            var res = Scan(magics, Math.Min(scanLimit, FileSize), 4096, null, cancel);
            foreach (long h in res["EFI PART"])
            {
                // Only sector-aligned hits past the start are tried, because offset 0 was already
                // tried above.
                if (h == 0 || h % 512 != 0) continue;         // offset 0 already failed above
                if (TryGptAt(h)) return this;
            }
            foreach (string sw in new[] { "softw411", "softw311" })
                foreach (long h in res[sw])
                    if (ParseSunxi(h)) return this;
            foreach (long h in res["PARM"]) if (ParseRockchip(h)) return this;
            foreach (long h in res["v\x98" + "4\x12"]) if (ParsePit(h)) return this;
            foreach (long h in res["@X\0\0"]) if (h % 512 == 0 && ParseMstar(h)) return this;

            // The backup GPT at the very end of the dump is tried only after every table near the
            // start has failed.
            if (ParseBackupGpt()) return this;
            St(55, "Looking harder for a GPT...");
            // The heavier GPT rescue reuses the header hits from the 256 MiB scan.
            if (GptRescue(res["EFI PART"], cancel)) return this;

            St(57, "Looking for vendor partition tables...");
            if (VendorTables(res)) return this;

            // These checks only add a hint to Notes; they never produce partitions.
            foreach (string m in new[] { "MTK_BLOADER_INFO", "BRLYT", "EMMC_BOOT" })
                if (res[m].Count > 0)
                { Notes.Add("MediaTek image detected (preloader present)."); break; }
            foreach (string m in new[] { "AMLC", "@AML", "MPT\0" })
                if (res[m].Count > 0)
                { Notes.Add("Amlogic image detected - table lives inside the DTB."); break; }

            // With deep set, a signature scan comes first, then only a "table" layout report
            // beside the image; if both fail the method throws.
            St(60, deep ? "Deep signature scan..." : "No table found.");
            if (deep)
            {
                if (DeepScan(progress, cancel)) return this;
                var r = SiblingReport();
                if (r != null)
                {
                    MapPath = r;
                    return LoadExternalMap();
                }
                throw new ImageError("Deep scan finished but found no recognisable "
                    + "filesystems.\nThe dump may be encrypted, scrambled, or not a "
                    + "storage image.\nRun Diagnose and send the report.");
            }
            // Without deep, a table report beside the image is preferred, then a content-scan
            // report, and only then a whole-dump scan.
            var rep = SiblingReport() ?? SiblingReport(true);
            if (rep != null)
            {
                MapPath = rep;
                St(85, "Reading the layout report next to the image...");
                return LoadExternalMap();
            }
            St(60, "No partition table - scanning the whole dump "
                + "(this takes a while on big dumps)...");
            // A snapshot of the notes so far. On success it is put back in front of the scan's own
            // notes; on failure Notes is reset to exactly this list before the error is built.
            var keep = new List<string>(Notes);
            if (DeepScan(progress, cancel, true))
            {
                Notes.InsertRange(0, keep);
                if (Scheme.StartsWith("SIGNATURE"))
                    Notes.Insert(0, "No partition table in this dump - the list comes "
                       + "from scanning the whole dump.");
                return this;
            }
            Notes.Clear();
            Notes.AddRange(keep);
            // The collected notes, such as a MediaTek or Amlogic hint, become part of the error
            // text.
            string extra = Notes.Count > 0 ? "\n" + string.Join("\n", Notes) : "";
            throw new ImageError("No GPT, MBR or known vendor partition table found." + extra +
                "\n\nTry DEEP SCAN - it finds partitions by filesystem signature\n" +
                "even when the image has no partition table at all.\n" +
                "If you have a Part_<name>.txt layout report for this dump,\n" +
                "put it beside the .bin or open it with File > Open layout report.");
        }
        // ------------------------------------------ external partition map

        /// <summary>
        /// The partition map is a separate file: a layout report, or an image
        /// that holds a real partition table.
        /// </summary>
        private EmmcImage LoadExternalMap()
        {
            // Tries the map first as a text layout report, then as an image with a real partition
            // table of its own.
            if (!File.Exists(MapPath))
                throw new ImageError("Map file not found: " + MapPath);

            // 1) A layout report.
            var lr = LayoutReport.Read(MapPath);
            // A null result from LayoutReport.Read means the file is not a report, so it is opened
            // as an image instead.
            if (lr != null) return ApplyTextMap(lr);

            // 2) A real partition table file - read it with the normal logic.
            var inner = new EmmcImage(MapPath);
            // The map image goes through the full Load detection. Its ImageError is wrapped so the
            // message says the map could not be read.
            try { inner.Load(); }
            catch (ImageError e)
            {
                throw new ImageError("Could not read the partition map:\n" + e.Message);
            }
            if (inner.Partitions.Count == 0)
                throw new ImageError("The map file contains no partitions.");

            // Sector, disk GUID and partitions come from the map image, and their byte offsets are
            // applied unchanged to this dump.
            Sector = inner.Sector;
            DiskGuid = inner.DiskGuid;
            Scheme = inner.Scheme + "  (external map)";
            Partitions = inner.Partitions;
            // Truncation is recomputed here, because the map image marked its partitions against
            // its own size rather than this dump's.
            foreach (var p in Partitions)
                p.Truncated = p.Offset + p.Size > FileSize;
            // Notes are copied from the map image, and the map's file name is added.
            Notes = new List<string>(inner.Notes);
            Notes.Add("Map file: " + System.IO.Path.GetFileName(MapPath));

            // Max is safe here because an empty list was rejected above.
            long mapEnd = Partitions.Max(p => p.Offset + p.Size);
            if (mapEnd > FileSize)
                Notes.Add($"WARNING: map describes {Bs.Human(mapEnd)} but this "
                        + $"image is only {Bs.Human(FileSize)} - partitions past "
                        + "the end are marked TRUNCATED.");

            // Content is sniffed from this dump, not from the map file.
            SniffAll();
            return this;
        }

        /// <summary>Adopt partition offsets from a layout report.</summary>
        private EmmcImage ApplyTextMap(LayoutReport got)
        {
            // Report offsets are byte offsets, so 512-byte sectors with no pre-area are assumed.
            Sector = MstarRec; Base = 0;
            var parts = new List<BsPart>();
            // Indexes follow report order starting at 1, and LBAs are derived with floor division.
            // For example, offset 0x100200 and size 0x1000 give StartLba 2049 and EndLba 2056.
            foreach (var r in got.Rows)
                parts.Add(new BsPart
                {
                    Index = parts.Count + 1,
                    Name = r.Name,
                    PType = "report", TypeId = "txtmap",
                    StartLba = FloorDiv(r.Offset, 512),
                    EndLba = FloorDiv(r.Offset + r.Size, 512) - 1,
                    Sector = MstarRec,
                    Offset = r.Offset, Size = r.Size,
                    Scheme = "REPORT",
                    Truncated = r.Offset + r.Size > FileSize
                });
            // An empty report is an error rather than an empty partition list.
            if (parts.Count == 0)
                throw new ImageError("The layout report contains no partitions.");
            Partitions = parts;
            // Only a report of kind "table" is treated as a layout; any other kind is labelled as
            // a content scan and warned about.
            if (got.Kind == "table")
            {
                Scheme = "layout report";
                Notes.Add("Layout read from " + got.Source + " (" + parts.Count + " partitions).");
            }
            else
            {
                // A content scan looks like a table; saying what it is stops it being trusted.
                Scheme = "SCAN report - NOT a partition table";
                Notes.Add(got.Source + " is a CONTENT SCAN, not a partition table "
                   + "(only " + Bs.PyFixed(got.Named * 100, 0) + "% of rows are named, "
                   + Bs.PyFixed(got.Contig * 100, 0) + "% contiguous). Offsets are where "
                   + "data was found, not real partition bounds - do not Replace using this map.");
            }
            // A table with none of its rows on a known partition start was most
            // likely made for another firmware.
            if (got.Kind == "table")
            {
                // Only rows whose first 4 KiB lie inside the dump are tested. With at least four
                // such rows and none starting on a recognised header, the report is marked as not
                // matching.
                var pl = parts.Where(p => p.Offset + 4096 <= FileSize).ToList();
                if (pl.Count >= 4 && !pl.Any(p => KnownStart(p.Offset)))
                {
                    Scheme = "layout report - does NOT match this dump";
                    Notes.Add("WARNING: none of the " + pl.Count + " partitions in "
                       + got.Source + " starts with a filesystem or image in this "
                       + "dump - the report may come from another firmware's partition "
                       + "list. Do not Replace / Erase with it; Deep scan finds where "
                       + "the data really is.");
                }
            }

            // Rows the report reader skipped or dropped are counted here, so the user knows the
            // list is shorter than the file.
            if (got.Structs > 0)
                Notes.Add(got.Structs + " MBR/GPT structure row(s) in the report were "
                        + "skipped (they are not partitions).");
            if (got.Dropped > 0)
                Notes.Add(got.Dropped + " overlapping row(s) dropped.");
            // A declared size of 0 or none is ignored; any other value that differs from the dump
            // size gives a warning.
            long? declared = got.DeclaredSize;
            if (declared.HasValue && declared.Value != 0 && declared.Value != FileSize)
                Notes.Add($"WARNING: the report was made for a {Bs.Human(declared.Value)} "
                        + $"dump but this image is {Bs.Human(FileSize)} - check it is "
                        + "the right report.");
            // parts is not empty here, so Max cannot throw.
            long e = parts.Max(p => p.Offset + p.Size);
            if (e > FileSize)
                Notes.Add($"WARNING: report describes {Bs.Human(e)} but this image "
                        + $"is only {Bs.Human(FileSize)}.");
            // The chip-info check runs only on this layout-report path.
            ChipInfoNote();
            SniffAll();
            return this;
        }

        /// <summary>
        /// Rounds toward negative infinity, unlike C# integer division, which rounds toward zero.
        /// For example, FloorDiv(-1, 512) gives -1 where -1 / 512 gives 0.
        /// </summary>
        private static long FloorDiv(long a, long b)
        {
            long q = a / b;
            if (a % b != 0 && (a < 0) != (b < 0)) q--;
            return q;
        }

        /// <summary>A companion info file in the image folder names the chip,
        /// and its user area size is checked against the dump.</summary>
        private void ChipInfoNote()
        {
            // An image path without a folder falls back to the current directory.
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (string.IsNullOrEmpty(dir)) dir = ".";
            // "info.txt" is tried before "<stem>_info.txt". The first file that parses is used,
            // and the loop then stops.
            foreach (string name in new[] { "info.txt",
                    System.IO.Path.GetFileNameWithoutExtension(Path) + "_info.txt" })
            {
                var f = System.IO.Path.Combine(dir, name);
                if (!File.Exists(f)) continue;
                var ci = LayoutReport.ReadChipInfo(f);
                if (ci == null) continue;
                var who = new List<string>();
                if (!string.IsNullOrEmpty(ci.Vendor)) who.Add(ci.Vendor);
                if (!string.IsNullOrEmpty(ci.Product)) who.Add(ci.Product);
                if (who.Count > 0) Notes.Add("eMMC: " + string.Join(" ", who));
                // The pattern matches only when UserArea holds a long value. A value of zero is
                // ignored, and any other size that differs from the dump gives a warning.
                if (ci.UserArea is long ua && ua != 0 && ua != FileSize)
                    Notes.Add($"WARNING: chip user area is {Bs.Human(ua)} but this "
                            + $"dump is {Bs.Human(FileSize)} - the dump may be incomplete.");
                break;
            }
        }

        /// <summary>Find a layout report beside this image (Part_ prefix, or the
        /// name with a suffix). A content scan counts only when allowScan is
        /// set; a report declaring another dump size is skipped.</summary>
        private string SiblingReport(bool allowScan = false)
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (string.IsNullOrEmpty(dir)) dir = ".";
            var name = System.IO.Path.GetFileName(Path);
            var stem = System.IO.Path.GetFileNameWithoutExtension(name);
            // Candidate names in priority order. For "tv.bin" they are Part_tv.bin.txt,
            // Part_tv.txt, tv_part.txt, Part_tv.bin and Part_tv.BIN.txt.
            var cand = new List<string> {
                "Part_" + name + ".txt", "Part_" + stem + ".txt", stem + "_part.txt",
                "Part_" + name, "Part_" + stem + ".BIN.txt",
            };
            foreach (var c in cand)
            {
                var f = System.IO.Path.Combine(dir, c);
                if (!File.Exists(f)) continue;
                var ok = LayoutReport.Read(f);
                if (ok == null) continue;
                // Content-scan reports are skipped unless allowScan is set.
                if (ok.Kind != "table" && !allowScan) continue;
                // A report declaring a nonzero size other than this dump's size is skipped, and
                // the search goes on to the next name.
                if (ok.DeclaredSize.HasValue && ok.DeclaredSize.Value != 0
                    && ok.DeclaredSize.Value != FileSize) continue;
                return f;
            }
            return null;
        }

        /// <summary>A header found past the start: step back one sector to the
        /// start of the disk and keep it only if the table parses.</summary>
        private bool TryGptAt(long off)
        {
            // Assumes the header found at off is at LBA 1, so the disk starts one sector earlier.
            // For example, a header at 0x8200 with 512-byte sectors gives Base 0x8000. Parse
            // errors are swallowed so that a bad guess does not stop the remaining sector sizes.
            foreach (int ss in Bs.SectorCandidates)
                if (off >= ss)
                {
                    // Sector and Base must be set before ParseGpt, because it places the entry
                    // array with both.
                    Sector = ss;
                    Base = off - ss;
                    try
                    {
                        if (ParseGpt(off))
                        {
                            if (Base != 0)
                                Notes.Add("GPT at offset 0x" + Bs.Hex(off) + " (" +
                                    Bs.Human(Base) + " pre-area).");
                            return true;
                        }
                    }
                    catch { }
                }
            // Base goes back to 0 on failure, so later parsers do not inherit a pre-area; Sector
            // keeps the last size tried.
            Base = 0;
            return false;
        }

        // ---------------------------------------------------------- layouts

        private bool ParseGpt(long hdrOff, bool backup = false)
        {
            // The header fields used are size at 12, CRC at 16, entry-array LBA at 72, entry count
            // at 80 and entry size at 84, as in the UEFI GPT header.
            var h = Read(hdrOff, 92);
            if (h.Length < 92 || !Bs.StartsWith(h, "EFI PART")) return false;
            uint hsize = Bs.U32(h, 12), hcrc = Bs.U32(h, 16);
            ulong entLba = Bs.U64(h, 72);
            uint nEnt = Bs.U32(h, 80), entSz = Bs.U32(h, 84);
            // An entry needs at least the 56 bytes of fixed fields before the name. Sizes above
            // 4096 or not multiples of 8 reject the header.
            if (entSz < 56 || entSz > 4096 || entSz % 8 != 0) return false;
            // A count of 0 is read as 128 and noted as a repair; larger counts are capped at 1024
            // entries.
            int n = (int)(nEnt == 0 ? 128 : Math.Min(nEnt, 1024));
            int es = (int)entSz;
            try
            {
                // The CRC is taken over the declared header size with the CRC field itself zeroed.
                // A mismatch is only noted, so an edited table still loads.
                var hb = Read(hdrOff, hsize >= 92 && hsize <= 512 ? (int)hsize : 92);
                for (int i = 16; i < 20 && i < hb.Length; i++) hb[i] = 0;
                if (Bs.Crc32(hb) != hcrc) Notes.Add("GPT header CRC mismatch (table edited?).");
            }
            catch { }
            // The disk GUID is taken from offset 56 of the header.
            DiskGuid = Bs.GuidStr(h, 56);
            long off;
            if (backup)
            {
                // A backup header follows its entry array, so the array is placed directly below
                // the header. For example, 128 entries of 128 bytes put it 16 KiB lower, aligned
                // down to a sector.
                off = hdrOff - (long)n * es;
                // The double modulo keeps the alignment step correct even if off has become
                // negative.
                off -= ((off % Sector) + Sector) % Sector;      // align down
            }
            else
            {
                // Rejects an entry LBA whose byte offset would overflow a long.
                if (entLba > (ulong)(long.MaxValue / Sector - 1)) return false;
                off = Base + (long)entLba * Sector;
            }
            var blob = Read(off, n * es);
            // At least one whole entry must be readable.
            if (blob.Length < es) return false;

            var parts = new List<BsPart>();
            for (int i = 0; i < n; i++)
            {
                int o = i * es;
                if (o + 56 > blob.Length) break;
                bool z = true;
                // An all-zero type GUID marks an unused slot.
                for (int k = 0; k < 16; k++) if (blob[o + k] != 0) { z = false; break; }
                if (z) continue;
                ulong a = Bs.U64(blob, o + 32), b = Bs.U64(blob, o + 40), attr = Bs.U64(blob, o + 48);
                // Entries with first LBA 0, last LBA below first, or an end that would overflow
                // the byte arithmetic are skipped, not treated as fatal.
                if (b < a || a == 0 || b >= (ulong)(long.MaxValue / Sector - 1)) continue;
                // The name runs from byte 56 to the end of the entry as UTF-16. It is cut at the
                // first NUL and then stripped.
                int cap = Math.Min(es, blob.Length - o) - 56;
                var nm = Bs.Utf16Ignore(blob, o + 56, cap);
                int z2 = nm.IndexOf('\0'); if (z2 >= 0) nm = nm[..z2];
                nm = Bs.PyStrip(nm);
                var tg = Bs.GuidStr(blob, o);
                // The last LBA is inclusive. For example, LBAs 34 to 2081 with 512-byte sectors
                // give 2048 sectors, which is 1 MiB.
                long start = Base + (long)a * Sector, size = ((long)(b - a) + 1) * Sector;
                string ptxt = Bs.GptTypes.TryGetValue(tg, out var t) ? t : "Unknown";
                parts.Add(new BsPart
                {
                    Index = parts.Count + 1,
                    Name = nm.Length > 0 ? nm : "partition" + (i + 1),
                    PType = ptxt, TypeId = tg,
                    StartLba = (long)a, EndLba = (long)b, Sector = Sector,
                    Offset = start, Size = size,
                    Scheme = "GPT",
                    Guid = Bs.GuidStr(blob, o + 16), Attrs = attr,
                    Truncated = start + size > FileSize,
                });
            }
            // With no usable entry the method returns false and leaves Partitions untouched.
            if (parts.Count == 0) return false;
            Partitions = parts;
            Scheme = backup ? "GPT (backup)" : "GPT";
            if (nEnt == 0) Notes.Add("GPT header repaired: entry count 0 -> 128.");
            SniffAll();
            return true;
        }

        /// <summary>Primary header+table wiped -> find the backup at the end of the image.</summary>
        private bool ParseBackupGpt()
        {
            // Only sector sizes smaller than the dump are tried; each puts the backup header in
            // the dump's last sector.
            var tails = Bs.SectorCandidates.Where(ss => FileSize - ss > 0).ToList();
            foreach (int ss in tails)
            {
                long hdr = FileSize - ss;
                var h8 = Read(hdr, 8);
                if (h8.Length == 8 && Bs.StartsWith(h8, "EFI PART"))
                {
                    Sector = ss; Base = 0;
                    if (ParseGpt(hdr, true))
                    {
                        Notes.Add("Primary GPT gone - rebuilt from BACKUP GPT.");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Types missing from Bs.MbrTypes are shown as hex, for example 0x83 as "Type 0x83".
        /// </summary>
        private static string MbrType(int t) => Bs.MbrTypes.TryGetValue(t, out var s)
            ? s : "Type 0x" + t.ToString("X2");

        private bool ParseMbr(byte[] head)
        {
            // The four primary entries start at byte 446 and are 16 bytes each, with the type at
            // +4, the start LBA at +8 and the sector count at +12.
            Sector = 512; Base = 0;
            var parts = new List<BsPart>();
            long? ext = null;
            for (int i = 0; i < 4; i++)
            {
                int o = 446 + i * 16, t = head[o + 4];
                long start = Bs.U32(head, o + 8), cnt = Bs.U32(head, o + 12);
                if (t == 0 || cnt == 0) continue;
                // A protective 0xEE entry means a GPT disk, so the MBR parse gives up and leaves
                // the GPT logic to decide.
                if (t == 0xEE) return false;                      // a GPT disk
                // Only the first extended entry is followed. The extended entry itself is still
                // listed as a partition.
                if (Bs.ExtendedTypes.Contains(t) && ext == null) ext = start;
                parts.Add(new BsPart
                {
                    Index = parts.Count + 1,
                    Name = "partition" + (i + 1),
                    PType = MbrType(t), TypeId = "0x" + t.ToString("X2"),
                    StartLba = start, EndLba = start + cnt - 1, Sector = 512,
                    Offset = start * 512, Size = cnt * 512,
                    Scheme = "MBR",
                    Truncated = (start + cnt) * 512 > FileSize,
                });
            }
            if (parts.Count == 0) return false;
            if (ext != null)
            {
                // Walks the EBR chain, following at most 128 links. The first entry's start is
                // relative to the current EBR. The second entry's start, at 470, is relative to
                // the extended partition, and it points to the next EBR.
                long link = ext.Value;
                int seen = 0, num = 1;
                while (link != 0 && seen < 128)
                {
                    seen++;
                    var eb = Read(link * 512, 512);
                    if (eb.Length < 512 || eb[510] != 0x55 || eb[511] != 0xAA) break;
                    int t = eb[450]; long o = Bs.U32(eb, 454), cnt = Bs.U32(eb, 458);
                    if (t != 0 && cnt != 0)
                    {
                        // Logical starts are relative to their own EBR. For example, an EBR at LBA
                        // 1000 with offset 63 gives a partition at LBA 1063.
                        long s = link + o;
                        parts.Add(new BsPart
                        {
                            Index = parts.Count + 1,
                            Name = "logical" + (num++),
                            PType = MbrType(t), TypeId = "0x" + t.ToString("X2"),
                            StartLba = s, EndLba = s + cnt - 1, Sector = 512,
                            Offset = s * 512, Size = cnt * 512,
                            Scheme = "EBR",
                            Truncated = (s + cnt) * 512 > FileSize,
                        });
                    }
                    long ln = Bs.U32(eb, 470);
                    // The chain ends when the link entry has no sector count or no type.
                    if (Bs.U32(eb, 474) == 0 || eb[466] == 0) break;
                    link = ext.Value + ln;
                }
            }
            Partitions = parts;
            Scheme = "MBR/DOS";
            SniffAll();
            return true;
        }

        private bool ParseSunxi(long magicOff)
        {
            // The table header starts 8 bytes before the magic.
            long tag = magicOff - 8;
            if (tag < 0) return false;
            var b = Read(tag, 15384);
            if (b.Length < 152) return false;
            // The entry count is tried as a 32-bit value at 16, a 16-bit value at 18 and a 32-bit
            // value at 20, each with the array at 24 or at 32. The first combination that yields
            // two or more entries is used. Counts outside 1 to 120 are skipped.
            foreach (int cntOff in new[] { 16, 18, 20 })
            {
                long idx = cntOff == 18 ? Bs.U16(b, 18) : Bs.U32(b, cntOff);
                if (idx <= 0 || idx > 120) continue;
                foreach (int arr in new[] { 24, 32 })
                {
                    var parts = SunxiEntries(b, arr, (int)idx);
                    if (parts.Count > 0)
                    {
                        Sector = 512; Base = 0;
                        Partitions = parts;
                        Scheme = "Allwinner sunxi MBR";
                        Notes.Add("sunxi table at 0x" + Bs.Hex(tag) + ", " + parts.Count + " entries.");
                        SniffAll();
                        return true;
                    }
                }
            }
            return false;
        }

        private List<BsPart> SunxiEntries(byte[] blob, int arr, int cnt)
        {
            var parts = new List<BsPart>();
            // Used as a sanity bound, so that garbage addresses reject the layout.
            long diskSec = FileSize / 512;
            for (int i = 0; i < cnt; i++)
            {
                // Each 128-byte record holds a 32-bit high and low address, a high and low length,
                // a 16-byte class and a 16-byte name.
                int o = arr + i * 128;
                if (o + 128 > blob.Length) break;
                uint addrHi = Bs.U32(blob, o), addrLo = Bs.U32(blob, o + 4);
                uint lenHi = Bs.U32(blob, o + 8), lenLo = Bs.U32(blob, o + 12);
                string cls = Bs.Clean(blob, o + 16, 16), name = Bs.Clean(blob, o + 32, 16);
                long addr = addrLo, len = lenLo;
                // A nonzero high word rejects the whole layout, not just this entry.
                if (addrHi != 0 || lenHi != 0) return new List<BsPart>();
                if (len == 0) continue;                          // unused entry
                if (addr == 0 && i > 0) continue;                // only entry 0 may start at 0
                // Any address or length beyond four times the dump's sector count rejects the
                // whole layout.
                if (addr > diskSec * 4 || len > diskSec * 4) return new List<BsPart>();
                if (name.Length == 0 && cls.Length == 0) continue;
                parts.Add(new BsPart
                {
                    Index = parts.Count + 1,
                    Name = name.Length > 0 ? name : (cls.Length > 0 ? cls : "part" + (i + 1)),
                    PType = cls.Length > 0 ? cls : "sunxi", TypeId = "sunxi",
                    StartLba = addr, EndLba = addr + len - 1, Sector = 512,
                    Offset = addr * 512, Size = len * 512,
                    Scheme = "SUNXI",
                    Truncated = (addr + len) * 512 > FileSize,
                });
            }
            // a lone entry is noise
            if (parts.Count < 2) return new List<BsPart>();
            return parts;
        }

        private bool ParseRockchip(long off)
        {
            // The 16 KiB read must start with "PARM"; the 32-bit value at offset 4 gives the text
            // length.
            var tab = Read(off, 16384);
            if (tab.Length < 12 || !Bs.StartsWith(tab, "PARM")) return false;
            long length = Bs.U32(tab, 4);
            // A length outside 1 to 16000 falls back to 8192.
            if (length <= 0 || length > 16000) length = 8192;
            var txt = Bs.Utf8Ignore.GetString(tab, 8,
                (int)Math.Max(0, Math.Min(length, tab.Length - 8)));
            // The text must mention "mtdparts", or it is not treated as a parameter block.
            if (!txt.Contains("mtdparts")) return false;
            // Group 1 is the size or "-", group 2 the offset and group 3 the name, all in 512-byte
            // sectors and in hex. For example, "0x00002000@0x00004000(uboot)" gives offset 8 MiB
            // and size 4 MiB.
            var mm = RkEntry.Matches(txt);
            if (mm.Count == 0) return false;
            long diskSec = FileSize / 512;
            var parts = new List<BsPart>();
            foreach (Match m in mm)
            {
                long start, len;
                try
                {
                    start = Convert.ToInt64(m.Groups[2].Value, 16);
                    // "-" means up to the end of this dump; a bad hex value skips only that entry.
                    len = m.Groups[1].Value == "-"
                        ? diskSec - start : Convert.ToInt64(m.Groups[1].Value, 16);
                }
                catch { continue; }
                if (len <= 0) continue;
                // The name is the text before any ':' inside the parentheses, so "userdata:grow"
                // becomes "userdata".
                parts.Add(new BsPart
                {
                    Index = parts.Count + 1,
                    Name = m.Groups[3].Value.Split(':')[0],
                    PType = "Rockchip", TypeId = "rk",
                    StartLba = start, EndLba = start + len - 1, Sector = 512,
                    Offset = start * 512, Size = len * 512,
                    Scheme = "RKPARM",
                    Truncated = (start + len) * 512 > FileSize,
                });
            }
            if (parts.Count == 0) return false;
            Sector = 512; Base = 0;
            Partitions = parts;
            Scheme = "Rockchip parameter";
            Notes.Add("Rockchip PARM table at 0x" + Bs.Hex(off) + ".");
            SniffAll();
            return true;
        }

        private bool ParsePit(long off)
        {
            // The 28-byte header holds the magic and then the entry count. Each 132-byte entry has
            // the start block at +20, the block count at +24 and a 32-byte name at +36.
            var hdr = Read(off, 28);
            if (hdr.Length < 28) return false;
            uint magic = Bs.U32(hdr, 0), nEnt = Bs.U32(hdr, 4);
            if (magic != 0x12349876 || nEnt <= 0 || nEnt > 512) return false;
            // At most 512 entries are read. A short body still parses its whole entries, but it
            // needs at least one.
            var body = Read(off + 28, (int)nEnt * 132);
            if (body.Length < 132) return false;
            var parts = new List<BsPart>();
            for (int i = 0; i < nEnt; i++)
            {
                int o = i * 132;
                if (o + 132 > body.Length) break;
                long start = Bs.U32(body, o + 20), cnt = Bs.U32(body, o + 24);
                string name = Bs.Clean(body, o + 36, 32);
                if (cnt == 0 || name.Length == 0) continue;
                parts.Add(new BsPart
                {
                    Index = parts.Count + 1,
                    Name = name,
                    PType = "Samsung PIT", TypeId = "pit",
                    StartLba = start, EndLba = start + cnt - 1, Sector = 512,
                    Offset = start * 512, Size = cnt * 512,
                    Scheme = "PIT",
                    Truncated = (start + cnt) * 512 > FileSize,
                });
            }
            // A single entry is not accepted as a table.
            if (parts.Count < 2) return false;
            Sector = 512; Base = 0;
            Partitions = parts;
            Scheme = "Samsung PIT";
            Notes.Add("PIT table at 0x" + Bs.Hex(off) + ".");
            SniffAll();
            return true;
        }

        /// <summary>One MStar/SigmaStar record at off: tag, start and size in
        /// sectors, then the partition name.</summary>
        private bool MstarRecord(long off, out long start, out long size, out string name)
        {
            // The outs are set before any return, so callers can discard them with out _.
            start = size = 0; name = null;
            var rec = Read(off, 512);
            if (rec.Length < 48) return false;
            uint tag = Bs.U32(rec, 0);
            start = Bs.U32(rec, 8);
            size = Bs.U32(rec, 12);
            // start and size are read before the tag test, but only a matching tag with a nonzero
            // size counts as a record.
            if (tag != MstarTag || size == 0) return false;
            string nm = Bs.Clean(rec, 16, 32);
            // A name needs at least two characters, all letters, digits, '_', '-' or '.'.
            if (nm.Length < 2) return false;
            foreach (char c in nm)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.') return false;
            name = nm;
            return true;
        }

        /// <summary>Walk an MStar/SigmaStar eMMC partition table. Names are
        /// kernel partition names (misc, boot0, dtb, cfg...), read from the
        /// image itself.</summary>
        private bool ParseMstar(long hit)
        {
            // The hit is rounded down to its record boundary, then the walk steps back record by
            // record to the first record of the run.
            long off = hit - hit % 512;
            if (!MstarRecord(off, out _, out _, out _)) return false;
            while (off >= 512 && MstarRecord(off - 512, out _, out _, out _)) off -= 512;
            long first = off;
            var raw = new List<Tuple<long, long, string>>();
            // Records are collected until one fails the record test, stopping after 1025.
            while (MstarRecord(off, out long s, out long z, out string n))
            {
                raw.Add(Tuple.Create(s, z, n));
                off += 512;
                if (raw.Count > 1024) break;
            }
            // Fewer than four records are not treated as a table.
            if (raw.Count < 4) return false;
            int contiguous = 0;
            for (int i = 0; i < raw.Count - 1; i++)
                if (raw[i].Item1 + raw[i].Item2 == raw[i + 1].Item1) contiguous++;
            // Counts neighbours where start + size equals the next start. At least max(2, (count -
            // 1) / 2) are needed; for example, 10 records need 4 contiguous pairs.
            if (contiguous < Math.Max(2, (raw.Count - 1) / 2)) return false;
            var parts = new List<BsPart>();
            foreach (var r in raw)
            {
                // Record starts are sectors counted from MapBase.
                long po = MapBase + r.Item1 * 512;
                parts.Add(new BsPart
                {
                    Index = parts.Count + 1,
                    Name = r.Item3,
                    PType = "MStar", TypeId = "mstar",
                    StartLba = r.Item1, EndLba = r.Item1 + r.Item2 - 1, Sector = 512,
                    Offset = po, Size = r.Item2 * 512,
                    Scheme = "MSTAR",
                    Truncated = po + r.Item2 * 512 > FileSize,
                });
            }
            Sector = 512; Base = 0; Partitions = parts;
            Scheme = "MStar/SigmaStar partition table";
            Notes.Add("MStar table at 0x" + Bs.Hex(first) + ", " + parts.Count +
                " records, " + contiguous + "/" + (raw.Count - 1) + " contiguous.");
            // The described size is taken from the end of the last record only.
            long end = raw[raw.Count - 1].Item1 + raw[raw.Count - 1].Item2;
            Notes.Add("Layout describes " + Bs.Human(end * 512) + " of storage.");
            SniffAll();
            return true;
        }

        /// <summary>
        /// requireFs makes the scan fail when no filesystem header validates, even if the dump
        /// holds other data.
        /// </summary>
        private bool DeepScan(Action<long, long> progress, Func<bool> cancel,
                              bool requireFs = false)
        {
            // One pass over the whole dump with at most 20000 hits per magic. used marks each 64
            // KiB block that is neither all 0x00 nor all 0xFF.
            var dr = ScanDeep(20000, progress, cancel, out var used);
            var hits = new List<Tuple<long, long, string, string>>();   // start,size,type,label
            for (int k = 0; k < DeepMagics.Length; k++)
            {
                string magic = DeepMagics[k];
                foreach (long h in dr[magic])
                {
                    var v = Validate(magic, h);
                    if (v != null) hits.Add(v);
                }
            }
            // With no validated hit the method goes on only when requireFs is off and some block
            // held data, so that data blocks can still be listed.
            if (hits.Count == 0 && (requireFs || !BitsAny(used))) return false;
            // by start, largest first
            hits = hits.OrderBy(h => h.Item1).ThenByDescending(h => h.Item2).ToList();
            var parts = new List<BsPart>();
            long coveredTo = -1;
            foreach (var h in hits)
            {
                long start = h.Item1, size = h.Item2;
                // A hit inside an already listed extent is treated as nested and skipped. For
                // example, an ext4 at 0 of 1 GiB hides a squashfs at 100 MiB.
                if (start < coveredTo) continue;     // nested signature
                // Sizes are clipped at the dump end; a hit with no size left, including the zero
                // sizes Validate reports, is dropped here.
                size = Math.Min(size, FileSize - start);
                if (size <= 0) continue;
                parts.Add(new BsPart
                {
                    Index = parts.Count + 1,
                    Name = h.Item4.Length > 0 ? h.Item4 : h.Item3.ToLowerInvariant(),
                    PType = h.Item3, TypeId = "scan",
                    StartLba = start / 512, EndLba = (start + size) / 512 - 1,
                    Sector = 512, Offset = start, Size = size,
                    Scheme = "SCAN", Content = h.Item3,
                });
                coveredTo = start + size;
            }
            // Counts the filesystem rows before the data-block rows are added; it is used for the
            // blk_ note below.
            int namedFs = parts.Count;
            // A kernel command line whose partitions match the found filesystems replaces this
            // scan result entirely.
            if (CmdlineFromScan(dr, parts.Select(p => p.Offset).ToList()))
                return true;
            // Data that no filesystem covers is added as blk_ rows, and the list is re-indexed in
            // offset order.
            parts = AddDataBlocks(parts, used);
            if (parts.Count == 0) return false;
            Sector = 512; Base = 0;
            Partitions = parts;
            Scheme = "SIGNATURE SCAN (no partition table)";
            Notes.Add("Sizes come from each filesystem's own header; gaps between "
                    + "partitions are not shown.");
            if (parts.Count > namedFs)
                Notes.Add("Other data is listed as blk_<offset> - sized by where "
                        + "the data ends, not by a real partition table.");
            SniffAll();
            return true;
        }

        // ------------------------------------------------- deep-scan sieve

        private static long CeilDiv(long a, long b) => (a + b - 1) / b;

        /// <summary>Report what the signature really says, or reject the hit.
        /// Header fields only - no body reads - so this stays fast.
        /// Returns (start, size, type, label) or null when it does not parse.</summary>
        private Tuple<long, long, string, string> Validate(string magic, long off)
        {
            // Each branch rejects hits that do not start their structure on a 512-byte boundary.
            // Any exception while reading or converting counts as a rejection.
            try
            {
                if (magic == "Sï")                          // ext2/3/4 - always at +1080
                {
                    // The ext superblock sits 1024 bytes into the filesystem and the magic 56
                    // bytes into the superblock, which is 1080 from the start.
                    long hdr = off - 1080;
                    if (hdr < 0 || hdr % 512 != 0) return null;
                    var sb = Read(hdr + 1024, 256);
                    if (sb.Length < 256) return null;
                    // Inode count at 0, block count at 4 and log block size at 24. A log block
                    // size above 6 means blocks over 64 KiB and is rejected.
                    long inodes = Bs.U32(sb, 0), blocks = Bs.U32(sb, 4), logBs = Bs.U32(sb, 24);
                    if (logBs > 6 || inodes == 0 || blocks == 0) return null;
                    // For example, 262144 blocks with log 2 (4 KiB blocks) give 1 GiB. The size
                    // must be at least 64 KiB and may end at most 1 MiB past the dump.
                    long bs = blocks * (1024L << (int)logBs);
                    if (bs < 65536 || hdr + bs > FileSize + (1 << 20)) return null;
                    return Tuple.Create(hdr, bs, "ext2/3/4", ExtName(sb));
                }
                if (magic == "\x10\x20\xf5\xf2")           // F2FS
                {
                    // The F2FS superblock sits 1024 bytes into the volume, with the magic at its
                    // start.
                    long hdr = off - 1024;
                    if (hdr < 0 || hdr % 512 != 0) return null;
                    var sb = Read(off, 64);
                    if (sb.Length < 44) return null;
                    // The log block size at 16 must be 12 (4 KiB blocks); the 64-bit block count
                    // is read at 36.
                    long log = Bs.U32(sb, 16);
                    ulong in8 = Bs.U64(sb, 36);
                    if (log != 12 || in8 == 0) return null;       // 4K blocks only
                    // Counts of 2^51 or more are rejected, because multiplying by 4096 would
                    // overflow a long.
                    if (in8 > (1UL << 51) - 1) return null;       // the product would overflow
                    long bs = (long)in8 * 4096;
                    if (bs < 65536 || hdr + bs > FileSize + (1 << 20)) return null;
                    return Tuple.Create(hdr, bs, "F2FS", "");
                }
                if (magic == "ANDROID!" || magic == "VNDRBOOT")   // size = (1+pages)*pagesize
                {
                    if (off % 512 != 0) return null;
                    var hd = Read(off, 1024);
                    if (hd.Length < 64) return null;
                    // Header fields: kernel size at 8, ramdisk at 16, second stage at 24, page
                    // size at 36 and name at 48. Only page sizes from 2 KiB to 16 KiB are
                    // accepted, and the kernel size must be nonzero.
                    long kernel = Bs.U32(hd, 8), ramdisk = Bs.U32(hd, 16);
                    long second = Bs.U32(hd, 24);
                    long page = Bs.U32(hd, 36);
                    if ((page != 2048 && page != 4096 && page != 8192 && page != 16384) || kernel == 0)
                        return null;
                    // The header page plus each part rounded up to whole pages. For example, page
                    // 2048 with an 8 MiB kernel and a 1 MiB ramdisk gives (1 + 4096 + 512) * 2048
                    // = 9,439,232 bytes.
                    long pages = 1 + CeilDiv(kernel, page) + CeilDiv(ramdisk, page) +
                                 CeilDiv(second, page);
                    return Tuple.Create(off, pages * page, "Android boot", Bs.Clean(hd, 48, 16));
                }
                if (magic == "AVB0")                       // AvbVBMetaHeader (big-endian)
                {
                    if (off % 512 != 0) return null;
                    var hd = Read(off, 64);                 // magic4 ver4 authLen8 auxLen8
                    if (hd.Length < 32) return null;
                    // The authentication and auxiliary block lengths are read big-endian at 12 and
                    // 20. Each is capped at 16 MiB, and the size is 256 header bytes plus both.
                    ulong authLen = Bs.U64BE(hd, 12), auxLen = Bs.U64BE(hd, 20);
                    if (authLen > (1 << 24) || auxLen > (1 << 24)) return null;
                    return Tuple.Create(off, 256 + (long)authLen + (long)auxLen, "AVB vbmeta", "vbmeta");
                }
                if (magic == "hsqs")                       // SquashFS v4
                {
                    if (off % 512 != 0) return null;
                    var hd = Read(off, 64);
                    if (hd.Length < 48) return null;
                    // The 64-bit bytes-used field at 40 is the size; zero or more than the dump
                    // size rejects the hit.
                    ulong used = Bs.U64(hd, 40);
                    if (used == 0 || used > (ulong)FileSize) return null;
                    return Tuple.Create(off, (long)used, "SquashFS", "");
                }
                if (magic == "NTFS    " || magic == "EXFAT   ")   // OEM at offset 3
                {
                    // The OEM string sits at byte 3 of the boot sector; after these checks the
                    // branch returns null in every case.
                    long hdr = off - 3;
                    if (hdr < 0 || hdr % 512 != 0) return null;
                    var sb = Read(hdr, 128);
                    if (sb.Length < 96 || sb.Length < MstarRec || sb[510] != 0x55 || sb[511] != 0xAA) return null;
                    return null;                            // these two are rare in eMMC dumps
                }
                if (magic == "FAT32   " || magic == "FAT16   " || magic == "FAT12   ")
                {
                    // The type string sits at 82 in a FAT32 boot sector and at 54 in FAT12 and
                    // FAT16, which gives the sector start.
                    long hdr = off - (magic == "FAT32   " ? 82 : 54);   // type string, not BPB
                    if (hdr < 0 || hdr % 512 != 0) return null;
                    var bs = Read(hdr, MstarRec);
                    if (bs.Length < MstarRec || bs[510] != 0x55 || bs[511] != 0xAA) return null;
                    // Bytes per sector at 11 must be 512 to 4096. The total sector count is the
                    // 16-bit field at 19, or the 32-bit field at 32 when that is zero. For
                    // example, 2,097,152 sectors of 512 bytes give 1 GiB.
                    int bps = Bs.U16(bs, 11);
                    if (bps != 512 && bps != 1024 && bps != 2048 && bps != 4096) return null;
                    long total16 = Bs.U16(bs, 19), total32 = Bs.U32(bs, 32);
                    long tot = total16 != 0 ? total16 : total32;
                    if (tot == 0) return null;
                    // The volume label is read at 71 for FAT32 and at 43 otherwise, and the type
                    // is returned without its padding spaces.
                    string label = magic == "FAT32   " ? Bs.Clean(bs, 71, 11) : Bs.Clean(bs, 43, 11);
                    return Tuple.Create(hdr, tot * bps, magic.Trim(), label);
                }
                if (magic == "UBI#")                       // no per-volume size in the header
                {
                    // Returned with size 0, because the header gives no volume size.
                    if (off % 512 != 0) return null;
                    return Tuple.Create(off, 0L, "UBI", "");
                }
                if (magic == "gDla")                       // lp_metadata is at header + 4096
                {
                    // The magic is found 4096 bytes past the start of super, so the hit is moved
                    // back by that much.
                    long hdr = off - 4096;
                    if (hdr < 0 || hdr % 512 != 0) return null;
                    return Tuple.Create(hdr, 0L, "Android super", "super");
                }
                if (magic == ":\xff&\xed")                  // sparse image is a container
                {
                    if (off % 512 != 0) return null;
                    return Tuple.Create(off, 0L, "Android sparse", "");
                }
            }
            catch { return null; }
            return null;
        }

        // --------------------------------------------------- scan machinery

        protected virtual void SniffAll()
        {
            // n is at least 1 so the progress arithmetic never divides by zero. Progress moves
            // from 80 to 100 as partitions are read.
            int n = Math.Max(1, Partitions.Count);
            try
            {
                // One stream serves all partitions, instead of opening one per Read call.
                using var fs = OpenData();
                for (int i = 1; i <= Partitions.Count; i++)
                {
                    var p = Partitions[i - 1];
                    St(80 + 20 * i / n, "Reading " + p.Label + " " + p.Name + "...");
                    // Partitions starting past the dump end keep their current Content.
                    if (p.Offset >= FileSize) continue;
                    fs.Position = p.Offset;
                    // Reads the smaller of 4 KiB and the partition size, but never less than 512
                    // bytes; a partition of size 0 still gets 512 bytes read.
                    int want = (int)Math.Min(4096L, Math.Max(p.Size, 512));
                    var blk = new byte[want];
                    int got = 0;
                    while (got < want)
                    {
                        int r = fs.Read(blk, got, want - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    var tag = Bs.SniffContent(Bs.Slice(blk, 0, got));
                    // An empty sniff result leaves any Content already set, such as a scan type.
                    if (tag.Length > 0) p.Content = tag;
                }
            }
            catch { }
            St(100, "Done.");
        }

        /// <summary>
        /// Looks up by the Index field, not by list position, because Index values may not follow
        /// list order until re-indexing. Throws ImageError when none matches.
        /// </summary>
        public BsPart Get(int i)
        {
            foreach (var p in Partitions)
                if (p.Index == i) return p;
            throw new ImageError("P" + i + " does not exist (image has " +
                                 Partitions.Count + ").");
        }

        public string Diagnose(Func<bool> cancel = null)
        {
            var lines = new List<string>();
            // Builds a plain-text report: basic file facts, a hex dump at fixed offsets, a magic
            // scan and the byte entropy of the first MiB.
            lines.Add("file      : " + Path);
            lines.Add("size      : " + FileSize + " bytes (" + Bs.Human(FileSize) + ")");
            // Sector counts are shown for both 512 and 4096 bytes with one decimal, so a size that
            // is not a whole number of sectors stands out.
            lines.Add("sectors   : " + Bs.PyFixed(FileSize / 512.0, 1) + " x 512" +
                      "   " + Bs.PyFixed(FileSize / 4096.0, 1) + " x 4096");
            lines.Add("writable  : " + (Writable ? "True" : "False"));
            lines.Add("");
            // Offsets at or past the dump end are skipped, so small files show fewer rows.
            foreach (long off in new long[] {0, 512, 1024, 2048, 4096, 8192, 16384, 1048576, 8388608})
            {
                if (off >= FileSize) continue;
                var b = Read(off, 64);
                int n = Math.Min(32, b.Length);
                var hexl = new List<string>();
                var asc = new StringBuilder();
                // Shows 32 bytes as hex, plus a text column where non-printable bytes appear as
                // '.'.
                for (int i = 0; i < n; i++) { hexl.Add(b[i].ToString("X2")); asc.Append(b[i] >= 32 && b[i] < 127 ? (char)b[i] : '.'); }
                lines.Add("0x" + off.ToString("X8") + "  " + string.Join(" ", hexl));
                lines.Add("            |" + asc + "|");
            }
            lines.Add("");
            lines.Add("--- magic scan, first 256 MB ---");
            var probe = Bs.MagicTable.Select(m => m[0]).ToList();
            // Four further probes are added to the magic table for this report only.
            probe.AddRange(new[] {"\x53\xEF", "\x10\x20\xF5\xF2", "hsqs", "AVB0"});
            // At most 8 hits per magic are kept over the first 256 MiB; only magics with hits are
            // listed.
            var res = Scan(probe, Math.Min(256L << 20, FileSize), 8, null, cancel);
            bool anyp = false;
            foreach (string m in probe)
            {
                var offs = res[m]; if (offs.Count == 0) continue;
                anyp = true;
                // Magics without a known name are shown as their raw string.
                string nm = Bs.MagicName(m) ?? m;
                lines.Add("  " + nm.PadRight(14) + " " + offs.Count +
                          " hit(s): " + string.Join(", ", offs.Take(8).Select(o => "0x" + Bs.Hex(o))));
            }
            if (!anyp) lines.Add("  (nothing found - image may be encrypted or scrambled)");

            lines.Add("");
            // Shannon entropy in bits per byte: the sum of p * log2(p) over byte frequencies,
            // negated. One repeated byte gives 0, and all 256 values equally often give 8.
            var mm = Read(0, 1048576);
            if (mm.Length > 0)
            {
                var cnt = new long[256];
                foreach (var bb in mm) cnt[bb]++;
                double ent = 0;
                foreach (var c in cnt)
                    if (c != 0) { double q = (double)c / mm.Length; ent += q * Math.Log(q, 2); }
                // The sum is zero or negative, so this makes it positive.
                ent = Math.Abs(-ent);
                lines.Add("entropy of first 1 MB : " + Bs.PyFixed(ent, 2) + " / 8.00");
                if (ent > 7.9) lines.Add("  -> very high: encrypted or compressed data");
                else if (ent < 1.0) lines.Add("  -> very low: mostly blank/erased");
            }
            lines.Add("");
            lines.Add("BRASALIA BIN STUDIO v3.0 diagnostic report");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Copies the partition to a new or truncated file and returns the bytes written. The
        /// length is clipped to the dump end; for example, a 4 MiB partition starting 1 MiB before
        /// the end copies 1 MiB.
        /// </summary>
        public virtual long Extract(BsPart part, string outPath,
                                    Action<long, long> progress = null, Func<bool> cancel = null)
        {
            long size = Math.Min(part.Size, Math.Max(0, FileSize - part.Offset));
            // A partition starting at or past the dump end is an error, not a zero-byte file.
            if (size <= 0) throw new ImageError(part.Label + " starts past the end of the file.");
            long done = 0; var buf = new byte[8 << 20];
            using var src = OpenData(false, true); using var dst = new FileStream(outPath, FileMode.Create, FileAccess.Write);
            src.Position = part.Offset;
            while (done < size)
            {
                // Cancelling leaves a partial output file behind.
                if (cancel != null && cancel()) throw new ImageError("Cancelled.");
                int n = src.Read(buf, 0, (int)Math.Min(buf.Length, size - done));
                if (n <= 0) break;
                dst.Write(buf, 0, n);
                done += n;
                if (progress != null) progress(done, size);
            }
            return done;
        }

        /// <summary>
        /// Overwrites the partition range with zeros, clipped to the dump end, and returns the
        /// bytes written.
        /// </summary>
        public virtual long Erase(BsPart part, Action<long, long> progress = null, Func<bool> cancel = null)
        {
            if (!Writable) throw new ImageError("Image file is read-only.");
            long size = Math.Min(part.Size, Math.Max(0, FileSize - part.Offset));
            if (size <= 0) throw new ImageError(part.Label + " lies outside the image file.");
            // A newly allocated array is all zeros, so it is written as is.
            var buf = new byte[8 << 20];
            long done = 0;
            using (var fs = OpenData(true))
            {
                fs.Position = part.Offset;
                while (done < size)
                {
                    // Cancelling mid-way leaves the first part of the partition zeroed and the
                    // rest untouched.
                    if (cancel != null && cancel()) throw new ImageError("Cancelled - partition only partly erased.");
                    int n = (int)Math.Min(buf.Length, size - done);
                    fs.Write(buf, 0, n);
                    done += n;
                    if (progress != null) progress(done, size);
                }
                // The hard flush runs only when the whole range has been written.
                FlushHard(fs);
            }
            return done;
        }

        /// <summary>
        /// Writes srcPath over the partition and returns the bytes copied from it; any zero padding
        /// written after them is not counted.
        /// </summary>
        public virtual long Replace(BsPart part, string srcPath, bool zeroFill = true,
                            string backupTo = null,
                            Action<long, long> progress = null,
                            Func<bool> cancel = null)
        {
            if (!File.Exists(srcPath)) throw new ImageError("Input file not found: " + srcPath);
            if (!Writable) throw new ImageError("Image file is read-only.");
            long incoming = new FileInfo(srcPath).Length;
            long size = Math.Min(part.Size, Math.Max(0, FileSize - part.Offset));
            // The incoming file must fit the slot as clipped to the dump end; the error shows both
            // sizes and the overflow.
            if (incoming > size)
                throw new ImageError("New data is too big for " + part.Label +
                    ".\n  slot : " + Bs.Human(size) + " (" + size + " bytes)" +
                    "\n  file : " + Bs.Human(incoming) + " (" + incoming + " bytes)" +
                    "\n  over : " + Bs.Human(incoming - size));
            // The backup is written before the partition is touched, and it reuses the same
            // progress and cancel callbacks.
            if (backupTo != null) Extract(part, backupTo, progress, cancel);
            long done = 0; var buf = new byte[8 << 20];
            using (var src = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var fs = OpenData(true))
            {
                fs.Position = part.Offset;
                while (done < incoming)
                {
                    if (cancel != null && cancel()) throw new ImageError("Cancelled.");
                    int n = src.Read(buf, 0, (int)Math.Min(buf.Length, incoming - done));
                    // A source that ends early stops the copy; the remaining bytes of the slot are
                    // then handled by the padding step.
                    if (n <= 0) break;
                    fs.Write(buf, 0, n);
                    done += n;
                    if (progress != null) progress(done, incoming);
                }
                // With zeroFill, the rest of the slot is zeroed so no old data remains after the
                // new image. For example, a 3 MiB file in a 4 MiB slot gets 1 MiB of zeros, and no
                // progress is reported for them.
                if (zeroFill && done < size)
                {
                    long left = size - done;
                    var zero = new byte[8 << 20];
                    while (left > 0)
                    {
                        if (cancel != null && cancel()) throw new ImageError("Cancelled during padding.");
                        int n = (int)Math.Min(zero.Length, left);
                        fs.Write(zero, 0, n);
                        left -= n;
                    }
                }
                FlushHard(fs);
            }
            return done;
        }

        // ---------------------------------------------------- deeper recovery

        private static readonly Regex RkEntry =
            new Regex(@"(0x[0-9a-fA-F]+|-)@(0x[0-9a-fA-F]+)\(([^)]+)\)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Entries line up by index with DeepResidue, which gives each magic's expected offset
        /// within a 512-byte sector. For example, the ext magic at 1080 from the start lands at
        /// 1080 mod 512 = 56.
        /// </summary>
        private static readonly string[] DeepMagics =
        {
            "Sï", "\x10\x20\xf5\xf2", "ANDROID!", "VNDRBOOT", "AVB0", "hsqs",
            "NTFS    ", "EXFAT   ", "FAT32   ", "FAT16   ", "FAT12   ",
            "UBI#", "gDla", ":\xff&\xed",
        };

        /// <summary>Offset of each deep magic within its 512-byte sector.</summary>
        private static readonly int[] DeepResidue = { 56, 0, 0, 0, 0, 0, 3, 3, 82, 54, 54, 0, 0, 0 };

        /// <summary>
        /// Kernel command-line keys, searched both in the 256 MiB scan and in the whole-dump deep
        /// scan.
        /// </summary>
        public static readonly string[] VendorMagics = { "mtdparts=", "blkdevparts=" };

        /// <summary>
        /// Realtek firmware entry types that have a known name; other types are shown as FW_0x
        /// followed by the type in hex.
        /// </summary>
        private static readonly Dictionary<int, string> RtkFw = new Dictionary<int, string>
        {
            { 2, "FW_KERNEL" }, { 3, "FW_AKERNEL" }, { 4, "FW_VKERNEL" },
            { 15, "FW_DVLOGO" }, { 20, "FW_KCPU" },
        };

        /// <summary>One pass over the whole image: filesystem signatures at their
        /// sector residue, kernel cmdline keys, and a map of the 64 KB blocks
        /// that hold data.</summary>
        private Dictionary<string, List<long>> ScanDeep(int cap, Action<long, long> progress,
                                                       Func<bool> cancel,
                                                       out BitArray used)
        {
            // One result list per deep magic and per vendor key; the dictionary is indexed by the
            // magic strings themselves.
            var res = new Dictionary<string, List<long>>();
            var dPat = new byte[DeepMagics.Length][];
            for (int i = 0; i < DeepMagics.Length; i++)
            {
                res[DeepMagics[i]] = new List<long>();
                dPat[i] = Bs.B(DeepMagics[i]);
            }
            var vPat = new byte[VendorMagics.Length][];
            for (int i = 0; i < VendorMagics.Length; i++)
            {
                res[VendorMagics[i]] = new List<long>();
                vPat[i] = Bs.B(VendorMagics[i]);
            }
            // As in Scan, the last (longest magic - 1) bytes are carried over, so matches across
            // chunk boundaries are found.
            int overlap = DeepMagics.Concat(VendorMagics).Max(m => m.Length) - 1;
            // The number of 64 KiB blocks is rounded up, so a partial last block gets its own bit;
            // the bit array is capped at int.MaxValue bits.
            long nb = (FileSize + DataBlock - 1) / DataBlock;
            used = new BitArray((int)Math.Min(nb, int.MaxValue));
            const int chunk = 8 * 1024 * 1024;
            var buf = new byte[overlap + chunk];
            int carry = 0;
            using var fs = OpenData(false, true);
            long start = 0;
            while (start < FileSize)
            {
                int want = (int)Math.Min(chunk, FileSize - start);
                int n = 0;
                while (n < want)
                {
                    int r = fs.Read(buf, carry + n, want - n);
                    if (r <= 0) break;
                    n += r;
                }
                if (n == 0) break;
                if (cancel != null && cancel()) throw new ImageError("Cancelled.");
                int plen = carry + n;
                long basePos = start - carry;
                for (int k = 0; k < DeepMagics.Length; k++)
                {
                    var hits = res[DeepMagics[k]];
                    if (hits.Count >= cap) continue;
                    int at = Bs.Find(buf, plen, dPat[k], 0);
                    while (at != -1 && hits.Count < cap)
                    {
                        // A match lying entirely in the carried bytes was already counted in the
                        // previous pass, so it is skipped.
                        if (at + dPat[k].Length > carry)          // overlap already seen
                        {
                            long hit = basePos + at;
                            // Only hits at the expected position within their sector are kept. For
                            // example, an ext magic at 0x100438 gives 0x100438 mod 512 = 56 and is
                            // kept.
                            if (hit % 512 == DeepResidue[k]) hits.Add(hit);
                        }
                        at = Bs.Find(buf, plen, dPat[k], at + 1);
                    }
                }
                for (int k = 0; k < VendorMagics.Length; k++)
                {
                    var hits = res[VendorMagics[k]];
                    int at = Bs.Find(buf, plen, vPat[k], 0);
                    // Vendor keys have no sector-position filter but stop at 64 hits each.
                    while (at != -1 && hits.Count < 64)
                    {
                        if (at + vPat[k].Length > carry) hits.Add(basePos + at);
                        at = Bs.Find(buf, plen, vPat[k], at + 1);
                    }
                }
                // Blocks are counted from the chunk start, not the buffer start, which begins with
                // carried bytes. Chunks are 8 MiB, a multiple of 64 KiB, so block boundaries stay
                // aligned.
                for (int off = 0; off < n; off += DataBlock)
                {
                    var span = new ReadOnlySpan<byte>(buf, carry + off,
                                   Math.Min(DataBlock, n - off));
                    // Blocks that are all 0x00 or all 0xFF count as blank and are not marked as
                    // used.
                    if (span.IndexOfAnyExcept((byte)0) < 0) continue;
                    if (span.IndexOfAnyExcept((byte)0xff) < 0) continue;
                    long idx = (start + off) / DataBlock;
                    if (idx < used.Length) used[(int)idx] = true;
                }
                int keep = Math.Min(overlap, plen);
                Buffer.BlockCopy(buf, plen - keep, buf, 0, keep);
                carry = keep;
                start += n;
                if (progress != null) progress(start, FileSize);
            }
            return res;
        }

        /// <summary>
        /// Walks the bits one by one and stops at the first set bit.
        /// </summary>
        private static bool BitsAny(BitArray b)
        {
            for (int i = 0; i < b.Length; i++) if (b[i]) return true;
            return false;
        }

        /// <summary>ext: label at super-block+120, else mount path at +136.</summary>
        private static string ExtName(byte[] sb)
        {
            // The volume name is read at offset 120 of the superblock. Without one, the
            // last-mounted path at 136 is used: "/data/" gives "data", and a path of only "/"
            // gives "rootfs".
            string lab = Bs.Clean(sb, 120, 16);
            if (lab.Length > 0) return lab;
            string path = Bs.Clean(sb, 136, 64).TrimEnd('/');
            if (path.Length == 0) return Bs.Clean(sb, 136, 64).Length > 0 ? "rootfs" : "";
            return path[(path.LastIndexOf('/') + 1)..];
        }

        /// <summary>
        /// Lists runs of non-blank 64 KiB blocks that no filesystem covers as blk_ rows, then
        /// returns all rows sorted by offset and indexed from 1.
        /// </summary>
        private List<BsPart> AddDataBlocks(List<BsPart> fs, BitArray used)
        {
            // filesystem extents as intervals
            var taken = fs.Select(p => Tuple.Create(p.Offset, p.Offset + p.Size))
                          .OrderBy(t => t.Item1).ToList();
            var spans = new List<long[]>();
            // Turns runs of set bits into [start, end) byte spans. For example, bits 3 to 5 give
            // [196608, 393216); the last span is clipped to the dump size.
            for (int b = 0; b < used.Length; )
            {
                if (!used[b]) { b++; continue; }
                int e = b;
                while (e < used.Length && used[e]) e++;
                spans.Add(new long[] { b * (long)DataBlock, Math.Min(e * (long)DataBlock, FileSize) });
                b = e;
            }
            // a scattered image must not become hundreds of rows
            foreach (long gap in new long[] { 1 << 20, 16 << 20, 256 << 20 })
            {
                // When there are more than 400 spans, neighbours closer than 1 MiB are merged,
                // then 16 MiB, then 256 MiB, stopping as soon as 400 or fewer remain.
                if (spans.Count <= 400) break;
                var m2 = new List<long[]>();
                foreach (var s in spans)
                    if (m2.Count > 0 && s[0] - m2[m2.Count - 1][1] <= gap) m2[m2.Count - 1][1] = s[1];
                    else m2.Add(new long[] { s[0], s[1] });
                spans = m2;
            }
            var all = new List<BsPart>(fs);
            foreach (var s in spans)
            {
                // Each filesystem extent is cut out of the span; an overlap can leave a piece on
                // each side.
                var pieces = new List<long[]> { new[] { s[0], s[1] } };
                foreach (var t in taken)
                {
                    var next = new List<long[]>();
                    foreach (var p in pieces)
                        if (t.Item2 <= p[0] || t.Item1 >= p[1]) next.Add(p);
                        else { if (t.Item1 > p[0]) next.Add(new[] { p[0], t.Item1 });
                               if (t.Item2 < p[1]) next.Add(new[] { t.Item2, p[1] }); }
                    pieces = next;
                }
                foreach (var p in pieces)
                {
                    // Piece ends are aligned inward to 64 KiB, except at the dump end. For
                    // example, [0x10100, 0x35000) becomes [0x20000, 0x30000).
                    long lo = (p[0] + DataBlock - 1) / DataBlock * DataBlock;
                    long hi = p[1] == FileSize ? FileSize : p[1] / DataBlock * DataBlock;
                    // Pieces shorter than one block are dropped unless they reach the dump end and
                    // still hold bytes.
                    if (hi - lo < DataBlock && !(p[1] == FileSize && hi > lo)) continue;
                    // Content shows the first 16 bytes as text, with non-printable bytes shown as
                    // '.'.
                    var head = Read(lo, 16);
                    var text = new StringBuilder();
                    foreach (byte c in head) text.Append(c >= 32 && c < 127 ? (char)c : '.');
                    all.Add(new BsPart
                    {
                        Name = "blk_0x" + Bs.Hex(lo),
                        PType = "data", TypeId = "scan",
                        StartLba = lo / 512, EndLba = (hi - 1) / 512,
                        Sector = 512, Offset = lo, Size = hi - lo,
                        Scheme = "SCAN", Content = text.ToString(),
                    });
                }
            }
            // Filesystem rows and data rows are merged by offset and re-indexed from 1.
            var all2 = all.OrderBy(p => p.Offset).ToList();
            for (int i = 0; i < all2.Count; i++) all2[i].Index = i + 1;
            return all2;
        }

        // ----------------------------------------- GPT recovery helpers ---

        private sealed class GptCand
        {
            /// <summary>
            /// HdrOff stays -1 for a table rebuilt without a header; EntOff is where the entry
            /// array was actually read.
            /// </summary>
            public long HdrOff = -1, Base, EntOff;
            public int Sector;
            public List<BsPart> Parts = new();
            public bool HdrCrcOk, EntCrcOk, Backup, Headerless;
            public string DiskGuid = "";
            /// <summary>
            /// Entry CRC 8, header CRC 4 and primary 1, for a maximum of 13. A backup with both
            /// CRCs (12) beats a primary with only a header CRC (5).
            /// </summary>
            public int Score => (EntCrcOk ? 8 : 0) + (HdrCrcOk ? 4 : 0) + (Backup ? 0 : 1);
            public readonly List<string> Repairs = new();
        }

        /// <summary>
        /// A name counts as real when it has at least two characters, all printable ASCII.
        /// </summary>
        private static bool GptNameLooksReal(string s)
        {
            if (s.Length < 2) return false;
            foreach (char c in s) if (c < 32 || c > 126) return false;
            return true;
        }

        /// <summary>Accept a candidate when its entry CRC holds, when its header
        /// CRC holds as written, or when most entries carry real names and none
        /// of them overlap.</summary>
        private bool GptPlausible(GptCand c)
        {
            // At least one partition must start inside the dump.
            bool any = c.Parts.Any(p => p.Offset >= 0 && p.Offset < FileSize);
            if (!any) return false;
            if (c.EntCrcOk) return true;                 // whole table intact
            // A good header CRC counts only when nothing about the header had to be repaired.
            if (c.HdrCrcOk && c.Repairs.Count == 0) return true;   // header verified as written
            // Damaged header: the entries must be plainly real and disjoint.
            int named = c.Parts.Count(p => GptNameLooksReal(p.Name) &&
                                           !p.Name.StartsWith("partition"));
            // Without a CRC, at least two entries are needed, and at least half must have real
            // names other than the "partition" default. Sorted by offset, no entry may overlap the
            // one before.
            if (c.Parts.Count < 2 || named * 2 < c.Parts.Count) return false;
            var srt = c.Parts.OrderBy(p => p.Offset).ToList();
            for (int i = 1; i < srt.Count; i++)
                if (srt[i].Offset < srt[i - 1].Offset + srt[i - 1].Size) return false;
            return true;
        }

        /// <summary>True when a 128-byte slot holds a plausible live entry: type
        /// and unique GUID set, sane LBAs and a printable name.</summary>
        private static bool GptEntryLooksReal(byte[] b, int o)
        {
            // The type GUID at 0 and the unique GUID at 16 must both be nonzero. The first LBA
            // must be nonzero, and the last at least the first and no more than 2^40 sectors
            // further on.
            if (o < 0 || o + 128 > b.Length) return false;
            bool zt = true, zu = true;
            // The loop stops early once both GUIDs have shown a nonzero byte.
            for (int k = 0; k < 16 && (zt | zu); k++)
            {
                if (b[o + k] != 0) zt = false;
                if (b[o + 16 + k] != 0) zu = false;
            }
            if (zt || zu) return false;
            ulong a = Bs.U64(b, o + 32), z = Bs.U64(b, o + 40);
            if (a == 0 || z < a || z - a > (1UL << 40)) return false;
            // The name is the 72-byte UTF-16 field at 56, cut at the first NUL.
            var nm = Bs.Utf16Ignore(b, o + 56, 72);
            int q = nm.IndexOf('\0');
            if (q >= 0) nm = nm[..q];
            return GptNameLooksReal(nm);
        }

        /// <summary>Heavier recovery: every GPT header found near the start or
        /// in the last 64 MB is evaluated, the best plausible one wins; with no
        /// usable header the table is rebuilt from its entries.</summary>
        private bool GptRescue(List<long> nearHits, Func<bool> cancel)
        {
            // The header hits from the 256 MiB scan plus every header in the last 64 MiB; the set
            // removes duplicates.
            var cands = new HashSet<long>(nearHits);
            // the backup header sits at the end of the disk
            foreach (long h in FindAll("EFI PART", Math.Max(0, FileSize - GptTailScan), FileSize, cancel))
                cands.Add(h);
            GptCand best = null;
            // Candidates are checked in ascending offset order, so on equal score and size the
            // earlier header is kept.
            foreach (long hdr in cands.OrderBy(o => o))
            {
                if (cancel != null && cancel()) throw new ImageError("Cancelled.");
                var c = EvalGptHeader(hdr);
                if (c == null || !GptPlausible(c)) continue;
                // score ties go to the fuller list
                if (best == null || c.Score > best.Score ||
                    (c.Score == best.Score && c.Parts.Count > best.Parts.Count)) best = c;
            }
            // Only when no header candidate is plausible is the table rebuilt from bare entries.
            if (best == null) best = GptFromEntries(cancel);
            if (best == null) return false;
            CommitGpt(best);
            return true;
        }

        /// <summary>All occurrences of a signature within a byte range.</summary>
        private List<long> FindAll(string magic, long start, long end, Func<bool> cancel)
        {
            // Unlike Scan, this has no hit cap and searches a single magic from start to end.
            var hits = new List<long>();
            var pat = Bs.B(magic);
            int overlap = pat.Length - 1;
            const int chunk = 8 * 1024 * 1024;
            var buf = new byte[overlap + chunk];
            int carry = 0;
            using var fs = OpenData();
            fs.Position = start;
            long pos = start;
            while (pos < end)
            {
                if (cancel != null && cancel()) throw new ImageError("Cancelled.");
                int want = (int)Math.Min(chunk, end - pos);
                int n = fs.Read(buf, carry, want);
                if (n <= 0) break;
                int plen = carry + n;
                long basePos = pos - carry;
                int at = Bs.Find(buf, plen, pat, 0);
                while (at != -1)
                {
                    // Matches lying entirely in the carried bytes were counted in the previous
                    // pass and are skipped.
                    if (at + pat.Length > carry) hits.Add(basePos + at);
                    at = Bs.Find(buf, plen, pat, at + 1);
                }
                int keep = Math.Min(overlap, plen);
                Buffer.BlockCopy(buf, plen - keep, buf, 0, keep);
                carry = keep;
                pos += n;
            }
            return hits;
        }

        /// <summary>Parse GPT entries from a byte window, tolerating CRC loss.</summary>
        private List<BsPart> GptParts(byte[] blob, int n, int es, int ss, long baseOff)
        {
            // Decodes entries the same way ParseGpt does, but takes the sector size and base as
            // arguments and changes no fields of this object.
            var parts = new List<BsPart>();
            for (int i = 0; i < n; i++)
            {
                int o = i * es;
                if (o + 56 > blob.Length) break;
                bool z = true;
                for (int k = 0; k < 16; k++) if (blob[o + k] != 0) { z = false; break; }
                if (z) continue;
                ulong a = Bs.U64(blob, o + 32), b = Bs.U64(blob, o + 40), attr = Bs.U64(blob, o + 48);
                if (b < a || a == 0 || b >= (ulong)(long.MaxValue / ss - 1)) continue;
                int cap = Math.Min(es, blob.Length - o) - 56;
                var nm = Bs.Utf16Ignore(blob, o + 56, cap);
                int z2 = nm.IndexOf('\0'); if (z2 >= 0) nm = nm[..z2];
                nm = Bs.PyStrip(nm);
                var tg = Bs.GuidStr(blob, o);
                long start = baseOff + (long)a * ss, size = ((long)(b - a) + 1) * ss;
                string ptxt = Bs.GptTypes.TryGetValue(tg, out var t) ? t : "Unknown";
                parts.Add(new BsPart
                {
                    Index = parts.Count + 1,
                    Name = nm.Length > 0 ? nm : "partition" + (i + 1),
                    PType = ptxt, TypeId = tg,
                    StartLba = (long)a, EndLba = (long)b, Sector = ss,
                    Offset = start, Size = size,
                    Scheme = "GPT",
                    Guid = Bs.GuidStr(blob, o + 16), Attrs = attr,
                    Truncated = start + size > FileSize,
                });
            }
            return parts;
        }

        /// <summary>
        /// A remainder that is never negative; for example, FloorMod(-100, 512) is 412.
        /// </summary>
        private static long FloorMod(long a, long m) => ((a % m) + m) % m;

        /// <summary>Evaluate a candidate GPT header for every sector size and
        /// disk base it allows. The entry array is read where the header points
        /// and where it would sit next to the header.</summary>
        private GptCand EvalGptHeader(long x)
        {
            // A whole sector is read, so header sizes up to 512 can be CRC-checked.
            var h = Read(x, MstarRec);
            if (h.Length < 92 || !Bs.StartsWith(h, "EFI PART")) return null;
            uint hsize = Bs.U32(h, 12), hcrc = Bs.U32(h, 16);
            // The header's own LBA at 24 lets the disk base be derived for a backup header.
            ulong mine = Bs.U64(h, 24);
            ulong entLba = Bs.U64(h, 72);
            uint nEnt = Bs.U32(h, 80), entSz = Bs.U32(h, 84), entCrc = Bs.U32(h, 88);
            var hblob = Bs.Slice(h, 0, hsize >= 92 && hsize <= 512 ? (int)hsize : 92);
            for (int i = 16; i < 20 && i < hblob.Length; i++) hblob[i] = 0;
            bool hcrcOk = Bs.Crc32(hblob) == hcrc;
            var repairs = new List<string>();
            // The entry CRC is checked only when the stored entry size and count are both in
            // range.
            bool crcUsable = entSz >= 56 && entSz <= 4096 && entSz % 8 == 0 && nEnt >= 1 && nEnt <= 1024;
            int entSizeUse = (int)entSz;
            // Bad entry sizes are read as 128 and bad counts as 128 or capped at 1024; each change
            // is recorded as a repair.
            if (entSz < 56 || entSz > 4096 || entSz % 8 != 0)
            {
                entSizeUse = 128;
                repairs.Add("entry size " + entSz + " -> 128");
            }
            int nEntUse = (int)Math.Min(nEnt, 1024u);
            if (nEnt == 0) { nEntUse = 128; repairs.Add("entry count 0 -> 128"); }

            GptCand best = null;
            foreach (int ss in Bs.SectorCandidates)
            {
                // Disk base hypotheses: from the header's own LBA, and one
                // sector below the header.
                var bases = new List<long>();
                // Base from the header's own LBA: x - mine * ss. A primary (mine 1) gives x - ss,
                // and a backup gives the start of the disk.
                if (mine >= 1 && mine < (ulong)(long.MaxValue / ss) && (long)mine * ss <= x)
                    bases.Add(x - (long)mine * ss);
                // One sector below the header is always tried as well, which matches a primary
                // header at LBA 1.
                if (x >= ss) bases.Add(x - ss);
                foreach (long Base in bases.Distinct())
                {
                    // Any base other than one sector below means the header is not at LBA 1, so it
                    // is treated as a backup. For example, a header at FileSize - 512 with mine =
                    // FileSize / 512 - 1 gives base 0.
                    bool isBackup = Base != x - ss;
                    var slots = new List<long>();
                    // The entries are tried where the header points, and also right after a
                    // primary header or right below a backup one, aligned down to a sector.
                    if (entLba < (ulong)(long.MaxValue / ss - 1))
                        slots.Add(Base + (long)entLba * ss);
                    if (!isBackup) slots.Add(x + ss);
                    else
                    {
                        long entBytes = (long)nEntUse * entSizeUse;
                        long below = x - entBytes;
                        slots.Add(below - FloorMod(below, ss));
                    }
                    foreach (long ent in slots.Distinct())
                    {
                        if (ent < 0 || ent >= FileSize) continue;
                        var blob = Read(ent, nEntUse * entSizeUse);
                        if (blob.Length < entSizeUse) continue;
                        var parts = GptParts(blob, nEntUse, entSizeUse, ss, Base);
                        if (parts.Count == 0) continue;
                        // The CRC covers nEnt * entSz bytes as stored, not the adjusted count and
                        // size.
                        bool entCrcOk = crcUsable && blob.Length >= (long)nEnt * entSz &&
                            Bs.Crc32(Bs.Slice(blob, 0, (int)(nEnt * entSz))) == entCrc;
                        var c = new GptCand { HdrOff = x, Base = Base, EntOff = ent, Sector = ss,
                                              Parts = parts, HdrCrcOk = hcrcOk, EntCrcOk = entCrcOk,
                                              Backup = isBackup, DiskGuid = Bs.GuidStr(h, 56) };
                        c.Repairs.AddRange(repairs);
                        // When the array was read somewhere other than where the header points, a
                        // repair is recorded so the user is told.
                        if (entLba < (ulong)(long.MaxValue / ss - 1) && ent != Base + (long)entLba * ss)
                            c.Repairs.Add("entries read at 0x" + Bs.Hex(ent) +
                                          " (the header points elsewhere)");
                        // The best combination of sector size, base and slot is kept by score,
                        // then by entry count.
                        if (best == null || c.Score > best.Score ||
                            (c.Score == best.Score && c.Parts.Count > best.Parts.Count)) best = c;
                    }
                }
            }
            return best;
        }

        /// <summary>No readable header anywhere: find a run of at least three
        /// entries in the first 64 MB and place it at LBA 2 for the sector size
        /// whose partitions best land on data.</summary>
        private GptCand GptFromEntries(Func<bool> cancel)
        {
            // The first 64 MiB are searched in 8 MiB windows, each read with 16 KiB extra so a run
            // crossing the window end is seen whole.
            long scan = Math.Min(FileSize, GptEntryScan);
            const int win = 8 * 1024 * 1024;
            for (long base0 = 0; base0 < scan; base0 += win)
            {
                if (cancel != null && cancel()) throw new ImageError("Cancelled.");
                var blob = Read(base0, win + 16384);          // lookahead past the window end
                // Entries are only looked for at 512-byte positions.
                for (int off = 0; off < Math.Min(win, blob.Length); off += MstarRec)
                {
                    if (!GptEntryLooksReal(blob, off)) continue;
                    // A slot whose previous 128 bytes also look like an entry is inside a run and
                    // is skipped. At a window start the previous window is assumed to cover it.
                    bool interior = off >= 128 ? GptEntryLooksReal(blob, off - 128) : base0 > 0;
                    if (interior) continue;                    // inside a longer run
                    int n = 0;
                    while (n < 128 && GptEntryLooksReal(blob, off + n * 128)) n++;
                    if (n < 3) continue;
                    long entOff = base0 + off;
                    var recs = Bs.Slice(blob, off, 16384);
                    GptCand best = null;
                    int bestScore = -1;
                    foreach (int ss in Bs.SectorCandidates)
                    {
                        // The array is assumed to sit at LBA 2, as in a primary GPT. For example,
                        // entries at 0x400 with 512-byte sectors give base 0.
                        long Base = entOff - 2L * ss;          // array at LBA 2
                        if (Base < 0) continue;
                        var parts = GptParts(recs, n, 128, ss, Base);
                        if (parts.Count == 0) continue;
                        int plausible = parts.Count(p => p.Offset < FileSize);
                        int sniffable = parts.Count(p => {
                            if (p.Offset >= FileSize) return false;
                            var s = Bs.SniffContent(Read(p.Offset, (int)Math.Min(4096, Math.Max(p.Size, 512))));
                            return s.Length > 0 && !s.StartsWith("empty") && !s.StartsWith("erased");
                        });
                        // Each partition that starts inside the dump scores 1, and each whose
                        // start sniffs as real content scores 3 more. The first sector size with
                        // the top score wins.
                        int score = plausible + 3 * sniffable;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = new GptCand { EntOff = entOff, Base = Base, Sector = ss,
                                                 Parts = parts, Headerless = true };
                        }
                    }
                    // The first run that yields a candidate is returned; later windows are not
                    // searched.
                    if (best != null) return best;
                }
            }
            return null;
        }

        /// <summary>Adopt a validated candidate as the image's table.</summary>
        private void CommitGpt(GptCand c)
        {
            // A headerless candidate keeps the empty disk GUID.
            Sector = c.Sector; Base = c.Base; DiskGuid = c.DiskGuid;
            // Indexes are renumbered, because GptParts numbered only the entries it kept.
            for (int i = 0; i < c.Parts.Count; i++) c.Parts[i].Index = i + 1;
            Partitions = c.Parts;
            if (c.Headerless)
            {
                Scheme = "GPT (header lost - rebuilt from entries)";
                Notes.Add("No usable GPT header - the partition list was rebuilt "
                        + "from the entry table at 0x" + Bs.Hex(c.EntOff) + ", assuming "
                        + c.Sector + "-byte sectors. Check it before writing anything.");
            }
            else
            {
                Scheme = c.Backup ? "GPT (backup)" : "GPT";
                if (c.Backup) Notes.Add("Primary GPT unusable - rebuilt from the BACKUP "
                                      + "GPT at 0x" + Bs.Hex(c.HdrOff) + ".");
                else if (c.Base != 0) Notes.Add("GPT at offset 0x" + Bs.Hex(c.HdrOff) + " (" +
                                      Bs.Human(c.Base) + " before the disk - programmer header / pre-area).");
                if (c.Repairs.Count > 0)
                    Notes.Add("GPT header repaired: " + string.Join("; ", c.Repairs) + ".");
                if (!c.HdrCrcOk) Notes.Add("GPT header CRC mismatch (table edited?).");
                if (!c.EntCrcOk) Notes.Add("GPT entry-table CRC does not match - check "
                                         + "the partition list before writing anything.");
            }
            SniffAll();
        }

        // ------------------------------------------------ vendor tables

        private bool VendorTables(Dictionary<string, List<long>> hits)
        {
            // Amlogic MPT is tried at its fixed offset and at every MPT hit, LG partinfo at 1 MiB,
            // 1.25 MiB and every 64 KiB in the first 8 MiB, then every command-line hit.
            var mpt = new List<long> { 0x2400000 };
            mpt.AddRange(hits["MPT\0"]);
            foreach (long off in mpt.Distinct())
                if (ParseAmlogicMpt(off)) return true;
            var lg = new List<long> { 0x100000, 0x140000 };
            for (long off = 0; off < 8L * 1024 * 1024; off += DataBlock) lg.Add(off);
            foreach (long off in lg.Distinct())
                if (ParseLgPartinfo(off)) return true;
            foreach (string key in VendorMagics)
                foreach (long off in hits[key].Distinct())
                    if (ParseCmdlineParts(off, key)) return true;
            return false;
        }

        /// <summary>
        /// Accepts 1 to 64 characters, all letters, digits, '_', '-', '.' or '+'.
        /// </summary>
        private static bool PartName(string s)
        {
            if (s.Length == 0 || s.Length > 64) return false;
            foreach (char c in s)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.' && c != '+') return false;
            return true;
        }

        /// <summary>
        /// Offsets are bytes and LBAs use 512-byte units. Index is left for VendorDone or the
        /// caller to set.
        /// </summary>
        private BsPart VendorPart(string name, long off, long size, string ptype, string typeId, string scheme) =>
            new BsPart
            {
                Name = name, PType = ptype, TypeId = typeId, Sector = MstarRec,
                StartLba = off / 512, EndLba = (off + size) / 512 - 1,
                Offset = off, Size = size, Scheme = scheme,
                Truncated = off + size > FileSize,
            };

        /// <summary>
        /// Numbers the rows in list order, sets 512-byte sectors with no pre-area, and notes the
        /// described size and any truncated rows.
        /// </summary>
        private void VendorDone(List<BsPart> parts, string scheme)
        {
            for (int i = 0; i < parts.Count; i++) parts[i].Index = i + 1;
            Sector = MstarRec; Base = 0;
            Partitions = parts;
            Scheme = scheme;
            long end = parts.Max(p => p.Offset + p.Size);
            Notes.Add("Layout describes " + Bs.Human(end) + " of storage.");
            int cut = parts.Count(p => p.Truncated);
            if (cut > 0)
                Notes.Add("This dump is only " + Bs.Human(FileSize) + " - " + cut
                        + " partition(s) run past its end (marked TRUNCATED).");
            SniffAll();
        }

        private bool ParseAmlogicMpt(long off)
        {
            // 5144 bytes cover a 24-byte header plus 128 entries of 40 bytes, the most this parser
            // accepts.
            var b = Read(off, 5144);
            if (b.Length < 104 || !Bs.EqAt(b, 0, "MPT\0")) return false;
            string ver = Bs.Clean(b, 4, 12);
            // The version field must read like "dd.dd.dd", for example "01.00.00".
            if (!Regex.IsMatch(ver, @"^\d\d\.\d\d\.\d\d$")) return false;
            int n = (int)Bs.U32(b, 16);
            if (n < 2 || n > 128 || 24 + 40 * n > b.Length) return false;
            // The stored checksum at 20 is accepted when it matches either of the two sums
            // computed below.
            uint sum = Bs.U32(b, 20);
            uint sumFirst = 0, sumAll = 0;
            for (int i = 0; i < n; i++)
                for (int k = 0; k < 10; k++)
                {
                    sumFirst += Bs.U32(b, 24 + 4 * k);
                    sumAll += Bs.U32(b, 24 + 40 * i + 4 * k);
                }
            bool sumOk = sum == sumFirst || sum == sumAll;
            var parts = new List<BsPart>();
            long prevEnd = 0;
            for (int i = 0; i < n; i++)
            {
                int o = 24 + 40 * i;
                string name = Bs.Clean(b, o, 16);
                // Each 40-byte entry has a 16-byte name, a 64-bit size at 16, a 64-bit offset at
                // 24 and a mask at 32.
                ulong size = Bs.U64(b, o + 16), start = Bs.U64(b, o + 24);
                uint mask = Bs.U32(b, o + 32);
                // A bad name or an offset beyond 2^46 rejects the whole table; size 0 only skips
                // the entry.
                if (!PartName(name) || start > (1UL << 46)) return false;
                if (size == 0) continue;
                long s = (long)start;
                // A size beyond 2^46 is read as the rest of the device and sized to the dump end.
                long len = size > (1UL << 46) ? Math.Max(FileSize - s, 0) : (long)size;
                // Entries must be in ascending order and must not overlap.
                if (len <= 0 || s < prevEnd) return false;
                prevEnd = s + len;
                string kind = mask switch
                {
                    4 => "data",
                    2 => "cache",
                    1 => "code",
                    0 => "",
                    _ => "mask " + mask,
                };
                parts.Add(VendorPart(name, s, len, kind.Length > 0 ? "Amlogic " + kind : "Amlogic", kind, "AMLOGIC"));
            }
            // Without a matching checksum, the table needs at least four partitions and must start
            // at offset 0.
            if (!sumOk && (parts.Count < 4 || parts[0].Offset != 0)) return false;
            Notes.Add("Amlogic MPT table v" + ver + " at 0x" + Bs.Hex(off) + ", " + n
                    + " partitions, checksum " + (sumOk ? "OK" : "MISMATCH - check the list") + ".");
            if (parts.Zip(parts.Skip(1), (a, c) => c.Offset > a.Offset + a.Size).Any(g => g))
                Notes.Add("Amlogic leaves a gap (usually 8 MB) between partitions - gaps are not listed.");
            VendorDone(parts, "Amlogic MPT partition table");
            return true;
        }

        /// <summary>0x20YYMMDD in BCD.</summary>
        private static bool BcdDate(uint v)
        {
            // The top byte must be 0x20, and every lower nibble must be 0 to 9. For example,
            // 0x20190731 passes as month 07, day 31, while 0x20191301 fails on month 13.
            if (v >> 24 != 0x20) return false;
            for (int s = 0; s < 24; s += 4)
                if (((v >> s) & 0xF) > 9) return false;
            int month = (int)((v >> 12) & 0xF) * 10 + (int)((v >> 8) & 0xF);
            int day = (int)((v >> 4) & 0xF) * 10 + (int)(v & 0xF);
            return month >= 1 && month <= 12 && day >= 1 && day <= 31;
        }

        private bool ParseLgPartinfo(long off)
        {
            // The 80-byte header holds a BCD date at 0, the entry count as a byte at 12, a device
            // name at 16 and a 64-bit device size at 48. The size must be between 64 MiB and 2^46.
            var h = Read(off, 80);
            if (h.Length < 80 || !BcdDate(Bs.U32(h, 0))) return false;
            int n = h[12];
            string dev = Bs.Clean(h, 16, 32);
            ulong devSize = Bs.U64(h, 48);
            if (n < 3 || !PartName(dev) || devSize < (64UL << 20) || devSize > (1UL << 46)) return false;
            // Each 96-byte entry holds a 32-byte name, a 64-bit start at 32, a 64-bit size at 40,
            // used and valid bytes at 88 and 89, and flags at 92.
            var ents = Read(off + 80, 96 * n);
            if (ents.Length < 96 * n) return false;
            var parts = new List<BsPart>();
            for (int i = 0; i < n; i++)
            {
                int o = 96 * i;
                string name = Bs.Clean(ents, o, 32);
                ulong start = Bs.U64(ents, o + 32), size = Bs.U64(ents, o + 40);
                // Fully empty slots are skipped; any other bad entry rejects the whole table.
                if (name.Length == 0 && size == 0) continue;
                if (!PartName(name) || size == 0 || size > devSize || start > devSize) return false;
                bool used = ents[o + 88] != 0, valid = ents[o + 89] != 0;
                uint flags = Bs.U32(ents, o + 92);
                var t = new StringBuilder();
                // For example, flags 5 give "F_I____", followed by " (U/V)" or the lower-case
                // forms.
                for (int k = 0; k < LgFlags.Length; k++)
                    t.Append((flags & (1u << k)) != 0 ? LgFlags[k] : '_');
                t.Append(used ? " (U/" : " (u/").Append(valid ? "V)" : "v)");
                parts.Add(VendorPart(name, (long)start, (long)size, "LG " + t, "lgpart", "LGPART"));
            }
            if (parts.Count < 3) return false;
            // The entries are sorted by offset and may not overlap.
            parts = parts.OrderBy(p => p.Offset).ToList();
            for (int i = 1; i < parts.Count; i++)
                if (parts[i].Offset < parts[i - 1].Offset + parts[i - 1].Size) return false;
            Notes.Add("LG partinfo (magic 0x" + Bs.Hex(Bs.U32(h, 0)) + ") at 0x" + Bs.Hex(off)
                    + ": device " + dev + ", " + Bs.Human((long)devSize) + ", " + parts.Count + " partitions.");
            Notes.Add("Type column: LG flags, then (U/V) = used / valid - a lower-case u is the inactive A/B copy.");
            VendorDone(parts, "LG webOS partinfo");
            return true;
        }

        /// <summary>Kernel memparse: decimal or 0x hex, optional K/M/G/T suffix.
        /// Returns -1 when no number is there.</summary>
        private static long MemSize(string s, ref int i)
        {
            // Advances i past the number and any suffix. K, M, G and T shift by 10, 20, 30 and 40
            // bits; for example, "0x2000K" gives 8 MiB.
            int start = i;
            long v;
            if (i + 1 < s.Length && s[i] == '0' && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            {
                i += 2;
                int h = i;
                while (i < s.Length && Uri.IsHexDigit(s[i])) i++;
                if (i == h || !long.TryParse(s.Substring(h, i - h), NumberStyles.HexNumber,
                                             CultureInfo.InvariantCulture, out v))
                    return -1;
            }
            else
            {
                while (i < s.Length && char.IsDigit(s[i])) i++;
                // NumberStyles.None accepts plain digits only, with no sign or spaces.
                if (i == start || !long.TryParse(s.Substring(start, i - start), NumberStyles.None,
                                                 CultureInfo.InvariantCulture, out v))
                    return -1;
            }
            if (i < s.Length)
            {
                int u = "KkMmGgTt".IndexOf(s[i]);
                if (u >= 0) { v <<= 10 * (u / 2 + 1); i++; }
            }
            return v;
        }

        /// <summary>size[@offset][(name)][flags], comma separated; "-" takes the rest.
        /// Returns (offset, size, name) per partition, size -1 for "-".</summary>
        private static List<Tuple<long, long, string>> PartDefs(string s)
        {
            // A partition with no '@' starts where the previous one ended. For example,
            // "4M(boot),8M@16M(system),-(data)" gives boot at 0, system at 16 MiB and data at 24
            // MiB with size -1.
            var defs = new List<Tuple<long, long, string>>();
            long next = 0;
            for (int i = 0; i < s.Length; i++)
            {
                long size;
                if (s[i] == '-') { size = -1; i++; }
                else if ((size = MemSize(s, ref i)) <= 0) return null;
                long at = next;
                if (i < s.Length && s[i] == '@')
                {
                    i++;
                    if ((at = MemSize(s, ref i)) < 0) return null;
                }
                // Unnamed partitions get part_00, part_01 and so on by position.
                string name = "part_" + defs.Count.ToString("00", CultureInfo.InvariantCulture);
                if (i < s.Length && s[i] == '(')
                {
                    int close = s.IndexOf(')', i);
                    if (close < 0) return null;
                    name = s.Substring(i + 1, close - i - 1).Trim();
                    i = close + 1;
                }
                while (i < s.Length && char.IsLetter(s[i])) i++;    // flags such as "ro"
                defs.Add(Tuple.Create(at, size, name));
                // "-" must be the last entry; anything after it is ignored.
                if (size < 0) break;
                next = at + size;
                // After a definition only a comma may follow; the loop's i++ then steps over it.
                if (i < s.Length && s[i] != ',') return null;
            }
            return defs;
        }

        /// <summary>
        /// Accepts a command-line layout only when the hit lies inside a CRC-valid u-boot
        /// environment, or when at least two partitions start on a recognised header.
        /// </summary>
        private bool ParseCmdlineParts(long off, string key)
        {
            var parts = CmdlineLayout(off, key, out string id, out bool rest);
            if (parts == null) return false;
            long env = UbootEnvAt(off);
            int known = env >= 0 ? 0 : parts.Count(p => KnownStart(p.Offset));
            if (env < 0 && known < 2) return false;
            Notes.Add("Partition list from the kernel command line: " + key + id + ":... at 0x" + Bs.Hex(off)
                    + (env >= 0 ? " (u-boot env at 0x" + Bs.Hex(env) + ", CRC OK)."
                                : " - " + known + " of its partitions start with a known filesystem / image."));
            if (rest) Notes.Add("The last partition (\"-\") is sized to the end of this dump.");
            VendorDone(parts, "Kernel cmdline (" + key.TrimEnd('=') + ")");
            return true;
        }

        /// <summary>Pick the cmdline partition list on whose starts most of the
        /// scanned filesystems begin.</summary>
        private bool CmdlineFromScan(Dictionary<string, List<long>> hits, List<long> fsStarts)
        {
            // Used after a deep scan: among all command-line layouts found, picks the one whose
            // partition starts match the most filesystem starts.
            List<BsPart> best = null;
            string bestKey = null, bestId = null;
            long bestOff = 0;
            int bestMatch = 0, bestTotal = 0;
            bool bestRest = false;
            var seen = new HashSet<string>();
            foreach (string key in VendorMagics)
                foreach (long off in hits[key])
                {
                    var parts = CmdlineLayout(off, key, out string id, out bool rest);
                    if (parts == null) continue;
                    string sig = string.Join(",", parts.Select(p => p.Offset + "+" + p.Size + p.Name));
                    // A layout seen at several places is judged only once, keyed on its offsets,
                    // sizes and names.
                    if (!seen.Add(sig)) continue;
                    var starts = new HashSet<long>(parts.Select(p => p.Offset));
                    int total = fsStarts.Count;
                    int match = fsStarts.Count(s => starts.Contains(s));
                    // The match must be at least min(2, total) and cover half the filesystems, and
                    // it must beat the best so far. With 5 filesystems, 3 matches pass and 2 do
                    // not.
                    if (match >= Math.Min(2, total) && match * 2 >= total && match > bestMatch)
                    {
                        best = parts; bestKey = key; bestId = id; bestOff = off;
                        bestMatch = match; bestTotal = total; bestRest = rest;
                    }
                }
            if (best == null) return false;
            Notes.Add("No partition table at the start of this dump - the partition list comes "
                    + "from the kernel command line found inside the dump at 0x" + Bs.Hex(bestOff)
                    + " (" + bestKey + bestId + ":...), a copy the TV itself wrote.");
            Notes.Add(bestMatch + " of " + bestTotal + " filesystems found by the scan start exactly on its partitions.");
            if (bestRest) Notes.Add("The last partition (\"-\") is sized to the end of this dump.");
            VendorDone(best, "Kernel cmdline (" + bestKey.TrimEnd('=') + ", found by scan)");
            return true;
        }

        /// <summary>Read a mtdparts= / blkdevparts= value at off and turn the
        /// eMMC device with the most partitions into rows.</summary>
        private List<BsPart> CmdlineLayout(long off, string key, out string bestId, out bool rest)
        {
            bestId = null; rest = false;
            // The value runs from the end of the key to the first space, control character,
            // non-ASCII byte or quote within 8 KiB.
            var b = Read(off, 8192);
            int end = key.Length;
            while (end < b.Length && b[end] > 32 && b[end] < 127 && b[end] != '"' && b[end] != '\'') end++;
            if (end > b.Length || !Bs.EqAt(b, 0, key)) return null;
            string val = Encoding.ASCII.GetString(b, key.Length, end - key.Length);
            // Values shorter than six characters or containing '$' are rejected.
            if (val.Length < 6 || val.Contains("$")) return null;
            List<Tuple<long, long, string>> defs = null;
            // Devices are split on ';' as "id:definitions". boot0, boot1, rpmb, nand, spi and nor
            // are skipped, and the id must contain mmc, emmc or sd.
            foreach (string dev in val.Split(';'))
            {
                int colon = dev.IndexOf(':');
                if (colon <= 0) continue;
                string id = dev.Substring(0, colon);
                string low = id.ToLowerInvariant();
                if (low.Contains("boot0") || low.Contains("boot1") || low.Contains("rpmb") ||
                    low.Contains("nand") || low.Contains("spi") || low.Contains("nor")) continue;
                if (!low.Contains("mmc") && !low.Contains("emmc") && !low.Contains("sd")) continue;
                var d = PartDefs(dev.Substring(colon + 1));
                if (d == null || d.Count < 3) continue;
                // The device with the most definitions wins, with at least three needed; on a tie
                // the first one found is kept.
                if (defs == null || d.Count > defs.Count) { defs = d; bestId = id; }
            }
            if (defs == null) return null;
            var parts = new List<BsPart>();
            long prevEnd = 0;
            foreach (var d in defs)
            {
                long size = d.Item2;
                // A "-" size runs to the dump end, and rest tells the caller to note this.
                if (size < 0) { size = Math.Max(FileSize - d.Item1, 0); rest = true; }
                // Spaces in names are allowed by testing them as underscores. Offsets must not go
                // backwards and may not exceed 2^46.
                if (!PartName(d.Item3.Replace(' ', '_')) || d.Item1 < prevEnd || size <= 0 ||
                    d.Item1 > (1L << 46)) return null;
                prevEnd = d.Item1 + size;
                parts.Add(VendorPart(d.Item3, d.Item1, size, key.TrimEnd('='), "cmdline", "CMDLINE"));
            }
            return parts;
        }

        // ------------------------------------------ areas in front of a GPT

        /// <summary>Realtek keeps a VERONA__ fw table on a 1 MB boundary in
        /// front of the first GPT partition.</summary>
        private void RealtekAreas()
        {
            // Searches each 1 MiB boundary from 1 MiB up to the first GPT partition, the dump end
            // or 512 MiB, whichever is lowest. It stops at the first table accepted.
            long first = Partitions.Count > 0 ? Partitions.Min(p => p.Offset) : FileSize;
            long limit = Math.Min(Math.Min(first, FileSize), 512L * 1024 * 1024);
            using var fs = OpenData();
            var tag = new byte[8];
            for (long at = 1L << 20; at + 32 <= limit; at += 1L << 20)
            {
                fs.Position = at;
                // Each boundary needs 32 bytes of room and the tag before the full table is read.
                if (fs.Read(tag, 0, 8) == 8 && Bs.EqAt(tag, 0, "VERONA__") && RealtekTable(at, first))
                    return;
            }
        }

        private bool RealtekTable(long at, long first)
        {
            // The 32-byte header holds a checksum at 8, the header length at 24 and the table
            // length at 28; both lengths are limited to 64 KiB.
            var hd = Read(at, 32);
            uint hdrLen = Bs.U32(hd, 24), tabLen = Bs.U32(hd, 28);
            if (hdrLen > 65536 || tabLen == 0 || tabLen > 65536) return false;
            var b = Read(at, 32 + (int)hdrLen + (int)tabLen);
            if (b.Length < 32 + hdrLen + tabLen) return false;
            uint sum = 0;
            // The checksum is the wrapping sum of all bytes from offset 12 to the end of the read.
            for (int i = 12; i < b.Length; i++) sum += b[i];
            if (sum != Bs.U32(b, 8)) return false;
            List<Tuple<int, long, long, long>> ents = null;            // type, offset, length, slot
            // The entry stride is tried as 320 first, then 32 to 256. The table length must be a
            // multiple of the stride. Entries with type byte 0 are skipped, and every other entry
            // must lie after the table and end before the first GPT partition.
            foreach (int step in new[] { 320, 32, 64, 96, 128, 256 })
            {
                if (tabLen % step != 0) continue;
                var list = new List<Tuple<int, long, long, long>>();
                bool bad = false;
                for (int o = 32 + (int)hdrLen; o + 26 <= b.Length; o += step)
                {
                    if (b[o] == 0) continue;
                    // Entry fields: type byte at 0, offset at 10, length at 14 and slot size at
                    // 18.
                    long off = Bs.U32(b, o + 10), len = Bs.U32(b, o + 14), slot = Bs.U32(b, o + 18);
                    if (len == 0 || off <= at || off + len > first) { bad = true; break; }
                    list.Add(Tuple.Create((int)b[o], off, len, slot));
                }
                if (!bad && list.Count > 0)
                {
                    ents = list.OrderBy(e => e.Item2).ToList();
                    break;
                }
            }
            if (ents == null) return false;
            var fw = new List<BsPart>();
            for (int i = 0; i < ents.Count; i++)
            {
                long next = i + 1 < ents.Count ? ents[i + 1].Item2 : first;
                // Each image takes the larger of slot and length, cut back to the next entry but
                // never below its length. For example, with length 8 MiB, slot 16 MiB and the next
                // entry 12 MiB on, the size is 12 MiB.
                long size = ents[i].Item4 >= ents[i].Item3 ? ents[i].Item4 : ents[i].Item3;
                if (ents[i].Item2 + size > next) size = Math.Max(ents[i].Item3, next - ents[i].Item2);
                if (!RtkFw.TryGetValue(ents[i].Item1, out var name))
                    name = "FW_0x" + ents[i].Item1.ToString("X2", CultureInfo.InvariantCulture);
                fw.Add(VendorPart(name, ents[i].Item2, size, "Realtek fw", "len 0x" + Bs.Hex(ents[i].Item3), "REALTEK"));
            }
            // The fw_table row starts at the table and runs to the first image, capped at 32 KiB.
            var areas = new List<BsPart>
            {
                VendorPart("fw_table", at, Math.Min(32768, fw[0].Offset - at), "Realtek fw",
                           "VERONA v" + b[12].ToString("X2", CultureInfo.InvariantCulture), "REALTEK")
            };
            areas.AddRange(fw);
            areas.AddRange(RealtekFactory(at));
            // Areas overlapping an existing partition are dropped; the merged list is sorted by
            // offset and renumbered.
            var all = Partitions
                .Concat(areas.Where(a => !Partitions.Any(p => a.Offset < p.Offset + p.Size && p.Offset < a.Offset + a.Size)))
                .OrderBy(p => p.Offset).ToList();
            int added = all.Count - Partitions.Count;
            for (int i = 0; i < all.Count; i++) all[i].Index = i + 1;
            Partitions = all;
            Notes.Add("Realtek fw table (VERONA__) at 0x" + Bs.Hex(at) + ", checksum OK: " + added
                    + " areas in front of the GPT added (fw images sized by their slot).");
            if (areas.Any(a => a.TypeId == "found (tar)"))
                Notes.Add("Realtek factory areas are found by their tar content - sized by where the data "
                        + "ends. Boot code and eeprom are not listed (their place depends on the chip).");
            SniffAll();
            return true;
        }

        /// <summary>Factory areas are tar archives of tmp/factory* on a 256 KB boundary.</summary>
        private List<BsPart> RealtekFactory(long tableAt)
        {
            // Checks each 256 KiB boundary below the table, skipping boundaries inside an area
            // already found. An area needs a "ustar" header whose first member name starts with
            // tmp/factory.
            var found = new List<BsPart>();
            for (long at = 256 * 1024; at < tableAt; at += 256 * 1024)
            {
                if (found.Count > 0 && at < found[found.Count - 1].Offset + found[found.Count - 1].Size) continue;
                var hd = Read(at, MstarRec);
                if (!Bs.EqAt(hd, 257, "ustar")) continue;
                string firstName = Bs.Clean(hd, 0, 100);
                if (!firstName.StartsWith("tmp/factory", StringComparison.Ordinal)) continue;
                long pos = at, end = at;
                // Walks the tar headers. Each member takes 512 header bytes plus its octal size at
                // 124, rounded up to 512; for example, 1000 bytes advance 1536. The walk stops at
                // a non-tar block or after 64 MiB.
                while (pos < tableAt && pos - at < 64L * 1024 * 1024)
                {
                    var rec = Read(pos, MstarRec);
                    if (rec.Length < MstarRec || !Bs.EqAt(rec, 257, "ustar")) break;
                    string oct = Bs.Clean(rec, 124, 12);
                    long len = 0;
                    foreach (char c in oct)
                    {
                        if (c < '0' || c > '7') break;
                        len = len * 8 + (c - '0');
                    }
                    pos += 512 + (len + 511) / 512 * 512;
                    end = pos;
                }
                // The size is rounded up to 64 KiB but never runs into the table.
                long size = Math.Min((end - at + 65535) / 65536 * 65536, tableAt - at);
                string name = firstName.StartsWith("tmp/factory_ro", StringComparison.Ordinal) ? "factory_ro" : "factory";
                found.Add(VendorPart(name, at, size, "Realtek", "found (tar)", "REALTEK"));
            }
            return found;
        }

        // ------------------------------------------ Android dynamic partitions

        /// <summary>List the logical partitions inside each super partition.</summary>
        private void SuperRows()
        {
            var rows = new List<BsPart>();
            var split = new List<string>();
            var supers = new List<Tuple<BsPart, int>>();
            // Partitions whose names start with "super", ignoring case. The ToList copy matters
            // because Partitions is extended later in this method.
            foreach (var sp in Partitions.Where(p => p.Name.StartsWith("super", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // Only the part of super inside the dump is read, and it must be at least 16 KiB.
                long length = Math.Max(0, Math.Min(sp.Size, FileSize - sp.Offset));
                if (length < 16384) continue;
                // SuperLp.Parse reads through this callback with offsets relative to super. Reads
                // outside the dumped part of super return an empty array.
                var lp = SuperLp.Parse((o, n) => o < 0 || o >= length
                    ? new byte[0] : Read(sp.Offset + o, (int)Math.Min(n, length - o)), length);
                if (lp == null) continue;
                supers.Add(Tuple.Create(sp, lp.Item2.Count));
                // Contiguous logical partitions become rows; split ones are only named in a note.
                foreach (var lg in lp.Item2)
                    if (!lg.Contiguous) split.Add(lg.Name + " (" + lg.Extents + " pieces)");
                    else rows.Add(VendorPart(lg.Name, sp.Offset + lg.Offset, lg.Size, "in " + sp.Name, "logical", "SUPER"));
            }
            if (rows.Count == 0 && split.Count == 0) return;
            // New rows are numbered after the existing partitions.
            for (int i = 0; i < rows.Count; i++) rows[i].Index = Partitions.Count + i + 1;
            Partitions.AddRange(rows);
            if (rows.Count > 0)
                Notes.Add("Android dynamic partitions: " + rows.Count + " logical partition(s) inside super "
                        + "listed at the end (" + string.Join(", ", rows.Select(p => p.Name))
                        + "). Save All saves super itself, not these twice.");
            if (split.Count > 0)
                Notes.Add("Split into pieces inside super, not listed: " + string.Join(", ", split)
                        + " - save super to keep them.");
            // SniffAll runs first, so the super label set afterwards is not overwritten by a
            // sniffed tag.
            SniffAll();
            foreach (var s in supers)
                s.Item1.Content = "Android super - " + s.Item2 + " logical partition(s)";
        }

        /// <summary>True when a filesystem or image header starts at off.</summary>
        private bool KnownStart(long off)
        {
            // Needs at least 1536 bytes. Header positions match Validate: ext at 1080, F2FS at
            // 1024, FAT at 54 or 82, the others at 0.
            var b = Read(off, 4096);
            if (b.Length < 1536) return false;
            return Bs.EqAt(b, 0, "ANDROID!") || Bs.EqAt(b, 0, "VNDRBOOT") || Bs.EqAt(b, 0, "AVB0") ||
                   Bs.EqAt(b, 0, "hsqs") || Bs.EqAt(b, 0, "UBI#") || Bs.EqAt(b, 1080, "Sï") ||
                   Bs.EqAt(b, 1024, "\x10\x20\xf5\xf2") || Bs.EqAt(b, 54, "FAT") ||
                   Bs.EqAt(b, 82, "FAT32") || Bs.EqAt(b, 0, ":\xff&\xed");
        }

        /// <summary>Start of a CRC-valid u-boot environment that holds the hit,
        /// or -1.</summary>
        private long UbootEnvAt(long hit)
        {
            // Reads from up to 64 KiB before the hit to 512 KiB past it. Start candidates are 4
            // KiB-aligned and go backwards from the hit; for example, a hit at 0x3F1234 tries
            // 0x3F1000 first.
            long lo = Math.Max(0, hit - 65536);
            var b = Read(lo, (int)(hit - lo) + 524288);
            int[] sizes = { 4096, 8192, 16384, 32768, DataBlock, 131072, 262144, 524288 };
            int budget = 48;
            for (long e = hit - hit % 4096; e >= lo && budget > 0; e -= 4096)
            {
                int f = (int)(e - lo);
                // The layout is a CRC32 at the start, then an optional flag byte, then
                // "name=value" text.
                for (int redund = 0; redund <= 1; redund++)     // redundant env has a flag byte
                {
                    int h = f + 4 + redund;
                    int i = h;
                    while (i < b.Length && i - h < 32 && (char.IsLetterOrDigit((char)b[i]) || b[i] == '_')) i++;
                    if (i == h || i >= b.Length || b[i] != '=') continue;
                    // Only environment sizes that contain the hit are tried. The CRC covers the
                    // data after the header. Budget limits the CRCs computed to 48 across all
                    // candidates.
                    foreach (int size in sizes)
                        if (f + size <= b.Length && e + size > hit &&
                            budget-- > 0 && Bs.Crc32(Bs.Slice(b, h, size - 4 - redund)) == Bs.U32(b, f))
                            return e;
                }
            }
            return -1;
        }
    }
}
