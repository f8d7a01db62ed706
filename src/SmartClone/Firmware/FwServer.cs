/*
 * Defines the container format for published firmware and the client that fetches it. A firmware
 * file is a 64-byte header (magic, format number, body length, body CRC-32, a key-seeded CRC-32
 * tag, packed version, build id and header CRC) followed by the raw body. FwLock.Inspect checks
 * these fields in a fixed order and returns the body with derived name fields, and
 * ExtractBodyToTemp writes that body out for a flash engine. FwServer shares one HttpClient across
 * size probes, downloads and small text fetches, tries URLs in order, and drops downloads that
 * lack the magic bytes. SignatureOk checks a detached Ed25519 signature over the file's hash.
 */
using System.Net.Http;
namespace SmartClone.Firmware;
/// <summary>
/// Parsed firmware file.
/// </summary>
public class FwInfo
{
    /// <summary>
    /// Payload only, with the 64-byte header stripped.
    /// </summary>
    public byte[] Body;
    /// <summary>
    /// Major version in the upper 16 bits, minor in the lower 16.
    /// </summary>
    public uint AppVer;
    public string AppVerStr;
    public string Name;
    /// <summary>
    /// Up to 16 UTF-8 bytes from the header, with trailing zero padding removed.
    /// </summary>
    public string BuildId;
}

public class FwLockException : Exception { public FwLockException(string m) : base(m) { } }

public static class FwLock
{
    static readonly byte[] MAGIC = System.Text.Encoding.ASCII.GetBytes("EDIOSMLK");
    static readonly byte[] SECRET_KEY = new byte[] {
        0x40,0x74,0x68,0x6F,0x2F,0x7F,0x3B,0xC3,0xA7,0xD3,0xAA,0xE8,0xC7,0xB3,0xE1,0x0F };
    const int HDR_SIZE = 64, FMT_VER = 1;
    static uint[] MakeTable()
    {
        var t = new uint[256];
        // Builds the standard reflected CRC-32 table for polynomial 0xEDB88320, the one used by
        // zip.
        for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[i] = c; }
        return t;
    }
    static readonly uint[] CrcTable = MakeTable();
    /// <summary>
    /// The seed is un-inverted first, so a CRC can be continued: Crc32(b, 0, 10, Crc32(a, 0, 5))
    /// equals the CRC of a[0..5] followed by b[0..10]. Seed 0 gives the ordinary CRC-32, and len 0
    /// returns the seed unchanged.
    /// </summary>
    public static uint Crc32(byte[] b, int off, int len, uint seed = 0)
    {
        uint c = seed ^ 0xFFFFFFFFu;
        for (int i = off; i < off + len; i++) c = CrcTable[(int)((c ^ b[i]) & 0xFF)] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
    /// <summary>Reads and verifies a firmware file. Throws FwLockException if it isn't a genuine SmartClone file.</summary>
    public static FwInfo Inspect(string path)
    {
        byte[] file;
        try { file = File.ReadAllBytes(path); }
        catch (Exception e) { throw new FwLockException("Could not read the file: " + e.Message); }
        if (file.Length < HDR_SIZE)
            throw new FwLockException("Not BRASALIA firmware — use this screen's Download button, not your own .bin (to edit a dump, use Bin Lab).");
        for (int i = 0; i < 8; i++) if (file[i] != MAGIC[i])
            throw new FwLockException("Not BRASALIA firmware — use this screen's Download button, not your own .bin (to edit a dump, use Bin Lab).");
        // Header layout as BitConverter reads it on a little-endian machine: bytes 0–7 magic, 8–9
        // format, 12–15 body length, 16–19 body CRC, 20–23 tag, 24–27 version, 28–43 build id,
        // 60–63 CRC over bytes 0–59.
        ushort fmt = BitConverter.ToUInt16(file, 8);
        uint bodyLen = BitConverter.ToUInt32(file, 12), bodyCrc = BitConverter.ToUInt32(file, 16),
             keyTag = BitConverter.ToUInt32(file, 20), appVer = BitConverter.ToUInt32(file, 24),
             hdrCrc = BitConverter.ToUInt32(file, 60);
        // The header CRC is checked before the format number is trusted, so a damaged header
        // reports damage rather than an unsupported version.
        if (Crc32(file, 0, 60) != hdrCrc)                                             throw new FwLockException("Firmware label is damaged.");
        if (fmt != FMT_VER)                                                           throw new FwLockException("Firmware label version not supported by this app.");
        // The body must be exactly the stated length; both extra trailing bytes and truncation
        // fail here.
        int bodyLenInt = file.Length - HDR_SIZE;
        if (bodyLenInt != bodyLen)                                                    throw new FwLockException("Firmware file is incomplete or damaged.");
        if (Crc32(file, HDR_SIZE, bodyLenInt) != bodyCrc)                             throw new FwLockException("Firmware file is corrupt (checksum failed).");
        // The tag is the body's CRC continued from the key's CRC, i.e. the CRC-32 of the key bytes
        // followed by the body bytes, so it differs from the plain body CRC checked above.
        if (Crc32(file, HDR_SIZE, bodyLenInt, Crc32(SECRET_KEY, 0, SECRET_KEY.Length)) != keyTag)
            throw new FwLockException("Wrong key — this firmware is not authorized for this tool.");
        var body = new byte[bodyLenInt];
        Buffer.BlockCopy(file, HDR_SIZE, body, 0, bodyLenInt);
        // Trims trailing zeros from the 16-byte build id field; an all-zero field gives an empty
        // string.
        int idLen = 16; while (idLen > 0 && file[28 + idLen - 1] == 0) idLen--;
        // E.g. appVer 0x00020005 gives major 2 and minor 5, so AppVerStr is "v2.5" and Name ends
        // in "V2_5.BIN".
        uint appMajor = (appVer >> 16) & 0xFFFF, appMinor = appVer & 0xFFFF;
        return new FwInfo {
            Body = body, AppVer = appVer, AppVerStr = "v" + appMajor + "." + appMinor,
            Name = "SMARTCLONE_V" + appMajor + "_" + appMinor + ".BIN",
            BuildId = System.Text.Encoding.UTF8.GetString(file, 28, idLen) };
    }
    /// <summary>Verifies the file and writes just the body to a temp file that a flash engine can read.</summary>
    public static string ExtractBodyToTemp(string path, out FwInfo info)
    {
        // Inspect runs first, so nothing is written for a file that fails any check; the returned
        // temp file is not deleted here.
        info = Inspect(path);
        string tmp = Path.Combine(Path.GetTempPath(), "brasalia_fwbody_" + Guid.NewGuid().ToString("N") + ".bin");
        try { File.WriteAllBytes(tmp, info.Body); }
        catch (Exception e) { throw new FwLockException("Could not prepare firmware for flashing: " + e.Message); }
        return tmp;
    }
}

/// <summary>Download an authentic firmware file from the publishing server.</summary>
public static class FwServer
{
    /// <summary>
    /// One client for every request in this class, each with a 60-second timeout.
    /// </summary>
    static readonly HttpClient Http = MakeClient();
    static HttpClient MakeClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("SmartClone/1.0");
        return c;
    }
    /// <summary>Returns the size from the first URL that answers; falls back to a 1‑byte range request when HEAD reports no length.</summary>
    public static async Task<long> CheckAsync(string[] urls)
    {
        Exception? last = null;
        foreach (var u in urls)
        {
            try { return await CheckAsync(u).ConfigureAwait(false); } catch (Exception e) { last = e; }
        }
        throw last ?? new InvalidOperationException("No firmware server configured.");
    }
    static async Task<long> CheckAsync(string url)
    {
        using (var req = new HttpRequestMessage(HttpMethod.Head, url))
        using (var resp = await Http.SendAsync(req).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            long len = resp.Content.Headers.ContentLength ?? 0;
            // A HEAD with no or zero Content-Length falls through to the ranged GET below, after
            // this response has been disposed.
            if (len > 0) return len;
        }
        return await SizeFromRangeAsync(url).ConfigureAwait(false);
    }
    static async Task<long> SizeFromRangeAsync(string url)
    {
        using (var req = new HttpRequestMessage(HttpMethod.Get, url))
        {
            // Requests only byte 0; a server that honours it replies with Content-Range "bytes
            // 0-0/N", whose N is the full size.
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
            using (var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentRange;
                if (total != null && total.HasLength && total.Length.HasValue) return total.Length.Value;
                // A server that ignores Range sends the whole body, so its Content-Length is the
                // size; headers-only completion means that body is not read. Returns 0 when
                // neither header gives a size.
                return resp.Content.Headers.ContentLength ?? 0;
            }
        }
    }
    /// <summary>Downloads the first URL that works into a temp file. The caller deletes it.</summary>
    public static async Task<string> DownloadAsync(string[] urls, IProgress<long[]>? progress)
    {
        Exception? last = null;
        foreach (var u in urls)
        {
            string? tmp = null;
            try
            {
                tmp = await DownloadAsync(u, progress).ConfigureAwait(false);
                // Rejects responses such as HTML error pages; the catch deletes that temp file
                // before the next URL is tried.
                if (!LooksLikeFirmware(tmp)) throw new InvalidDataException("Not a SmartClone firmware file");
                return tmp;
            }
            catch (Exception e) { last = e; if (tmp != null) { try { File.Delete(tmp); } catch { } } }
        }
        throw last ?? new InvalidOperationException("No firmware server configured.");
    }
    /// <summary>Verifies a detached signature against the file's own SHA‑256.</summary>
    public static bool SignatureOk(string path, string? sigB64)
    {
        try
        {
            // A missing signature counts as invalid, and any exception, such as bad base64 or an
            // unreadable file, becomes false.
            if (string.IsNullOrWhiteSpace(sigB64)) return false;
            string sha = SmartClone.Security.Pinned.Sha256Of(path);
            // The signed message is a fixed prefix and newline followed by the hash text from
            // Sha256Of, so the signer must produce exactly that string.
            byte[] msg = System.Text.Encoding.UTF8.GetBytes("brasalia-firmware-v1\n" + sha);
            // The public key is embedded; the signature text is trimmed and decoded as base64url.
            return SmartClone.Security.Ed25519.Verify(Convert.FromBase64String("mW284Fg2D1XrR4q9pdElgH95yqTVJTbdJD3U5WOYng0="), msg, SmartClone.Security.Ed25519.B64UrlDecode(sigB64.Trim()));
        }
        catch { return false; }
    }
    /// <summary>
    /// Fetches a short text such as a signature file: a declared length over 4 KB throws, and a
    /// body that still reads as more than 4096 characters comes back as an empty string, which
    /// SignatureOk rejects.
    /// </summary>
    internal static async Task<string?> GetSmallTextAsync(string url)
    {
        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            if ((resp.Content.Headers.ContentLength ?? 0) > 4 * 1024)
                throw new InvalidDataException("signature file too large");
            string t = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return t.Length > 4096 ? "" : t;
        }
    }
    static bool LooksLikeFirmware(string path)
    {
        // A published file starts with the EDIOSMLK header; an HTML error page does not.
        var head = new byte[8];
        using (var fs = File.OpenRead(path))
        {
            // Anything shorter than the 64-byte header cannot be firmware.
            if (fs.Length < 64) return false;
            if (fs.Read(head, 0, 8) != 8) return false;
        }
        // Only the magic is compared here; the CRC and key checks are in FwLock.Inspect.
        return System.Text.Encoding.ASCII.GetString(head) == "EDIOSMLK";
    }
    static async Task<string> DownloadAsync(string url, IProgress<long[]>? progress)
    {
        // A fresh name per attempt keeps separate downloads from overwriting each other.
        string tmp = Path.Combine(Path.GetTempPath(), "brasalia_fw_" + Guid.NewGuid().ToString("N") + ".bin");
        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? 0;
            using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var dst = File.Create(tmp))
            {
                byte[] buf = new byte[64 * 1024];
                long got = 0;
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n).ConfigureAwait(false);
                    got += n;
                    progress?.Report(new[] { got, total });
                }
                // With a known length, any mismatch is an error; without one, any amount is
                // accepted. It throws inside the using block, so the file is closed first.
                if (total > 0 && got != total) throw new IOException("Download incomplete (" + got + " of " + total + " bytes)");
            }
        }
        return tmp;
    }
}
