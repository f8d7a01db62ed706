using System;
using System.Collections.Generic;
using Rom = SmartClone.Firmware.FwLock;

namespace SmartClone.Hex;

/// <summary>One differing/extra region.</summary>
public class DiffRegion
{
    public long A, B;            // [A,B) in image
    public long Length => B - A;
    public string Kind;          // "diff" | "extra_a" | "extra_b"
}

/// <summary>
/// Result of a binary-image comparison: both images are streamed in large chunks and the
/// changed ranges are collected as a capped region list, plus byte counts and the identical percentage.
/// </summary>
public class CompareResult
{
    public long LenA, LenB;
    public bool Truncated, Cancelled;            // region list hit cap / user stopped
    public long DiffBytes, ExtraBytes;
    public double IdenticalPct;
    public List<DiffRegion> Regions = new List<DiffRegion>();
    /// <summary>
    /// Stays -1 when the common prefix is identical.
    /// </summary>
    public long FirstDiff = -1;
}

public static class HexCompare
{
    public const int MaxRegions = 200_000;   // beyond this we stop adding but still count bytes

    /// <summary>Compare A vs B. progress(offset,total) + cancelled() for cooperative UI.</summary>
    public static CompareResult Scan(IByteSource a, IByteSource b,
        Action<long, long, int> progress, Func<bool> cancelled)
    {
        var res = new CompareResult { LenA = a.Length, LenB = b.Length };
        // Byte comparison covers only the shared length; the longer image's tail is reported
        // separately as extra.
        long n = Math.Min(a.Length, b.Length);
        const int CH = 4 * 1024 * 1024;
        var ba = new byte[CH]; var bb = new byte[CH];
        long start = -1; // open diff start
        long pos = 0;
        while (pos < n)
        {
            if (cancelled != null && cancelled()) { res.Cancelled = true; break; }
            int len = (int)Math.Min(CH, n - pos);
            a.Read(pos, ba, len); b.Read(pos, bb, len);
            for (int i = 0; i < len; i++)
            {
                bool diff = ba[i] != bb[i];
                if (diff)
                {
                    res.DiffBytes++;
                    if (res.FirstDiff < 0) res.FirstDiff = pos + i;
                    // A region opens at the first differing byte and closes at the next equal
                    // byte, so each region is a maximal run of differences.
                    if (start < 0) start = pos + i;
                }
                else if (start >= 0)
                {
                    // Past MaxRegions regions are dropped, but DiffBytes still counts every
                    // differing byte, so IdenticalPct stays exact.
                    if (res.Regions.Count < MaxRegions)
                        res.Regions.Add(new DiffRegion { A = start, B = pos + i, Kind = "diff" });
                    else res.Truncated = true;
                    start = -1;
                }
            }
            pos += len;
            if (progress != null) progress(pos, n, res.Regions.Count);
        }
        // A run still open at the end of the common range is closed at n; after cancellation it is
        // dropped.
        if (start >= 0 && !res.Cancelled) res.Regions.Add(new DiffRegion { A = start, B = n, Kind = "diff" });

        // size delta = "extra" tail
        if (a.Length != b.Length)
        {
            res.ExtraBytes = Math.Abs(a.Length - b.Length);
            // The extra region starts at n, after every diff region, so the list stays sorted by
            // offset.
            res.Regions.Add(new DiffRegion
            {
                A = n, B = Math.Max(a.Length, b.Length),
                Kind = a.Length > b.Length ? "extra_a" : "extra_b"
            });
        }
        long tot = Math.Max(a.Length, b.Length);
        // Example: A of 100 bytes, B of 120 bytes, 5 differing: (120 − 5 − 20) × 100 / 120 ≈ 79.2
        // %. Two empty images count as 100 %.
        res.IdenticalPct = tot > 0 ? (tot - res.DiffBytes - res.ExtraBytes) * 100.0 / tot : 100;
        return res;
    }

    /// <summary>Index of the region containing offset, or -1. Regions are sorted non-overlapping.</summary>
    public static int RegionAt(List<DiffRegion> regs, long off)
    {
        // Lower-bound search for the first region ending after off; it may start after off. With
        // [10,20) and [30,40), off 25 gives index 1.
        int lo = 0, hi = regs.Count - 1, ans = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (regs[mid].B > off) { ans = mid; hi = mid - 1; } else lo = mid + 1;
        }
        return ans;
    }

    public static bool IsDiff(List<DiffRegion> regs, long off)
    {
        int i = RegionAt(regs, off);
        // The A check rejects the case where RegionAt returned the next region after a gap.
        return i >= 0 && regs[i].A <= off && off < regs[i].B;
    }
}
