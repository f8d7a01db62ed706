/*
 * Computes checksums, runs of repeated bytes, Shannon entropy, printable strings and known header
 * signatures over raw bytes. Checksums and Signatures read from an IByteSource, while FillMap,
 * EntropyMap and Strings scan an array already in memory. EntropyMap builds on Entropy and
 * EntropyLabel, and Signatures runs the private IndexOf over the read-only signature table and
 * then makes one fixed-offset check.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Rom = SmartClone.Firmware.FwLock;

namespace SmartClone.Hex;

public class FillRun { public int Value; public long Start, Length; }
/// <summary>
/// One sampled block from EntropyMap: Offset is the block's array index, and Label is
/// EntropyLabel's text for Entropy.
/// </summary>
public class EntropyBlock { public long Offset; public double Entropy; public string Label; }

/// <summary>
/// Analysis engines scoped to a byte range of any IByteSource (whole file or selection)
/// or to an in-memory buffer.
/// </summary>
public static class HexAnalysis
{
    // ---------- Checksums ----------

    /// <summary>CRC32 + MD5 + SHA-1 + SHA-256 over [a,b). Returns null if cancelled.</summary>
    public static Dictionary<string, string> Checksums(IByteSource s, long a, long b,
        Func<bool> cancelled, Action<long, long> progress)
    {
        // All three hashers and the CRC take the same chunks in one pass, so each byte is read
        // once; the using blocks dispose the hashers even when cancellation returns early.
        using (var md5 = MD5.Create()) using (var sha1 = SHA1.Create()) using (var sha256 = SHA256.Create())
        {
            var chunk = new byte[4 * 1024 * 1024];
            // Starts at 0 and is passed back into each Crc32 call, so the value carries across
            // chunk boundaries.
            uint crc = 0;
            long pos = a;
            while (pos < b)
            {
                // Checked once per chunk, so a cancel takes effect within one 4 MB read and the
                // caller gets null instead of partial sums.
                if (cancelled != null && cancelled()) return null;
                int want = (int)Math.Min(chunk.Length, b - pos);
                int n = s.Read(pos, chunk, want);
                if (n <= 0) break;
                md5.TransformBlock(chunk, 0, n, null, 0);
                sha1.TransformBlock(chunk, 0, n, null, 0);
                sha256.TransformBlock(chunk, 0, n, null, 0);
                crc = Rom.Crc32(chunk, 0, n, crc);
                pos += n;
                // Progress is relative to a: after the second chunk of a 10 MB range it reports
                // (8388608, 10485760).
                if (progress != null) progress(pos - a, b - a);
            }
            // Finalising with an empty block is required before Hash can be read; all the data has
            // already gone through TransformBlock.
            md5.TransformFinalBlock(new byte[0], 0, 0);
            sha1.TransformFinalBlock(new byte[0], 0, 0);
            sha256.TransformFinalBlock(new byte[0], 0, 0);
            return new Dictionary<string, string>
            {
                {"Size", (b - a).ToString("N0") + " bytes"},
                {"CRC32", crc.ToString("X8")},
                {"MD5", Hex(md5.Hash)},
                {"SHA-1", Hex(sha1.Hash)},
                {"SHA-256", Hex(sha256.Hash)},
            };
        }
    }

    private static string Hex(byte[] h) { return BitConverter.ToString(h).Replace("-", ""); }

    // ---------- Analysis (fill patterns, strings, entropy) ----------

    /// <summary>
    /// Locate runs of the same byte ≥ minRun as fill regions (post-compression/format gaps,
    /// usable free space). Counts per-value totals so the UI can summarise the dominant fills.
    /// </summary>
    public static List<FillRun> FillMap(byte[] d, int minRun, out long totalFF, out long total00)
    {
        var runs = new List<FillRun>();
        totalFF = total00 = 0;
        // Each pass consumes one maximal run of equal bytes from i to j. For FF FF FF 00 41 with
        // minRun 3, the only FillRun kept is (0xFF, 0, 3), totalFF is 3 and total00 is 1.
        for (int i = 0; i < d.Length; )
        {
            byte v = d[i]; int j = i + 1;
            while (j < d.Length && d[j] == v) j++;
            long run = j - i;
            // The totals include runs shorter than minRun, so they count every 0xFF and 0x00 byte
            // in the array.
            if (v == 0xFF) totalFF += run;
            else if (v == 0x00) total00 += run;
            if (run >= minRun) runs.Add(new FillRun { Value = v, Start = i, Length = run });
            i = j;
        }
        return runs;
    }

    /// <summary>Shannon entropy (bits/byte) of a block — low = mostly padding/text-zero, ~8 = compressed/encrypted.</summary>
    public static double Entropy(byte[] d, int off, int n)
    {
        // Returns 0 for an empty or negative length, which also avoids dividing by zero.
        if (n <= 0) return 0;
        var cnt = new int[256];
        for (int i = off; i < off + n; i++) cnt[d[i]]++;
        double e = 0;
        // Sums -p·log2(p) over the byte values that occur: four distinct bytes give 4 × 0.25 × 2 =
        // 2.0, and one repeated value gives 0.
        foreach (var c in cnt)
            if (c > 0) { double p = c / (double)n; e -= p * Math.Log(p, 2); }
        return e;
    }

    /// <summary>
    /// Values above 6.5 and up to 7.2 fall through to "mixed".
    /// </summary>
    public static string EntropyLabel(double e)
    {
        if (e < 0.5) return "blank";
        if (e < 4.0) return "low";
        if (e <= 6.5) return "text/code";
        if (e > 7.2) return "compressed/encrypted";
        return "mixed";
    }

    public static List<EntropyBlock> EntropyMap(byte[] d, int blockSize, int maxBlocks, out double overall)
    {
        var list = new List<EntropyBlock>();
        int n = d.Length;
        // The overall figure covers only the first 8 MB of the array.
        overall = Entropy(d, 0, Math.Min(n, 8 * 1024 * 1024));
        if (n == 0) return list;
        int blocks = (n + blockSize - 1) / blockSize;
        // When blocks exceed maxBlocks, only every stride-th block is measured: 10,000,000 bytes
        // in 64 KB blocks is 153 blocks, and maxBlocks 64 gives stride 3, so blocks 0, 3, …, 150
        // yield 51 entries.
        int stride = blocks > maxBlocks ? (blocks + maxBlocks - 1) / maxBlocks : 1;
        for (int b = 0; b < blocks; b += stride)
        {
            int o = b * blockSize;
            // The last block may be short, and its entropy is divided by its own length.
            double e = Entropy(d, o, Math.Min(blockSize, n - o));
            list.Add(new EntropyBlock { Offset = o, Entropy = e, Label = EntropyLabel(e) });
        }
        return list;
    }

    /// <summary>Printable ASCII strings (≥ minLen) with file offsets.</summary>
    public static List<KeyValuePair<long, string>> Strings(byte[] d, int minLen, int max)
    {
        var list = new List<KeyValuePair<long, string>>();
        int start = -1;
        // The loop runs to i == d.Length and treats that position as non-printable, so a string
        // that ends at the end of the array is still emitted.
        for (int i = 0; i <= d.Length; i++)
        {
            bool printable = i < d.Length && ((d[i] >= 0x20 && d[i] <= 0x7E) || d[i] == 9);
            if (printable) { if (start < 0) start = i; }
            else
            {
                // Candidates shorter than minLen are dropped: with minLen 2, the bytes 41 42 00
                // yield (0, "AB").
                if (start >= 0 && i - start >= minLen)
                {
                    list.Add(new KeyValuePair<long, string>(start, Encoding.ASCII.GetString(d, start, i - start)));
                    if (list.Count >= max) break;
                }
                start = -1;
            }
        }
        return list;
    }

    // ---------- File signatures ----------

    private static readonly object[][] Sigs = new object[][]
    {
        new object[]{new byte[]{0x7F,0x45,0x4C,0x46}, "ELF executable"},
        new object[]{Encoding.ASCII.GetBytes("MZ"), "DOS/PE executable"},
        new object[]{new byte[]{0x50,0x4B,0x03,0x04}, "ZIP / JAR / APK archive"},
        new object[]{new byte[]{0x1F,0x8B}, "GZIP compressed"},
        new object[]{Encoding.ASCII.GetBytes("BZh"), "BZIP2 compressed"},
        new object[]{new byte[]{0xFD,0x37,0x7A,0x58,0x5A,0x00}, "XZ compressed"},
        new object[]{new byte[]{0x28,0xB5,0x2F,0xFD}, "Zstandard compressed"},
        new object[]{Encoding.ASCII.GetBytes("ustar"), "TAR archive"},
        new object[]{new byte[]{0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A}, "PNG image"},
        new object[]{new byte[]{0xFF,0xD8,0xFF}, "JPEG image"},
        new object[]{Encoding.ASCII.GetBytes("GIF8"), "GIF image"},
        new object[]{Encoding.ASCII.GetBytes("BM"), "BMP image"},
        new object[]{Encoding.ASCII.GetBytes("%PDF"), "PDF document"},
        new object[]{Encoding.ASCII.GetBytes("OggS"), "OGG media"},
        new object[]{Encoding.ASCII.GetBytes("RIFF"), "RIFF (WAV/AVI)"},
        new object[]{Encoding.ASCII.GetBytes("hsqs"), "SquashFS filesystem (LE)"},
        new object[]{Encoding.ASCII.GetBytes("sqsh"), "SquashFS filesystem (BE)"},
        new object[]{new byte[]{0x85,0x19,0x03,0x20}, "JFFS2 filesystem"},
        new object[]{Encoding.ASCII.GetBytes("UBI#"), "UBI image"},
        new object[]{new byte[]{0x31,0x18,0x10,0x06}, "UBIFS"},
        new object[]{Encoding.ASCII.GetBytes("ANDROID!"), "Android boot image"},
        new object[]{new byte[]{0x27,0x05,0x19,0x56}, "U-Boot uImage"},
        new object[]{Encoding.ASCII.GetBytes("-rom1fs-"), "ROMFS filesystem"},
        new object[]{Encoding.ASCII.GetBytes("CrAU"), "Chrome/Android update payload"},
        new object[]{new byte[]{0xD0,0x0D,0xFE,0xED}, "Flattened Device Tree (DTB)"},
        new object[]{Encoding.ASCII.GetBytes("EFI PART"), "GPT partition table"},
        new object[]{Encoding.ASCII.GetBytes("MStar"), "MStar firmware marker"},
    };

    /// <summary>
    /// A plain scan that returns the first index where the needle fits entirely within the first
    /// hayLen bytes, or -1.
    /// </summary>
    private static int IndexOf(byte[] hay, int hayLen, byte[] needle)
    {
        for (int i = 0; i + needle.Length <= hayLen; i++)
        {
            int j = 0;
            while (j < needle.Length && hay[i + j] == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    /// <summary>
    /// Each signature is reported at most once, at its first position anywhere in the first 4096
    /// bytes, so a match need not start at offset 0.
    /// </summary>
    public static List<KeyValuePair<long, string>> Signatures(IByteSource s)
    {
        var head = Src.Read(s, 0, 4096);
        var found = new List<KeyValuePair<long, string>>();
        foreach (var sig in Sigs)
        {
            int p = IndexOf(head, head.Length, (byte[])sig[0]);
            if (p >= 0) found.Add(new KeyValuePair<long, string>(p, (string)sig[1]));
        }
        // EXT magic at 0x438 (superblock)
        var ext = Src.Read(s, 0x438, 2);
        // Nothing is added unless two bytes came back from this offset.
        if (ext.Length == 2 && ext[0] == 0x53 && ext[1] == 0xEF)
            found.Add(new KeyValuePair<long, string>(0x438, "EXT2/3/4 filesystem (superblock @ 0x438)"));
        // Sorting by offset puts the fixed-offset entry into file order alongside the others.
        found.Sort((x, y) => x.Key.CompareTo(y.Key));
        return found;
    }

    // ---------- Inspector helpers ----------

    public static string FmtSize(long n)
    {
        // Uses binary units: 1536 gives "1.5 KB" and 1023 gives "1023 B".
        if (n >= 1024L * 1024 * 1024) return (n / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        if (n >= 1024L * 1024) return (n / (1024.0 * 1024)).ToString("0.00") + " MB";
        if (n >= 1024L) return (n / 1024.0).ToString("0.0") + " KB";
        return n.ToString() + " B";
    }
}
