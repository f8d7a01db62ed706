/*
 * Fetches a zipped flashing engine from the first of several URLs that succeeds and streams it
 * into a uniquely named temp file while reporting progress. It checks the file's SHA-256 and then
 * unpacks it into a staging folder beside the local engine directory. Only after the staging copy
 * holds the expected CLI executable is the old directory removed and the staging folder renamed
 * into place. The temp zip is deleted on success and on failure.
 */
using System.IO.Compression;
using System.Net.Http;
#pragma warning disable CA1416

namespace SmartClone.Firmware;

/// <summary>
/// Downloads and "installs" the flashing engine the first time it's needed.
/// The package is checked against an expected SHA-256 before it is unpacked.
/// </summary>
public static class EngineDownloader
{
    /// <summary>
    /// Tries each URL in order and returns the CLI path from the first install that completes. Each
    /// failure is kept, so when all fail the last error is rethrown, and an empty array yields
    /// InvalidOperationException.
    /// </summary>
    public static async Task<string> InstallAsync(string[] urls, string sha256, IProgress<long[]>? progress)
    {
        Exception? last = null;
        foreach (var u in urls)
        {
            try { return await InstallAsync(u, sha256, progress).ConfigureAwait(false); }
            catch (Exception e) { last = e; }
        }
        throw last ?? new InvalidOperationException("No engine download configured.");
    }
    static async Task<string> InstallAsync(string url, string sha256, IProgress<long[]>? progress)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "brasalia_engine_" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("SmartClone/1.0");
                using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    // Zero when the server sends no Content-Length, so progress reports then carry
                    // a total of 0, meaning unknown.
                    long total = resp.Content.Headers.ContentLength ?? 0;
                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = File.Create(tmp))
                    {
                        byte[] buf = new byte[80 * 1024];
                        long got = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n).ConfigureAwait(false);
                            got += n;
                            // Each report is a new two-element array of bytes so far and total;
                            // e.g. after three full 80 KB reads of a 1,000,000-byte file it is
                            // {245760, 1000000}.
                            progress?.Report(new[] { got, total });
                        }
                    }
                }
            }
            // Verify before extracting — don't unpack unverified bytes.
            string got256;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(tmp))
                got256 = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            // An empty expected hash skips the comparison entirely; otherwise case is ignored, so
            // upper-case hex still matches.
            if (!string.IsNullOrEmpty(sha256) &&
                !string.Equals(got256, sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("the downloaded engine is damaged (checksum mismatch) — try again");

            string dir = Stm32Flasher.LocalEngineDir;
            string stage = dir + ".new";
            // Clears a staging folder left by an earlier failed run, because extraction fails if a
            // target file already exists.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            ZipFile.ExtractToDirectory(tmp, stage);
            if (!File.Exists(Path.Combine(stage, "bin", "STM32_Programmer_CLI.exe")))
                throw new IOException("the engine package doesn't contain STM32_Programmer_CLI.exe");
            // Swap in one rename so an aborted install never leaves a half-written engine behind.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.Move(stage, dir);
            return Stm32Flasher.LocalCli;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }
}
