/*
 * Reads and rewrites Amlogic `AML_RES!` resource images, and parses text partition maps and chip
 * reports. AmlLogo checks the signature, reads the 64-byte item table into LogoItem entries, and
 * picks the logo item. ReplaceImage then draws a new picture at that item's size and format,
 * re-gzips it if the old one was gzipped, and lays all items out again. It then updates each row's
 * size and offset, the total length and a CRC32 over everything after the first four bytes.
 * LayoutReport decodes a map file under several encodings and keeps the decoding that yields the
 * most rows. It then drops nested or overlapping rows and labels the result "table" or "scan".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SmartClone.Bin
{
    /// <summary>
    /// AmlLogo.cs -- logo.img parse / replace.
    /// Amlogic `AML_RES!` logo.img: item image swap + BMP composition.
    /// </summary>
    public static class AmlLogo
    {
        /// <summary>
        /// The header and each table row are both 64 bytes, so item i's row starts at 64 + i*64;
        /// for example, item 2's row starts at byte 192.
        /// </summary>
        const int HeadSz = 64, ItemSz = 64;

        public static bool IsResImg(byte[] d)
        {
            // A null buffer or one shorter than the header returns false, which makes Parse return
            // an empty list.
            return d != null && d.Length >= HeadSz && Encoding.ASCII.GetString(d, 8, 8) == "AML_RES!";
        }

        public static List<LogoItem> Parse(byte[] d)
        {
            List<LogoItem> items = new List<LogoItem>();
            if (!IsResImg(d))
                return items;
            // The item count is at byte 20. Each row holds the size at +8, the data offset at +12
            // and a name of up to 32 NUL-terminated bytes at +32.
            int count = BitConverter.ToInt32(d, 20);
            for (int i = 0; i < count; i++)
            {
                int eo = HeadSz + i * ItemSz;
                // Parsing stops at the first row that would run past the buffer. A row whose data
                // range falls outside the buffer is skipped, but later rows are still read; the
                // long cast keeps off + sz from overflowing.
                if (eo + ItemSz > d.Length) break;
                int sz = BitConverter.ToInt32(d, eo + 8), off = BitConverter.ToInt32(d, eo + 12);
                if (off < 0 || sz < 0 || off + (long)sz > d.Length) continue;
                string name = "";
                for (int n = 0; n < 32; n++)
                {
                    byte b = d[eo + 32 + n];
                    if (b == 0) break;
                    name += (char)b;
                }
                // The gzip magic bytes 1F 8B mark a compressed item; sz > 2 keeps both reads
                // inside the item.
                bool gz = sz > 2 && d[off] == 0x1f && d[off + 1] == 0x8b;
                items.Add(new LogoItem { Name = name, Offset = off, Size = sz, Gzip = gz });
            }
            return items;
        }

        static byte[] Slice(byte[] d, int off, int len)
        {
            byte[] r = new byte[len];
            Array.Copy(d, off, r, 0, len);
            return r;
        }

        /// <summary>
        /// Gzip items come back decompressed. A corrupt stream throws here, and IsImageItem and
        /// Describe catch that.
        /// </summary>
        static byte[] RawOf(byte[] d, LogoItem it)
        {
            byte[] raw = Slice(d, it.Offset, it.Size);
            return it.Gzip ? Gunzip(raw) : raw;
        }

        /// <summary>
        /// The checks look only at leading magic bytes: "BM" for BMP, the first four PNG signature
        /// bytes, and the JPEG start marker FF D8.
        /// </summary>
        static bool IsBmp(byte[] r)  { return r.Length > 1 && r[0] == 0x42 && r[1] == 0x4D; }
        static bool IsPng(byte[] r)  { return r.Length > 7 && r[0] == 0x89 && r[1] == 0x50 && r[2] == 0x4E && r[3] == 0x47; }
        static bool IsJpeg(byte[] r) { return r.Length > 2 && r[0] == 0xFF && r[1] == 0xD8; }

        static bool IsImageItem(byte[] d, LogoItem it)
        {
            try
            {
                byte[] r = RawOf(d, it);
                return IsBmp(r) || IsPng(r) || IsJpeg(r);
            }
            catch { return false; }
        }

        /// <summary>
        /// The MemoryStream is left open because a GDI+ Bitmap built from a stream needs that
        /// stream for the bitmap's lifetime. The caller owns the returned Bitmap.
        /// </summary>
        public static Bitmap GetItemImage(byte[] d, LogoItem it)
        {
            var ms = new MemoryStream(RawOf(d, it));
            return new Bitmap(ms);
        }

        /// bootup if present, else logo, else the first item.
        public static LogoItem FindBootup(List<LogoItem> items) { return PickLogo(null, items); }

        /// Priority: bootup > logo (only if it holds an image), else the largest image item, else the first item.
        public static LogoItem PickLogo(byte[] d, List<LogoItem> items)
        {
            // Names are compared case-insensitively. With d null, no item is decoded, so the name
            // alone decides.
            if (items == null || items.Count == 0) return null;
            string[] prio = { "bootup", "logo" };
            foreach (string want in prio)
            {
                foreach (LogoItem it in items)
                    if (string.Equals(it.Name, want, StringComparison.OrdinalIgnoreCase)
                        && (d == null || IsImageItem(d, it)))
                        return it;
            }
            if (d != null)
            {
                LogoItem best = null;
                int bestSz = -1;
                // The largest image is chosen by stored Size, which is the compressed size for
                // gzip items. Because the test is a strict >, a tie keeps the earlier item.
                foreach (LogoItem it in items)
                    if (IsImageItem(d, it) && it.Size > bestSz) { best = it; bestSz = it.Size; }
                if (best != null) return best;
            }
            return items[0];
        }

        /// <summary>
        /// Produces one line per item, such as "bootup  (1920x1080 BMP, gz)". If decoding fails,
        /// the dimensions stay empty and the kind stays "?" or the format already detected, so a
        /// non-image item shows as "raw".
        /// </summary>
        public static List<string> Describe(byte[] d, List<LogoItem> items)
        {
            List<string> o = new List<string>();
            foreach (LogoItem it in items)
            {
                string kind = "?", dim = "";
                try
                {
                    byte[] r = RawOf(d, it);
                    kind = IsBmp(r) ? "BMP" : IsPng(r) ? "PNG" : IsJpeg(r) ? "JPG" : "raw";
                    using (var ms = new MemoryStream(r))
                    using (var bmp = new Bitmap(ms)) { dim = bmp.Width + "x" + bmp.Height + " "; }
                }
                catch { }
                o.Add(it.Name + "  (" + dim + kind + (it.Gzip ? ", gz" : "") + ")");
            }
            return o;
        }

        /// <summary>
        /// Rebuilds the whole image from tmpl and returns a new buffer, leaving tmpl unchanged. An
        /// itemName that matches no item falls back to PickLogo.
        /// </summary>
        public static byte[] ReplaceImage(byte[] tmpl, string imagePath, string itemName = null, Color? bg = null)
        {
            List<LogoItem> items = Parse(tmpl);
            if (items.Count == 0) throw new Exception("Not an Amlogic AML_RES! logo image.");

            LogoItem oldIt = null;
            if (!string.IsNullOrEmpty(itemName))
                oldIt = items.Find(delegate (LogoItem x) { return string.Equals(x.Name, itemName, StringComparison.OrdinalIgnoreCase); });
            if (oldIt == null) oldIt = PickLogo(tmpl, items);
            if (oldIt == null) throw new Exception("No replaceable logo image found in this partition.");

            // The new picture follows the old item's decoded format and dimensions, and it is
            // compressed again only when the old item was gzipped.
            byte[] newImg = BuildItemImage(RawOf(tmpl, oldIt), imagePath, oldIt.Name, bg);
            byte[] newObj = oldIt.Gzip ? Gzip(newImg) : newImg;

            int n = items.Count;
            // The alignment is read from byte 24; zero or a negative value becomes 16.
            int align = BitConverter.ToInt32(tmpl, 24);
            if (align <= 0) align = 0x10;
            // Data starts at the lowest item offset. If that lies inside the table, it is moved to
            // the table end rounded up; for example, 3 items give 64+3*64 = 256, which is already
            // 16-aligned.
            int dataStart = int.MaxValue;
            foreach (LogoItem it in items) if (it.Offset < dataStart) dataStart = it.Offset;
            int tableEnd = HeadSz + n * ItemSz;
            if (dataStart < tableEnd || dataStart == int.MaxValue) dataStart = AlignUp(tableEnd, align);

            byte[][] objs = new byte[n][];
            // Items other than the replaced one are copied as stored, still compressed if they
            // were.
            for (int i = 0; i < n; i++) objs[i] = ReferenceEquals(items[i], oldIt) ? newObj : Slice(tmpl, items[i].Offset, items[i].Size);

            int[] off = new int[n];
            // Items are packed in table order, each padded to the alignment. For example, sizes
            // 100 and 40 with align 16 give offsets dataStart and dataStart+112, and a file length
            // of dataStart+160.
            int cur = dataStart;
            for (int i = 0; i < n; i++)
            {
                off[i] = cur;
                cur += AlignUp(objs[i].Length, align);
            }
            int fileLen = cur;

            byte[] outd = new byte[fileLen];
            // The header, the table and any bytes before dataStart come from the template, so
            // names and other row fields survive. Padding between items stays zero because the
            // array is new.
            Array.Copy(tmpl, 0, outd, 0, Math.Min(dataStart, tmpl.Length));
            for (int i = 0; i < n; i++)
            {
                Array.Copy(objs[i], 0, outd, off[i], objs[i].Length);
                int row = HeadSz + i * ItemSz;
                Array.Copy(BitConverter.GetBytes(objs[i].Length), 0, outd, row + 8, 4);
                Array.Copy(BitConverter.GetBytes(off[i]), 0, outd, row + 12, 4);
            }
            // The total length goes at byte 16. The CRC is computed last so that it covers every
            // field written above it.
            Array.Copy(BitConverter.GetBytes(fileLen), 0, outd, 16, 4);
            Array.Copy(BitConverter.GetBytes(Crc32(outd, 4, fileLen - 4)), 0, outd, 0, 4);
            return outd;
        }

        /// <summary>
        /// Rounds up to a multiple of a; for example, AlignUp(100,16)=112 and AlignUp(0,16)=0, so
        /// an empty item takes no space.
        /// </summary>
        static int AlignUp(int v, int a) { return ((v + a - 1) / a) * a; }

        static byte[] BuildItemImage(byte[] origRaw, string imagePath, string name, Color? bg)
        {
            // Without an explicit colour, padding uses the new picture's top-left pixel, or black
            // if that file cannot be read as a bitmap.
            Color pad = bg.HasValue ? bg.Value : CornerColorOfFile(imagePath);

            if (IsBmp(origRaw))
                return BuildBmp(origRaw, imagePath, pad);

            // PNG and JPEG items are redrawn at the old dimensions as 24-bit images and re-encoded
            // by GDI+ in the same format.
            if (IsPng(origRaw) || IsJpeg(origRaw))
            {
                int w, h;
                using (var ms = new MemoryStream(origRaw))
                using (Image probe = Image.FromStream(ms)) { w = probe.Width; h = probe.Height; }
                ImageFormat fmt = IsPng(origRaw) ? ImageFormat.Png : ImageFormat.Jpeg;
                using (Bitmap bmp = Compose(imagePath, w, h, pad, PixelFormat.Format24bppRgb))
                using (MemoryStream o = new MemoryStream())
                {
                    bmp.Save(o, fmt);
                    return o.ToArray();
                }
            }
            throw new Exception("The current '" + name + "' image is an unsupported format (not BMP/PNG/JPEG).");
        }

        static Color CornerColorOfFile(string path)
        {
            try
            {
                using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                using (Bitmap bmp = new Bitmap(ms))
                    return bmp.GetPixel(0, 0);
            }
            catch { return Color.Black; }
        }

        /// <summary>
        /// Scales the source uniformly to fit inside w×h, centres it and fills the rest with bg.
        /// For example, 400x200 into 1920x1080 gives fit = min(4.8, 5.4) = 4.8, so it is drawn
        /// 1920x960 at (0,60). The caller disposes the result.
        /// </summary>
        static Bitmap Compose(string imagePath, int w, int h, Color bg, PixelFormat pf)
        {
            byte[] srcBytes = File.ReadAllBytes(imagePath);
            Bitmap outBmp = new Bitmap(w, h, pf);
            using (var ms = new MemoryStream(srcBytes))
            using (Image src = Image.FromStream(ms))
            using (Graphics g = Graphics.FromImage(outBmp))
            {
                g.Clear(bg);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                double fit = Math.Min((double)w / src.Width, (double)h / src.Height);
                int nw = Math.Max(1, (int)(src.Width * fit)), nh = Math.Max(1, (int)(src.Height * fit));
                g.DrawImage(src, (w - nw) / 2, (h - nh) / 2, nw, nh);
            }
            return outBmp;
        }

        /// <summary>
        /// Keeps the original header and palette bytes verbatim and writes only pixel data, so
        /// width, height, bit depth and row order match the old logo. The fields read below are the
        /// standard BMP ones: pixel offset at 10, width at 18, signed height at 22 (negative means
        /// top-down) and bits per pixel at 28.
        /// </summary>
        static byte[] BuildBmp(byte[] origBmp, string imagePath, Color bg)
        {
            if (origBmp.Length < 54) throw new Exception("The current logo BMP header is too short.");
            int offsetPix = BitConverter.ToInt32(origBmp, 10);
            int w = BitConverter.ToInt32(origBmp, 18), signH = BitConverter.ToInt32(origBmp, 22);
            short bits = BitConverter.ToInt16(origBmp, 28);
            int h = Math.Abs(signH);
            bool bottomUp = signH > 0;
            if (w <= 0 || h <= 0 || offsetPix < 54 || offsetPix > origBmp.Length)
                throw new Exception("Unexpected BMP header in the current logo.");

            // 16-bit maps to RGB565 and 32-bit to ARGB. Every other depth, including 1, 4 and 8,
            // is composed as 24-bit, and palette indices are then derived from that.
            PixelFormat pf = bits == 16 ? PixelFormat.Format16bppRgb565 : bits == 32 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
            using (Bitmap outBmp = Compose(imagePath, w, h, bg, pf))
            {
                Rectangle rect = new Rectangle(0, 0, w, h);
                // The locked rows are copied out as stride*h bytes before unlocking, so later
                // reads never touch GDI+ memory.
                BitmapData bd = outBmp.LockBits(rect, ImageLockMode.ReadOnly, pf);
                int stride = bd.Stride;
                byte[] src = new byte[stride * h];
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, src, 0, src.Length);
                outBmp.UnlockBits(bd);

                // BMP rows are padded to 4 bytes; for example, w=100 gives 300 bytes per row at 24
                // bits and 16 bytes per row at 1 bit.
                int rowBytes = ((w * bits + 31) / 32) * 4;
                byte[] outPix = new byte[offsetPix + rowBytes * h];
                Array.Copy(origBmp, 0, outPix, 0, offsetPix);
                // 1/4/8-bit logos keep their palette: each composed pixel takes the nearest palette colour
                int pal = 14 + BitConverter.ToInt32(origBmp, 14), colours = Math.Min(1 << Math.Min((int)bits, 8), (offsetPix - pal) / 4);
                // The cache maps each distinct composed RGB value to its palette index, so the
                // palette is searched once per colour rather than once per pixel.
                Dictionary<int, int> nearest = new Dictionary<int, int>();
                for (int row = 0; row < h; row++)
                {
                    // A bottom-up BMP stores the last image row first, so output row r takes
                    // composed row h-1-r.
                    int srcRow = bottomUp ? (h - 1 - row) : row;
                    // For 16, 24 and 32 bits, the GDI+ row bytes are taken over directly as the
                    // BMP row.
                    if (bits > 8) Array.Copy(src, srcRow * stride, outPix, offsetPix + row * rowBytes, rowBytes);
                    else for (int x = 0, p = srcRow * stride; x < w; x++, p += 3)
                    {
                        // p steps 3 bytes per pixel because the composed bitmap is 24-bit, stored
                        // in blue, green, red order.
                        int rgb = src[p] | src[p + 1] << 8 | src[p + 2] << 16;
                        if (!nearest.TryGetValue(rgb, out int idx)) nearest[rgb] = idx = NearestColour(origBmp, pal, colours, src, p);
                        // Indices are packed from the most significant bit down. With 4 bits, x=0
                        // shifts by 4 and x=1 by 0; with 1 bit, x=3 shifts by 4. OR-ing works
                        // because outPix starts zeroed.
                        outPix[offsetPix + row * rowBytes + x * bits / 8] |= (byte)(idx << (8 - bits - x * bits % 8));
                    }
                }
                return outPix;
            }
        }

        /// <summary>
        /// Uses squared RGB distance against palette entries stored as blue, green, red. Ties keep
        /// the lowest index, and zero colours returns index 0.
        /// </summary>
        static int NearestColour(byte[] bmp, int pal, int colours, byte[] bgr, int p)
        {
            int best = 0, bestDist = int.MaxValue;
            for (int i = 0; i < colours; i++)
            {
                int db = bmp[pal + 4 * i] - bgr[p], dg = bmp[pal + 4 * i + 1] - bgr[p + 1], dr = bmp[pal + 4 * i + 2] - bgr[p + 2];
                int dist = db * db + dg * dg + dr * dr;
                if (dist < bestDist) { bestDist = dist; best = i; }
            }
            return best;
        }

        static byte[] Gunzip(byte[] g)
        {
            using (var ms = new MemoryStream(g))
            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                gz.CopyTo(outMs);
                return outMs.ToArray();
            }
        }

        static byte[] Gzip(byte[] raw)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true and the using ends before ToArray, so the gzip trailer is
                // flushed into ms while ms stays readable.
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                    gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Standard reflected CRC-32 table with polynomial EDB88320, the one used by zip and gzip.
        /// </summary>
        static readonly uint[] CrcTbl = BuildCrcTbl();

        static uint[] BuildCrcTbl()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : (c >> 1);
                t[i] = c;
            }
            return t;
        }

        static uint Crc32(byte[] d, int start, int len)
        {
            // The register starts all-ones and is inverted at the end, as standard CRC-32
            // requires.
            uint c = 0xFFFFFFFFu;
            int end = start + len;
            for (int i = start; i < end; i++)
                c = CrcTbl[(c ^ d[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }

    /// <summary>
    /// One region from a layout map: offset and size as parsed from hex, plus a display name.
    /// </summary>
    public sealed class ReportRow
    {
        public long Offset, Size;
        public string Name;
    }

    /// <summary>
    /// Filled by ReadChipInfo; any field may stay null when its pattern is absent.
    /// </summary>
    public sealed class ChipInfo
    {
        public string Mid, Vendor, Product;
        public long? UserArea;
    }

    /// <summary>
    /// Output of Read. Named is the share of rows with real names, Contig the share of neighbouring
    /// pairs that abut, Dropped the overlapping rows removed, and Structs the count of mbr/GPT
    /// lines.
    /// </summary>
    public sealed class LayoutReport
    {
        public List<ReportRow> Rows = new List<ReportRow>();
        public string Kind;
        public long? DeclaredSize;
        public double Named, Contig;
        public int Dropped, Structs;
        public string Source;

        /// <summary>
        /// Two row shapes are accepted: "#N 0xOFF 0xLEN // name" and "kind N --&gt; 0xOFF (0xLEN)
        /// // name". Both also accept № and a Cyrillic letter that looks like x.
        /// </summary>
        static readonly Regex[] RowRes =
        {
            new Regex(@"^(?<kind>[#№])\s*(?<idx>\d+)\s+0[xх](?<off>[0-9A-Fa-f]{1,16})\s+0[xх](?<len>[0-9A-Fa-f]{1,16})\s*//\s*(?<name>.*)$", RegexOptions.CultureInvariant),
            new Regex(@"^(?<kind>p\s*[#№]|GPT[pz]|mbr|[#№])\s*(?<idx>\d+)\s*-->\s*0[xх](?<off>[0-9A-Fa-f]{1,16})\s*\(\s*0[xх](?<len>[0-9A-Fa-f]{1,16})\s*\)\s*//\s*(?<name>.*)$", RegexOptions.CultureInvariant),
        };
        /// <summary>
        /// Rows whose kind starts with mbr, gptp or gptz are counted as structures instead of
        /// regions.
        /// </summary>
        static readonly Regex StructRe = new Regex(@"^(mbr|gpt[pz])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The declared size is either "HEX 0x…" or "= N MByte" (or its Russian form); the first
        /// pattern that matches wins.
        /// </summary>
        static readonly Regex[] SizeRes =
        {
            new Regex(@"HEX\s+0[xх]([0-9A-Fa-f]{1,16})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            new Regex(@"=\s*(\d+)\s*(?:MByte|Мбайт)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
        };
        /// <summary>
        /// Matches labels such as "Ext4 /system" or "Ext2/3 /"; the group holds the path.
        /// </summary>
        static readonly Regex ExtFsRe = new Regex(@"^Ext\d(?:/\d)*\s+(/?\S*)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex AlnumRe = new Regex(@"[A-Za-z0-9]", RegexOptions.CultureInvariant);
        static readonly Regex BlkRe = new Regex(@"^blk_(?:\d+_)?0x[0-9A-Fa-f]+$", RegexOptions.CultureInvariant);
        static readonly Regex MidRe = new Regex(@"Manufacturer ID:\s*(0x[0-9A-Fa-f]+)\s*\(([^)]+)\)", RegexOptions.CultureInvariant);
        static readonly Regex ProdRe = new Regex(@"Product name:\s*([^\s(,]+)", RegexOptions.CultureInvariant);
        static readonly Regex UserRe = new Regex(@"User area:\s*([\d.]+\s*\w+)\s*\(([\d,]+)\s*bytes\)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Encodings are created once on first use. Code pages 1251 and 866 need the provider
        /// registered on .NET. The strict versions throw on bad bytes, while the replacement
        /// version never rejects input.
        /// </summary>
        static Encoding _cp1251, _cp866, _cp1251Replace;
        static void Encodings()
        {
            if (_cp1251 != null) return;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _cp1251 = Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            _cp866 = Encoding.GetEncoding(866, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            _cp1251Replace = Encoding.GetEncoding(1251, EncoderFallback.ReplacementFallback, new DecoderReplacementFallback("\xFFFD"));
        }

        /// <summary>
        /// Returns null to reject an encoding. Byte 0x98 is undefined in Windows-1251, so its
        /// presence rules that code page out. Latin-1 maps every byte and serves as the last
        /// resort.
        /// </summary>
        static string Decode(byte[] raw, string enc)
        {
            try
            {
                switch (enc)
                {
                    case "utf-8": return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(raw);
                    case "cp1251": if (Array.IndexOf(raw, (byte)0x98) >= 0) return null; return _cp1251.GetString(raw);
                    case "cp866": return _cp866.GetString(raw);
                    default: return Encoding.Latin1.GetString(raw);
                }
            }
            catch (DecoderFallbackException) { return null; }
        }

        /// <summary>
        /// Sixteen hex digits with the top bit set parse as a negative number, and Read then drops
        /// that row.
        /// </summary>
        static long Hex(string s) { return Convert.ToInt64(s, 16); }

        /// <summary>
        /// Returns a display name and sets real when it counts as a genuine name. Ext labels reduce
        /// to the last path segment, for example "Ext4 /data/" becomes "data" and "Ext4 /" becomes
        /// "rootfs".
        /// </summary>
        static string CleanRowName(string raw, out bool real)
        {
            real = false; string name = Bs.PyStrip(raw ?? "");
            if (name.Length == 0) return "";
            Match em = ExtFsRe.Match(name);
            if (em.Success)
            {
                string tail = em.Groups[1].Value.TrimEnd('/');
                string leaf = tail.Substring(tail.LastIndexOf('/') + 1);
                real = true;
                return leaf.Length > 0 ? leaf : "rootfs";
            }
            bool affix = false;
            // "(name) enc…" keeps the text inside the parentheses and marks it "  [enc]".
            if (name.StartsWith("(", StringComparison.Ordinal) && name.Contains(")"))
            {
                int r = name.IndexOf(')');
                affix = Bs.PyStrip(name.Substring(r + 1)).ToLowerInvariant().StartsWith("enc", StringComparison.Ordinal);
                name = Bs.PyStrip(name.Substring(1, r - 1));
            }
            if (name.Length == 0) return "";
            // Names are rejected if under 90% printable ASCII, at least 40% dots, lacking any
            // letter or digit, or over 48 characters. Generated blk_ names pass through but are
            // not real.
            if (name.Count(c => c >= 0x20 && c < 0x7F) / (double)name.Length < 0.9) return "";
            if (name.Count(c => c == '.') >= name.Length * 0.4) return "";
            if (!AlnumRe.IsMatch(name)) return "";
            if (name.Length > 48) return "";
            if (BlkRe.IsMatch(name)) return name;
            real = true;
            return name + (affix ? "  [enc]" : "");
        }

        /// <summary>
        /// Returns null if the file cannot be read, exceeds 8 MiB, yields no rows, or keeps no rows
        /// after filtering.
        /// </summary>
        public static LayoutReport Read(string path)
        {
            Encodings();
            byte[] raw;
            try { raw = File.ReadAllBytes(path); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            if (raw.Length > 8 * 1024 * 1024) return null;

            List<Tuple<long, long, string>> bestRows = new List<Tuple<long, long, string>>();
            string bestText = "";
            int bestStructs = 0;
            // Every encoding is tried and the one giving the most rows wins. Ties keep the earlier
            // one, so UTF-8 is preferred.
            foreach (string enc in new[] { "utf-8", "cp1251", "cp866", "latin-1" })
            {
                string text = Decode(raw, enc);
                if (text == null) continue;
                List<Tuple<long, long, string>> rows = new List<Tuple<long, long, string>>();
                int structs = 0;
                foreach (string ln in Bs.PySplitLines(text))
                {
                    string line = Bs.PyStrip(ln);
                    // Both row patterns need "//", so other lines are skipped early.
                    if (!line.Contains("//")) continue;
                    foreach (Regex rx in RowRes)
                    {
                        Match m = rx.Match(line);
                        if (!m.Success) continue;
                        if (StructRe.IsMatch(Bs.PyStrip(m.Groups["kind"].Value))) structs += 1;
                        else rows.Add(Tuple.Create(Hex(m.Groups["off"].Value), Hex(m.Groups["len"].Value), m.Groups["name"].Value));
                        // The first pattern that matches decides how the line is handled.
                        break;
                    }
                }
                if (rows.Count > bestRows.Count) { bestRows = rows; bestText = text; bestStructs = structs; }
            }
            if (bestRows.Count == 0) return null;

            long? declared = null;
            for (int gi = 0; gi < SizeRes.Length; gi++)
            {
                Match m = SizeRes[gi].Match(bestText);
                if (!m.Success) continue;
                string g = m.Groups[1].Value;
                if (gi == 0) declared = Hex(g);
                else { long mb = 0; foreach (char d in g) mb = mb * 10 + (long)char.GetNumericValue(d); declared = mb * 0x100000L; }
                break;
            }

            List<Tuple<long, long, string, bool>> kept = new List<Tuple<long, long, string, bool>>();
            foreach (Tuple<long, long, string> rw in bestRows)
            {
                // Rows with zero or negative size, or negative offset, are ignored.
                long off = rw.Item1, size = rw.Item2; if (size <= 0 || off < 0) continue;
                bool real; string nm = CleanRowName(rw.Item3, out real);
                // Rows whose cleaned name starts with a bracket or matches MetaData are left out.
                if (Bs.PyStrip(nm).StartsWith("[", StringComparison.Ordinal) || Bs.PyStrip(nm, "[] ") == "MetaData") continue;
                // In file order, a row lying wholly inside an already kept row is dropped; for
                // example, 0x200+0x100 inside 0x0+0x1000.
                if (kept.Any(o => o.Item1 <= off && off + size <= o.Item1 + o.Item2)) continue;
                kept.Add(Tuple.Create(off, size, nm, real));
            }
            if (kept.Count == 0) return null;
            // OrderBy is stable, so rows with equal offsets keep their file order.
            kept = kept.OrderBy(r => r.Item1).ToList();

            List<Tuple<long, long, string, bool>> filt = new List<Tuple<long, long, string, bool>>();
            int dropped = 0;
            foreach (Tuple<long, long, string, bool> row in kept)
            {
                // A row starting before the previous kept row ends is counted in Dropped; the
                // earlier offset wins.
                if (filt.Count > 0 && row.Item1 < filt[filt.Count - 1].Item1 + filt[filt.Count - 1].Item2) { dropped += 1; continue; }
                filt.Add(row);
            }

            int n = filt.Count;
            int named = filt.Count(r => r.Item4);
            int contig = 0;
            for (int i = 0; i < n - 1; i++) if (filt[i].Item1 + filt[i].Item2 == filt[i + 1].Item1) contig += 1;
            // For example, 5 rows with 4 named and 3 of 4 pairs abutting give 0.8 and 0.75. That
            // fails the ratio test, so the kind is "table" only if fully holds.
            double namedRatio = (double)named / n, contigRatio = n > 1 ? (double)contig / (n - 1) : 1.0;
            // fully requires at least 3 rows, all of them named, and no raw row name in the Ext
            // label form.
            bool fully = n >= 3 && named == n && !bestRows.Any(r => ExtFsRe.IsMatch(Bs.PyStrip(r.Item3 ?? "")));
            LayoutReport report = new LayoutReport
            {
                Kind = (n > 1 && ((namedRatio >= 0.8 && contigRatio >= 0.85) || fully)) ? "table" : "scan",
                DeclaredSize = declared, Named = namedRatio, Contig = contigRatio,
                Dropped = dropped, Structs = bestStructs, Source = Path.GetFileName(path),
            };
            // Rows without a real name get a positional name "blk_NN_0x…" built from their index
            // and offset.
            for (int li = 0; li < filt.Count; li++)
            {
                Tuple<long, long, string, bool> r = filt[li];
                report.Rows.Add(new ReportRow
                {
                    Offset = r.Item1, Size = r.Item2,
                    Name = r.Item4 ? r.Item3 : ("blk_" + li.ToString("00", CultureInfo.InvariantCulture) + "_0x" + Bs.Hex(r.Item1)),
                });
            }
            return report;
        }

        /// <summary>
        /// Returns an empty list rather than null when Read fails.
        /// </summary>
        public static List<ReportRow> ParseTextMap(string path)
        {
            LayoutReport lr = Read(path);
            return lr != null ? lr.Rows : new List<ReportRow>();
        }

        /// <summary>
        /// Decoding uses replacement, so any bytes decode. Only the first match of each pattern is
        /// used, and null is returned unless at least one field is found.
        /// </summary>
        public static ChipInfo ReadChipInfo(string path)
        {
            Encodings();
            string t;
            try { t = _cp1251Replace.GetString(File.ReadAllBytes(path)); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            ChipInfo info = new ChipInfo();
            bool got = false;
            Match m = MidRe.Match(t);
            if (m.Success) { info.Mid = m.Groups[1].Value; info.Vendor = Bs.PyStrip(m.Groups[2].Value); got = true; }
            m = ProdRe.Match(t);
            if (m.Success) { info.Product = m.Groups[1].Value; got = true; }
            m = UserRe.Match(t);
            // Commas are removed before parsing, so "(7,818,182,656 bytes)" gives 7818182656. A
            // failed parse leaves UserArea null.
            if (m.Success && long.TryParse(m.Groups[2].Value.Replace(",", ""), NumberStyles.None, CultureInfo.InvariantCulture, out long ub)) { info.UserArea = ub; got = true; }
            return got ? info : null;
        }
    }
}
