/*
 * Reads files, directories and symlinks out of an ext2/3/4 filesystem image through a
 * caller-supplied callback that returns the bytes at a given offset and length. The constructor
 * parses the superblock and fixes block size and group geometry. Inode finds a raw inode through
 * its group's inode table, and both lookups are cached per instance. Chunks turns an inode into
 * block-sized pieces from inline data, an extent tree or the classic direct/indirect block map,
 * with holes as zeros. ReadFile, ListDir and ReadLink build on Chunks, and nothing here writes to
 * the image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SmartClone.Bin
{
public class FsError : Exception
{
    public FsError(string message) : base(message) { }
}

/// <summary>Pure .NET ext2/3/4 reader over a raw filesystem/block-device file.</summary>
public sealed class ExtFs
{
    readonly Func<long, int, byte[]> _read;
    readonly Dictionary<long, long> _gd = new Dictionary<long, long>();
    readonly Dictionary<long, byte[]> _ino = new Dictionary<long, byte[]>();
    public readonly long Length;
    public readonly int Bs;
    public readonly long BlocksCount;
    public readonly long FirstData;
    public readonly long BlocksPerGroup;
    public readonly long InodesPerGroup;
    public readonly long InodesCount;
    public readonly int InodeSize;
    public readonly uint Incompat;
    public readonly bool Is64;
    public readonly int DescSize;
    public readonly string Label;
    public readonly long Total;

    public ExtFs(Func<long, int, byte[]> read, long length)
    {
        _read = read;
        Length = length;
        // The superblock always starts at byte 1024, and bytes 56-57 hold the little-endian magic
        // 0xEF53.
        byte[] sb = read(1024, 1024);
        if (sb.Length < 256 || sb[56] != 0x53 || sb[57] != 0xEF)
        {
            throw new FsError("Not an ext2/3/4 filesystem.");
        }
        // Block size is 1024 shifted left by this value; values above 6 (64 KiB) are rejected, and
        // for example 2 gives 4096.
        long lb = U32(sb, 24);
        if (lb > 6)
        {
            throw new FsError("Bad ext block size.");
        }
        Bs = 1024 << (int)lb;
        BlocksCount = U32(sb, 4);
        FirstData = U32(sb, 20);
        // A zero count would make the group arithmetic in Inode divide by zero, so it is replaced
        // with 8192.
        BlocksPerGroup = U32(sb, 32) != 0 ? U32(sb, 32) : 8192;
        InodesPerGroup = U32(sb, 40) != 0 ? U32(sb, 40) : 8192;
        InodesCount = U32(sb, 0);
        long rev = U32(sb, 76);
        // Revision 0 superblocks have fixed 128-byte inodes; later revisions store the size at
        // offset 88.
        InodeSize = rev >= 1 ? (U16(sb, 88) != 0 ? U16(sb, 88) : 128) : 128;
        Incompat = (uint)U32(sb, 96);
        // Flag 0x80 enables 64-bit group descriptors whose size is read from offset 254; otherwise
        // descriptors are 32 bytes.
        Is64 = (Incompat & 0x80) != 0;
        int dz = U16(sb, 254);
        DescSize = Is64 && dz != 0 ? dz : 32;
        // The 16-byte volume name at offset 120 ends at its first zero byte, or fills all 16 bytes
        // when there is none.
        int eol = Array.IndexOf(sb, (byte)0, 120, 16);
        Label = SmartClone.Bin.Bs.Utf8Ignore.GetString(sb, 120, (eol < 0 ? 136 : eol) - 120);
        Total = BlocksCount * Bs;
        if (InodeSize < 128 || InodesPerGroup == 0)
        {
            throw new FsError("Bad ext superblock.");
        }
    }

    /// <summary>
    /// Bytes past the end of the buffer count as zero, so a short read yields small values instead
    /// of throwing.
    /// </summary>
    static int U16(byte[] b, int o)
    {
        if (o + 2 > b.Length)
        {
            return o < b.Length ? b[o] : 0;
        }
        return b[o] | b[o + 1] << 8;
    }

    /// <summary>
    /// Assembles a little-endian value from the high byte down; missing bytes are zero.
    /// </summary>
    static long U32(byte[] b, int o)
    {
        long v = 0;
        for (int i = 3; i >= 0; i--)
        {
            v = (v << 8) | (o + i < b.Length ? b[o + i] : 0);
        }
        return v;
    }

    long InodeTable(long group)
    {
        long it;
        if (_gd.TryGetValue(group, out it))
        {
            return it;
        }

        // The descriptor table sits in the block right after FirstData; with Bs 4096, FirstData 0,
        // group 3 and DescSize 32, the offset is 4096 + 96 = 4192.
        long off = (FirstData + 1) * Bs + group * DescSize;
        byte[] gd = _read(off, DescSize);
        if (gd.Length < 12)
        {
            throw new FsError("Cannot read group descriptor.");
        }
        // The low 32 bits of the inode table's block number are at offset 8, and a 64-bit
        // descriptor adds the high half at offset 40.
        it = U32(gd, 8);
        if (DescSize >= 44 && gd.Length >= 44)
        {
            it |= U32(gd, 40) << 32;
        }
        _gd[group] = it;
        return it;
    }

    public byte[] Inode(long ino)
    {
        byte[] cached;
        if (_ino.TryGetValue(ino, out cached))
        {
            return cached;
        }

        if (ino < 1 || ino > InodesCount)
        {
            throw new FsError("Inode " + ino + " out of range.");
        }
        // Inodes are numbered from 1, so with 8192 per group, inode 8193 is index 0 of group 1.
        long g = (ino - 1) / InodesPerGroup;
        long idx = (ino - 1) % InodesPerGroup;
        long off = InodeTable(g) * Bs + idx * InodeSize;
        byte[] raw = _read(off, InodeSize);
        if (raw.Length < 128)
        {
            throw new FsError("Cannot read inode " + ino + ".");
        }
        // At most 4096 inodes are cached; after that, inodes are read fresh on every call.
        if (_ino.Count < 4096)
        {
            _ino[ino] = raw;
        }
        return raw;
    }

    const int S_IFMT = 0xF000, S_IFDIR = 0x4000, S_IFREG = 0x8000, S_IFLNK = 0xA000;
    const uint EXT4_EXTENTS_FL = 0x00080000;
    const uint EXT4_INLINE_FL = 0x10000000;

    public static int Mode(byte[] raw) { return U16(raw, 0); }
    public static bool IsDir(byte[] raw) { return (U16(raw, 0) & S_IFMT) == S_IFDIR; }
    public static bool IsReg(byte[] raw) { return (U16(raw, 0) & S_IFMT) == S_IFREG; }
    public static bool IsLink(byte[] raw) { return (U16(raw, 0) & S_IFMT) == S_IFLNK; }
    public static long MTime(byte[] raw) { return U32(raw, 16); }

    /// <summary>
    /// The high 32 bits at offset 108 are added only for regular files.
    /// </summary>
    public static long Size(byte[] raw)
    {
        long s = U32(raw, 4);
        if (IsReg(raw))
        {
            s |= U32(raw, 108) << 32;
        }
        return s;
    }

    /// <summary>
    /// Collects {logical block, physical block, length} triples from an extent node whose header
    /// holds the bytes 0A F3, the entry count at offset 2 and the depth at offset 6. Depth 0 means
    /// 12-byte leaf entries, and recursion stops below depth 5.
    /// </summary>
    void Extents(byte[] node, List<long[]> outList, int depth = 0)
    {
        if (node.Length < 12 || node[0] != 0x0A || node[1] != 0xF3 || depth > 5)
        {
            return;
        }
        int entries = U16(node, 2);
        int eh = U16(node, 6);
        for (int i = 0; i < entries; i++)
        {
            int o = 12 + i * 12;
            if (o + 12 > node.Length)
            {
                break;
            }
            if (eh == 0)
            {
                long lbl = U32(node, o);
                long ln = U16(node, o + 4);
                long start = U32(node, o + 8) | ((long)U16(node, o + 6) << 32);
                // A length above 32768 marks an unwritten extent, so 32770 means 2 blocks, and
                // start -1 tells Chunks to return zeros.
                if (ln > 32768)
                {
                    ln -= 32768;
                    start = -1;
                }
                if (ln != 0)
                {
                    outList.Add(new[] { lbl, start, ln });
                }
            }
            else
            {
                // An index entry holds the child block with its low 32 bits at offset 4 and high
                // 16 bits at offset 8; the whole child block is read as the next node.
                long child = U32(node, o + 4) | ((long)U16(node, o + 8) << 32);
                Extents(_read(child * Bs, Bs), outList, depth + 1);
            }
        }
    }

    /// <summary>
    /// Lists up to need physical block numbers in file order: the 12 direct pointers, then the
    /// single, double and triple indirect trees. A 0 entry marks a hole.
    /// </summary>
    List<long> Legacy(byte[] iblock, long need)
    {
        var res = new List<long>();
        long[] d = new long[15];
        for (int i = 0; i < 15; i++)
        {
            d[i] = U32(iblock, i * 4);
        }
        for (int i = 0; i < 12; i++)
        {
            if (res.Count >= need)
            {
                return res;
            }
            res.Add(d[i]);
        }
        Action<long, int> walk = null;
        walk = (b, level) =>
        {
            if (res.Count >= need)
            {
                return;
            }
            // A zero pointer at level L stands for (Bs/4)^L hole blocks; with Bs 4096 at level 2
            // that is up to 1,048,576 zeros, cut short by need.
            if (b == 0)
            {
                long span = 1;
                for (int j = 0; j < level; j++)
                {
                    span *= Bs / 4;
                }
                while (res.Count < need && span-- > 0)
                {
                    res.Add(0);
                }
                return;
            }
            byte[] blk = _read(b * Bs, Bs);
            for (int i = 0; i < blk.Length / 4; i++)
            {
                if (res.Count >= need)
                {
                    return;
                }
                long v = U32(blk, i * 4);
                if (level == 1)
                {
                    res.Add(v);
                }
                else
                {
                    walk(v, level - 1);
                }
            }
        };
        walk(d[12], 1);
        walk(d[13], 2);
        walk(d[14], 3);
        return res;
    }

    /// <summary>
    /// Lazily yields pieces of at most Bs bytes whose total is the file size, capped by limit.
    /// Reads happen only as the caller enumerates.
    /// </summary>
    public IEnumerable<byte[]> Chunks(byte[] raw, long? limit = null)
    {
        long size = Size(raw);
        if (limit != null)
        {
            size = Math.Min(size, (long)limit);
        }
        if (size <= 0)
        {
            yield break;
        }

        long flags = U32(raw, 32);
        byte[] iblock = SmartClone.Bin.Bs.Slice(raw, 40, 60);
        // Inline data lives in the 60-byte block area, so at most 60 bytes come back.
        if ((flags & EXT4_INLINE_FL) != 0)
        {
            yield return SmartClone.Bin.Bs.Slice(iblock, 0, (int)Math.Min(size, iblock.Length));
            yield break;
        }

        long left = size;
        if ((flags & EXT4_EXTENTS_FL) != 0)
        {
            var exts = new List<long[]>();
            Extents(iblock, exts);
            // Extents are sorted by logical start so gaps can be zero-filled in order; cur tracks
            // the next logical block.
            exts = (from x in exts orderby x[0] select x).ToList();
            long cur = 0;
            foreach (long[] e in exts)
            {
                long lb = e[0], pb = e[1], ln = e[2];
                // Blocks missing between extents are holes and read as zeros.
                while (cur < lb && left > 0)
                {
                    int n = (int)Math.Min(Bs, left);
                    yield return new byte[n];
                    left -= n;
                    cur++;
                }
                for (long k = 0; k < ln; k++)
                {
                    if (left <= 0)
                    {
                        break;
                    }
                    int n = (int)Math.Min(Bs, left);
                    yield return pb >= 0 ? _read((pb + k) * Bs, n) : new byte[n];
                    left -= n;
                    cur++;
                }
            }
        }
        else
        {
            // Block count rounded up: size 5000 with Bs 4096 needs 2 blocks.
            long need = (size + Bs - 1) / Bs;
            foreach (long b in Legacy(iblock, need))
            {
                if (left <= 0)
                {
                    break;
                }
                int n = (int)Math.Min(Bs, left);
                yield return b != 0 ? _read(b * Bs, n) : new byte[n];
                left -= n;
            }
        }

        // Whatever the mapping did not cover is zero-filled, so the output always reaches the
        // requested size.
        while (left > 0)
        {
            int n = (int)Math.Min(Bs, left);
            yield return new byte[n];
            left -= n;
        }
    }

    /// <summary>
    /// Joins all chunks into one array; limit bounds how much is held in memory.
    /// </summary>
    public byte[] ReadFile(byte[] raw, long? limit = null)
    {
        using (var ms = new System.IO.MemoryStream())
        {
            foreach (byte[] c in Chunks(raw, limit))
            {
                ms.Write(c, 0, c.Length);
            }
            return ms.ToArray();
        }
    }

    public sealed class Entry
    {
        public string Name;
        public long Inode;
        public int FileType;
    }

    /// <summary>
    /// Walks linear directory records (inode, record length, name length, file type, name) from at
    /// most 32 MiB of the directory. Deleted entries, "." and ".." are skipped. File type 2
    /// (directory) sorts first, then lower-cased name.
    /// </summary>
    public List<Entry> ListDir(long ino)
    {
        byte[] raw = Inode(ino);
        if (!IsDir(raw))
        {
            throw new FsError("Not a directory.");
        }
        byte[] data = ReadFile(raw, 32L * 1024 * 1024);
        var outList = new List<Entry>();
        int p = 0;
        while (p + 8 <= data.Length)
        {
            long inn = U32(data, p);
            int rec = U16(data, p + 4);
            int nl = data[p + 6];
            int ft = data[p + 7];
            // A record shorter than 8 bytes or one running past the data would stall or overrun
            // the walk, so parsing stops there.
            if (rec < 8 || p + rec > data.Length)
            {
                break;
            }
            if (inn != 0 && nl != 0 && p + 8 + nl <= data.Length)
            {
                string name = Encoding.UTF8.GetString(data, p + 8, nl);
                if (name != "." && name != "..")
                {
                    outList.Add(new Entry { Name = name, Inode = inn, FileType = ft });
                }
            }
            p += rec;
        }
        return outList.OrderBy(x => x.FileType != 2)
                      .ThenBy(x => x.Name.ToLowerInvariant(), StringComparer.Ordinal)
                      .ToList();
    }

    public string ReadLink(byte[] raw)
    {
        long size = Size(raw);
        // A target shorter than 60 bytes is read straight from the block area at inode offset 40.
        if (size < 60)                                       // fast symlink, target in i_block
        {
            return Encoding.UTF8.GetString(SmartClone.Bin.Bs.Slice(raw, 40, (int)size));
        }
        return Encoding.UTF8.GetString(ReadFile(raw, 4096)); // slow symlink, data block
    }
}
}
