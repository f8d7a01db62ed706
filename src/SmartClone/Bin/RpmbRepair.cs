using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SmartClone.Bin
{
public sealed class RpmbResult
{
    public string OutPath;
    public List<string> Cleared = new List<string>();
}

/// <summary>
/// Clear OP-TEE's RPMB counter from a copy of the dump.
///
/// OP-TEE derives its RPMB key from the chip's eMMC CID and keeps its state in secure storage.
/// A cloned eMMC has the SOURCE board's CID, so the old state no longer matches and OP-TEE
/// refuses to come up. Erasing that partition lets it start over with the new chip.
/// Every byte OUTSIDE the cleared partitions is untouched, and the original dump is never changed.
/// </summary>
public static class RpmbRepair
{
    /// <summary>
    /// The pattern must match the whole name, case-insensitively, so "tos" or "tee1" match but
    /// "tools" does not.
    /// </summary>
    static readonly Regex OpteeRe = new Regex(@"^(optee.*|tee|teeos|teecfg|tos|tee_[ab]|tee[12])$",
                                              RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Is this partition the OP-TEE trusted storage?</summary>
    public static bool IsOptee(string name)
    {
        // A null or blank name is never OP-TEE.
        name = (name ?? "").Trim();
        // Also catches names that only contain "optee" somewhere, such as "boot_optee".
        return name.Length > 0 && (OpteeRe.IsMatch(name)
            || name.ToLowerInvariant().Contains("optee"));
    }

    /// <summary>The OP-TEE partitions in a dump (filesystem is irrelevant - it is partition RAW data).</summary>
    public static List<BsPart> Find(EmmcImage img)
    {
        return img.Partitions.Where(p => IsOptee(p.Name)).ToList();
    }

    /// <summary>Copies the dump to a new file and clears the supplied partitions in the copy.</summary>
    public static RpmbResult Repair(EmmcImage src, string outPath, IList<BsPart> parts,
                                    Action<string> say, Action<long, long> progress, Func<bool> cancel)
    {
        // Fails before any file is created.
        if (parts == null || parts.Count == 0)
        {
            throw new ImageError("No partition selected to clear.");
        }

        if (say == null)
        {
            say = _ => { };
        }
        string full = Path.GetFullPath(outPath);
        foreach (string f in src.Files)
        {
            // Every piece of a split dump is checked, case-insensitively. So a name that differs
            // only in case from a piece is refused even where the file system would keep them
            // apart.
            if (string.Equals(Path.GetFullPath(f), full, StringComparison.OrdinalIgnoreCase))
            {
                throw new ImageError("The repaired file must be a NEW file - choose a different name so "
                                     + "the original is never changed.");
            }
        }
        // Every partition is checked before copying, so nothing is written when any one of them is
        // cut off.
        foreach (BsPart p in parts)
        {
            // Never clear a partition the dump does not fully hold.
            if (p.Truncated || Math.Min(p.Size, Math.Max(0, src.FileSize - p.Offset)) <= 0)
            {
                throw new ImageError(p.Name + " is cut off in this dump (the dump is too short) - it can't be cleared.");
            }
        }

        say("Copying the dump to the new file...");
        CopyWhole(src, full, progress, cancel);

        // The copy is reopened as its own image. A size mismatch shows the copy ended short.
        EmmcImage img = new EmmcImage(full, null);
        if (img.FileSize != src.FileSize)
        {
            throw new ImageError("The new file did not copy completely.");
        }

        var r = new RpmbResult { OutPath = full };
        foreach (BsPart p in parts)
        {
            // If cancelled here, the partitions already cleared stay cleared in the new file.
            if (cancel != null && cancel())
            {
                throw new ImageError("Cancelled.");
            }
            say("Clearing " + p.Name + " (" + Bs.Human(p.Size) + ")...");
            img.Erase(p, progress, cancel);
            say("Checking " + p.Name + "...");
            // Reads back what Erase wrote, instead of trusting that it wrote.
            if (!AllZero(img, p, cancel))
            {
                throw new ImageError(p.Name + " did not read back as cleared.");
            }
            r.Cleared.Add(p.Name);
        }
        return r;
    }

    /// <summary>
    /// A byte copy of the source dump, only ever written to a path that is NOT the source.
    /// </summary>
    static void CopyWhole(EmmcImage src, string outPath, Action<long, long> progress, Func<bool> cancel)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outPath) ?? ".");
        long total = src.FileSize;
        long done = 0;
        byte[] buf = new byte[8 << 20];
        using (Stream inp = src.OpenData(false, true))
        using (var o = new FileStream(outPath, FileMode.Create, FileAccess.Write))
        {
            int n;
            while ((n = inp.Read(buf, 0, buf.Length)) > 0)
            {
                if (cancel != null && cancel())
                {
                    // The partial file is left on disk.
                    throw new ImageError("Cancelled - the new file is incomplete.");
                }
                o.Write(buf, 0, n);
                done += n;
                if (progress != null)
                {
                    progress(done, total);
                }
            }
            o.Flush();
        }
    }

    /// <summary>Every byte of the data actually captured in this dump for that partition is zero.</summary>
    static bool AllZero(EmmcImage img, BsPart p, Func<bool> cancel)
    {
        // Only the bytes the dump holds are checked. With FileSize 100 MiB, Offset 99 MiB and Size
        // 4 MiB, n is 1 MiB.
        long n = Math.Min(p.Size, Math.Max(0, img.FileSize - p.Offset));
        long done = 0;
        while (done < n)
        {
            if (cancel != null && cancel())
            {
                throw new ImageError("Cancelled.");
            }
            int take = (int)Math.Min(8L << 20, n - done);
            byte[] b = img.Read(p.Offset + done, take);
            if (b.Length == 0)
            {
                break;
            }
            for (int i = 0; i < b.Length; i++)
            {
                if (b[i] != 0)
                {
                    return false;
                }
            }
            done += b.Length;
        }
        // An empty read ends the loop early, and that counts as not cleared.
        return done == n;
    }
}
}
