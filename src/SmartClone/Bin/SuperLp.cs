using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace SmartClone.Bin
{
    /// <summary>One logical partition inside an Android super partition.</summary>
    public sealed class LpPart
    {
        public string Name;
        public int Extents;
        public bool Contiguous;
        public long Offset, Size;
    }

    /// <summary>
    /// Android dynamic partitions (liblp metadata): geometry at 4096 (backup at 8192),
    /// metadata slots from 12288 (backups after the primaries), tables of partitions,
    /// extents, groups and block devices. Offsets are bytes from the start of super.
    /// </summary>
    public static class SuperLp
    {
        const uint GeometryMagic = 0x616c4467, HeaderMagic = 0x414c5030;
        const int Reserved = 4096, GeometrySize = 4096;

        /// <summary>(super size the metadata declares, logical partitions), or null when there is no valid metadata.</summary>
        public static Tuple<long, List<LpPart>> Parse(Func<long, int, byte[]> read, long length)
        {
            foreach (long g in new long[] { Reserved, Reserved + GeometrySize })
            {
                var geo = read(g, 52);
                if (geo.Length < 52 || Bs.U32(geo, 0) != GeometryMagic || !Sha(geo, 8, (int)Bs.U32(geo, 4))) continue;
                uint maxSize = Bs.U32(geo, 40), slots = Bs.U32(geo, 44);
                if (maxSize < 256 || slots == 0 || slots > 8) continue;
                long first = Reserved + 2L * GeometrySize;
                foreach (long m in new[] { first, first + slots * (long)maxSize })
                {
                    if (m + maxSize > length) continue;
                    var r = Metadata(read(m, (int)maxSize));
                    if (r != null) return r;
                }
            }
            return null;
        }

        /// <summary>SHA-256 of the struct at b[0..size) with its checksum field zeroed must equal that field.</summary>
        static bool Sha(byte[] b, int sumAt, int size)
        {
            if (size < sumAt + 32 || size > b.Length) return false;
            var copy = Bs.Slice(b, 0, size);
            Array.Clear(copy, sumAt, 32);
            using (var sha = SHA256.Create())
                return sha.ComputeHash(copy).SequenceEqual(Bs.Slice(b, sumAt, 32));
        }

        static Tuple<long, List<LpPart>> Metadata(byte[] h)
        {
            if (h.Length < 128 || Bs.U32(h, 0) != HeaderMagic || Bs.U16(h, 4) != 10) return null;
            int hsize = (int)Bs.U32(h, 8), tsize = (int)Bs.U32(h, 44);
            if (hsize < 128 || tsize < 0 || hsize + (long)tsize > h.Length || !Sha(h, 12, hsize)) return null;
            var t = Bs.Slice(h, hsize, tsize);
            using (var sha = SHA256.Create())
                if (!sha.ComputeHash(t).SequenceEqual(Bs.Slice(h, 48, 32))) return null;
            // table descriptors: offset (in the tables), entries, entry size
            Func<int, int, int> at = (desc, i) => (int)Bs.U32(h, desc) + i * (int)Bs.U32(h, desc + 8);
            int nParts = (int)Bs.U32(h, 84), nExt = (int)Bs.U32(h, 96);
            long devSize = Bs.U32(h, 120) > 0 ? (long)Bs.U64(t, at(116, 0) + 16) : 0;
            var list = new List<LpPart>();
            for (int i = 0; i < nParts; i++)
            {
                int p = at(80, i);
                int firstExt = (int)Bs.U32(t, p + 40), count = (int)Bs.U32(t, p + 44);
                if (count == 0 || firstExt + count > nExt) continue;
                long off = 0, size = 0, next = -1;
                bool contiguous = true;
                for (int k = 0; k < count; k++)
                {
                    int e = at(92, firstExt + k);
                    long len = (long)Bs.U64(t, e) * 512, start = (long)Bs.U64(t, e + 12) * 512;
                    if (Bs.U32(t, e + 8) != 0 || Bs.U32(t, e + 20) != 0 || (next >= 0 && start != next)) contiguous = false;
                    if (k == 0) off = start;
                    size += len;
                    next = start + len;
                }
                list.Add(new LpPart { Name = Bs.Clean(t, p, 36), Extents = count, Contiguous = contiguous, Offset = off, Size = size });
            }
            return Tuple.Create(devSize, list);
        }
    }
}
