/*
 * Matches the partitions of two backup images by name, hashes each pair with SHA-256 and copies
 * the chosen slots from the old image into the new one. ParseNames turns the user's text into
 * lowercase names, Match builds one CertRow per slot, Compare fills each row's Status and
 * OldBlank, and Copy writes the ticked rows. Check is the gate that both Compare and Copy run
 * first, and Hash is used for comparing, for the blank test and for read-back. Rows are shared
 * state: Compare and Copy both write into their Status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SmartClone.Bin
{
    // ========================================================================
    //  match two NEW style backups by partition NAME and copy a few partitions
    //  from the old one into the new one.
    //  that is why this matches by NAME, never by position.
    // ========================================================================
    public sealed class CertRow
    {
        /// <summary>
        /// The key from Keyed: the partition name, or "name #2", "name #3" for later repeats of the
        /// same name.
        /// </summary>
        public string Name;     // the name it is matched by
        public BsPart Old;      // null if not in the old backup
        public BsPart New;      // null if not in the new backup
        public bool IsCert;     // one of the names that were asked
        /// <summary>
        /// Set only by Compare.
        /// </summary>
        public bool OldBlank;   // all 0x00 / 0xFF. copying that wipes the new one
        /// <summary>
        /// Empty until Compare or Copy sets it.
        /// </summary>
        public string Status = "";
    }

    public sealed class CertCopyResult
    {
        public string BackupDir;
        public List<string> Copied = new List<string>();
    }

    public static class CertCopy
    {
        public const string DefaultNames = "tvcertificate, perm";
        /// <summary>
        /// 64 * 1024 * 1024 = 67,108,864 bytes.
        /// </summary>
        public const long CompareLimit = 64L * 1024 * 1024;   // 64 MB

        /// <summary>
        /// Example: "TvCertificate, perm;perm" gives ["tvcertificate", "perm"]. Names are
        /// lowercased because Match compares them against lowercased partition names.
        /// </summary>
        public static List<string> ParseNames(string text)
        {
            // separated with commas, spaces or lines
            return (text ?? "").Split(new[] { ',', ';', ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0)
                .Distinct().ToList();
        }

        // the name with the order added when the name is in the image more than once
        // (the first one is the first one) - so the two halves of a LUA name do not
        // count as one slot.
        static List<KeyValuePair<string, BsPart>> Keyed(EmmcImage img)
        {
            // Case-insensitive, so "LUA" and "lua" share one count.
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var o = new List<KeyValuePair<string, BsPart>>();
            foreach (var p in img.Partitions)
            {
                seen.TryGetValue(p.Name, out var n);
                // Example: partitions lua, boot, lua give the keys "lua", "boot", "lua #2".
                seen[p.Name] = ++n;
                o.Add(new KeyValuePair<string, BsPart>(n == 1 ? p.Name : p.Name + " #" + n, p));
            }
            return o;
        }

        public static List<CertRow> Match(EmmcImage oldImg, EmmcImage newImg, ICollection<string> certNames)
        {
            // Old slots are keyed the same way, so "lua #2" in the new image meets "lua #2" in the
            // old one.
            var olds = Keyed(oldImg);
            var lookup = new Dictionary<string, BsPart>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in olds) lookup[kv.Key] = kv.Value;

            var rows = new List<CertRow>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Keyed(newImg))
            {
                used.Add(kv.Key);
                // o stays null when the old image has no slot with this key.
                lookup.TryGetValue(kv.Key, out var o);
                // IsCert tests the plain partition name, not the key, so "lua #2" is a cert row
                // too when "lua" was asked for.
                rows.Add(new CertRow
                {
                    Name = kv.Key, Old = o, New = kv.Value,
                    IsCert = certNames.Contains(kv.Value.Name.ToLowerInvariant()),
                });
            }
            // a certificate name that the new one does not have at all
            foreach (var kv in olds)
                if (!used.Contains(kv.Key) && certNames.Contains(kv.Value.Name.ToLowerInvariant()))
                {
                    used.Add(kv.Key);
                    rows.Add(new CertRow { Name = kv.Key, Old = kv.Value, New = null, IsCert = true });
                }
            // OrderBy is stable, so cert rows come first and each group keeps the new image's
            // order.
            return rows.OrderBy(r => r.IsCert ? 0 : 1).ToList();
        }

        // why this slot cannot be copied (null = it can)
        public static string Check(CertRow r)
        {
            // The first failing test wins: a missing slot is reported before truncation, and
            // truncation before a size mismatch.
            if (r.Old == null) return "not in the old backup";
            if (r.New == null) return "not in the new backup";
            if (r.Old.Truncated) return "cut off in the old backup (the dump is too short)";
            if (r.New.Truncated) return "cut off in the new backup (the dump is too short)";
            if (r.Old.Size != r.New.Size)
                return "size differs (old " + Bs.Human(r.Old.Size) + ", new " + Bs.Human(r.New.Size) +
                       ") - not the same model / layout";
            return null;
        }

        // sha256 of one slot, and whether it is only 0x00 or only 0xFF in it
        public static byte[] Hash(EmmcImage img, BsPart p, Func<bool> cancel, out bool blank)
        {
            // Only the bytes really in the file are read. Example: a 4 MB slot whose offset is 1
            // MB before the end of the file reads 1 MB, and an offset past the end gives n = 0.
            long n = Math.Min(p.Size, Math.Max(0, img.FileSize - p.Offset));
            bool allZero = true, allFf = true;
            using (var sha = SHA256.Create())
            using (var s = img.OpenData(false, true))       // never write to the source
            {
                s.Position = p.Offset;
                // Up to 8 MiB, and at least 1 byte so the buffer can still be allocated when n is
                // 0.
                var buf = new byte[(int)Math.Min(8L << 20, Math.Max(1, n))];
                long done = 0;
                while (done < n)
                {
                    if (cancel != null && cancel()) throw new ImageError("Cancelled.");
                    int got = s.Read(buf, 0, (int)Math.Min(buf.Length, n - done));
                    // A short read ends the loop early, and the hash then covers fewer than n
                    // bytes.
                    if (got <= 0) break;
                    // The scan stops once both flags are false, but hashing still covers every
                    // byte.
                    for (int i = 0; i < got && (allZero || allFf); i++)
                    {
                        if (buf[i] != 0) allZero = false;
                        if (buf[i] != 0xFF) allFf = false;
                    }
                    sha.TransformBlock(buf, 0, got, null, 0);
                    done += got;
                }
                // With n = 0 this is the hash of empty input, and blank comes out true because
                // both flags start true.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                blank = allZero || allFf;
                return sha.Hash;
            }
        }

        public static void Compare(EmmcImage oldImg, EmmcImage newImg,
                                   IEnumerable<CertRow> rows, long limit, Func<bool> cancel)
        {
            foreach (var r in rows)
            {
                var no = Check(r);
                if (no != null) { r.Status = no; continue; }

                // Same-size slots above the limit are not hashed, to save time.
                if (r.Old.Size > limit)
                {
                    r.Status = "same size - not compared (" + Bs.Human(r.Old.Size) + ")";
                    continue;
                }
                bool oldBlank, newBlank;
                var oh = Hash(oldImg, r.Old, cancel, out oldBlank);
                var nh = Hash(newImg, r.New, cancel, out newBlank);
                r.OldBlank = oldBlank;

                // A blank old slot is reported before equality, so two equal empty slots still
                // read as "empty".
                if (oldBlank) r.Status = "OLD BACKUP IS EMPTY here - nothing to restore";
                else if (oh.SequenceEqual(nh)) r.Status = "same - already matches the old backup";
                else r.Status = newBlank ? "new is EMPTY - copy from old" : "different - copy from old";
            }
        }

        public static CertCopyResult Copy(EmmcImage oldImg, EmmcImage newImg, IList<CertRow> rows,
                                          string backupDir, Action<string> say,
                                          Action<long, long> progress, Func<bool> cancel)
        {
            // Copying an image onto itself would have the same file read and written at once.
            if (Path.GetFullPath(oldImg.Path).Equals(Path.GetFullPath(newImg.Path),
                                                     StringComparison.OrdinalIgnoreCase))
                throw new ImageError("The old and the new backup are the same file.");
            if (!newImg.Writable) throw new ImageError("The new backup file is read-only.");

            // Every row is checked before any file is written, so one bad row stops the whole
            // copy.
            foreach (var r in rows)
            {
                var no = Check(r);
                if (no != null) throw new ImageError(r.Name + ": " + no + ".\nUntick it and try again.");
            }
            Directory.CreateDirectory(backupDir);
            var res = new CertCopyResult { BackupDir = backupDir };

            // ALL of the old ones are checked before the first byte of the new one is written
            foreach (var r in rows)
            {
                say("Checking " + r.Name + " in the old backup...");
                bool blank;
                // Only the blank flag is used here. All rows pass this test before the first write
                // into the new image.
                Hash(oldImg, r.Old, cancel, out blank);
                if (blank) throw new ImageError(r.Name + " is EMPTY (all 0x00 / 0xFF) in the old backup - " +
                    "copying it would wipe the new one.\nUntick it.");
            }

            foreach (var r in rows)
            {
                string safe = Bs.Safe(r.Name);
                // Bs.Safe turns the row name into a file name, so "lua #2" gives its own pair of
                // files.
                string backupFile = Path.Combine(backupDir, safe + ".new-before.img");
                string fromOld = Path.Combine(backupDir, safe + ".from-old.img");

                say("Saving " + r.Name + " of the new backup...");
                // The new image's current slot is saved first, so it still exists on disk if a
                // later step fails.
                newImg.Extract(r.New, backupFile, progress, cancel);

                say("Reading " + r.Name + " from the old backup...");
                oldImg.Extract(r.Old, fromOld, progress, cancel);

                say("Writing " + r.Name + " into the new backup...");
                // The slot is written from the extracted file, not straight from the old image.
                newImg.Replace(r.New, fromOld, false, null, progress, cancel);

                say("Checking " + r.Name + "...");
                bool b1, b2;
                // Both slots are hashed again to confirm that the written bytes equal the old
                // ones.
                var h1 = Hash(oldImg, r.Old, cancel, out b1);
                var h2 = Hash(newImg, r.New, cancel, out b2);
                // On a mismatch the exception ends the loop, and rows that were already written
                // stay written in the new image.
                if (!h1.SequenceEqual(h2))
                    throw new ImageError(r.Name + " did not read back the same after writing.\n" +
                        "The new backup's original " + r.Name + " is saved in:\n" + backupFile);
                r.Status = "copied from old - verified";
                res.Copied.Add(r.Name);
            }
            return res;
        }
    }
}
