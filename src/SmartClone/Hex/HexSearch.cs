/*
 * Turns typed hex into a byte pattern with an optional wildcard mask and finds every match in an
 * IByteSource. ParseHexQuery returns a null mask when there is no wildcard, and FindAll then takes
 * its exact-match path.
 */
namespace SmartClone.Hex;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Hex search: "00 FF ?? 0A" patterns (wildcards) and "AA BB CC" / "AABBCC" hex strings.
/// Operates on an IByteSource, streaming in 1 MB chunks with overlap so matches never miss boundaries.
/// </summary>
public static class HexSearch
{
    public static byte[] ParseHexQuery(string s, out byte[] mask)
    {
        var toks = new List<string>(s.Replace(",", " ").Split(new[] { ' ', '\t' },
            StringSplitOptions.RemoveEmptyEntries));
        // A single unspaced token is split into pairs: "AABBCC" becomes AA BB CC, and "ABC"
        // becomes AB and C, which is read as 0x0C.
        if (toks.Count == 1 && toks[0].Length > 2 && toks[0].IndexOf('?') < 0)
        {
            string one = toks[0];
            toks.Clear();
            for (int i = 0; i < one.Length; i += 2) toks.Add(one.Substring(i, Math.Min(2, one.Length - i)));
        }
        var data = new List<byte>(); var m = new List<byte>(); bool any = false;
        foreach (var t in toks)
        {
            if (t == "??" || t == "?")
            {
                // A wildcard stores 0 with mask 0, and a literal byte gets mask 0xFF.
                data.Add(0); m.Add(0); any = true;
            }
            else
            {
                data.Add(Convert.ToByte(t, 16)); m.Add(0xFF);
            }
        }
        mask = any ? m.ToArray() : null;
        return data.ToArray();
    }

    /// <summary>Parse loosely: keep only hex digit characters, pair them into bytes.</summary>
    public static byte[] ParseHexLoose(string s)
    {
        var sb = new StringBuilder();
        // Non-hex characters are skipped and an odd trailing digit is dropped: "AB-C" gives the
        // single byte 0xAB.
        foreach (char c in s) if (Uri.IsHexDigit(c)) sb.Append(c);
        int n = sb.Length / 2;
        var r = new byte[n];
        for (int i = 0; i < n; i++) r[i] = Convert.ToByte(sb.ToString(2 * i, 2), 16);
        return r;
    }

    /// <summary>Find all match offsets (streaming, with overlap).</summary>
    public static List<long> FindAll(IByteSource src, byte[] q, byte[] mask, int limit,
        Func<bool> cancelled, Action<long, long> progress)
    {
        var hits = new List<long>();
        if (q == null || q.Length == 0) return hits;
        int chunk = 1 << 20, overlap = q.Length - 1;
        var buf = new byte[chunk + overlap];
        var rd = new byte[chunk];
        long len = src.Length, pos = 0; int carry = 0;
        while (pos < len && hits.Count < limit)
        {
            if (cancelled != null && cancelled()) break;
            int n = src.Read(pos, rd, chunk);
            if (n <= 0) break;
            Buffer.BlockCopy(rd, 0, buf, carry, n);
            int avail = carry + n;
            // The buffer begins with the carried bytes, so index 0 maps back to pos - carry in the
            // source.
            long baseOff = pos - carry;
            // This is the last start index whose whole pattern fits. For a 4-byte query, the 3
            // trailing bytes move to the front and their start positions are tested only then, so
            // no hit is found twice.
            int end = avail - q.Length;
            if (mask == null)
            {
                byte f = q[0];
                for (int i = 0; i <= end; i++)
                {
                    // Jumps to the next copy of the first byte and then checks the rest; after a
                    // failed candidate, i++ resumes the search one past it.
                    i = Array.IndexOf(buf, f, i, end - i + 1);
                    if (i < 0) break;
                    int j = 1;
                    while (j < q.Length && buf[i + j] == q[j]) j++;
                    if (j == q.Length) { hits.Add(baseOff + i); if (hits.Count >= limit) break; }
                }
            }
            else
            {
                for (int i = 0; i <= end && hits.Count < limit; i++)
                {
                    int j = 0;
                    while (j < q.Length && (mask[j] == 0 || buf[i + j] == q[j])) j++;
                    if (j == q.Length) hits.Add(baseOff + i);
                }
            }
            pos += n;
            carry = Math.Min(overlap, avail);
            Buffer.BlockCopy(buf, avail - carry, buf, 0, carry);
            if (progress != null) progress(pos, len);
        }
        return hits;
    }
}
