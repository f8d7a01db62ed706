using System.Net;
using System.Text.RegularExpressions;
using SmartClone.Hex;
using SmartClone.Security;

namespace SmartClone.App;

/// <summary>
/// Check for a newer SmartClone install and download it. The manifest is plain JSON so the
/// signature is over bytes we control, not a .NET serializer's output.
///
/// The manifest decides what a customer runs as administrator, so anyone able to rewrite it
/// must not get code running: the installer is checked against the manifest's own SHA-256,
/// and the manifest itself is checked against the key compiled into this program (never a
/// key carried in the payload). A build with no compiled key degrades to the hash check alone.
/// </summary>
public static class Updater
{
    private const int MaxManifestBytes = 65536;
    private const long MaxSetupBytes = 419430400L;
    private const string UpdatePublicKey = "BXrr/HjIVr7uCYC1+rT4JC99d/Ye1x79ysonJmaEbg8=";

    public class Info
    {
        public bool Newer;
        public string Version = "";
        public string Build = "";
        public string Notes = "";
        public string SetupUrl = "";
        public string Sha256 = "";
        public string Sig = "";
        public string Problem = "";   // set when the manifest is malformed/unsafe
        public bool Critical;         // the manifest marks the update as required
        public bool Available => Newer && Problem.Length == 0;
        public string Latest => Version;
        public string LatestBuild => Build;
        public string Url => SetupUrl;
    }

    // Bounds that make a rewritten manifest unable to do more than be refused: none of
    // these fields has any business being longer than this.
    private static readonly Regex VersionRx = new(@"^\d{1,4}(\.\d{1,4}){0,3}$");
    private static readonly Regex BuildRx = new(@"^\d{0,12}$");
    private static readonly Regex HashRx = new(@"^[0-9a-fA-F]{64}$");

    /// <summary>Refuse a manifest whose payload doesn't add up.</summary>
    private static void Vet(Info info)
    {
        var v = info.Version.Split(' ')[0];
        if (!VersionRx.IsMatch(v) || !BuildRx.IsMatch(info.Build))
        { info.Problem = "the update file is malformed"; return; }

        if (info.SetupUrl.Length > 0)
        {
            // Never follow a link to an insecure location; the content itself is
            // authenticated by the checksum.
            if (!Uri.TryCreate(info.SetupUrl, UriKind.Absolute, out var u)
                || u.Scheme != Uri.UriSchemeHttps)
            { info.Problem = "the installer link is not a secure https link"; return; }

            if (!HashRx.IsMatch(info.Sha256))
            { info.Problem = "the update file has no installer checksum"; return; }
        }

        if (UpdatePublicKey.Length > 0
            && !UpdateSig.Valid(UpdatePublicKey, info.Version,
                        info.Build, info.SetupUrl, info.Sha256, info.Sig))
            info.Problem = "the update file is not signed by BRASALIA";
    }

    /// <summary>"2.0.3-beta" → [2,0,3]. Build numbers break ties.</summary>
    private static int[] V(string s)
    {
        var parts = (s ?? "0").Split('.');
        var v = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            var digits = new System.Text.StringBuilder();
            foreach (var ch in parts[i]) if (char.IsDigit(ch)) digits.Append(ch);
            v[i] = int.TryParse(digits.ToString(), out int n) ? n : 0;
        }
        return v;
    }

    private static bool IsNewer(string rv, string rb, string cv, string cb)
    {
        var a = V(rv); var b = V(cv);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return long.TryParse(rb, out long cn) && long.TryParse(cb, out long on) && cn > on;
    }

    private static string S(Dictionary<string, object?> d, string k)
        => d != null && d.TryGetValue(k, out var v) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "" : "";

    /// <summary>Blocking — the caller owns the background thread. Null on any failure.</summary>
    public static Info? Check(string url, string curVersion, string curBuild)
    {
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            req.UserAgent = "SmartClone/" + curVersion;
            req.AllowAutoRedirect = false;
            using var resp = (HttpWebResponse)req.GetResponse();
            using var stream = resp.GetResponseStream();
            var body = new MemoryStream();
            var buf = new byte[8192]; int n;
            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
            {
                body.Write(buf, 0, n);
                if (body.Length > MaxManifestBytes) return null;
            }
            var d = MiniJson.Parse(System.Text.Encoding.UTF8.GetString(body.ToArray())) as Dictionary<string, object?>;
            if (d == null) return null;
            var info = new Info
            {
                Version = S(d, "version").Trim(),
                Build = S(d, "build").Trim(),
                Notes = S(d, "notes"),
                SetupUrl = S(d, "setup_url").Trim(),
                Sha256 = S(d, "setup_sha256").Trim(),
                Sig = S(d, "sig").Trim(),
                Critical = S(d, "critical") == "True",
            };
            if (info.Notes.Length > 2000) info.Notes = info.Notes[..2000];
            info.Newer = IsNewer(info.Version, info.Build, curVersion, curBuild);
            if (info.Newer) Vet(info);
            return info;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Download the installer to Downloads, verify it and hand back its path.</summary>
    public static string DownloadSetup(Info info, Action<long, long>? progress)
    {
        Vet(info);
        if (info.Problem.Length > 0) throw new IOException(info.Problem);

        var dlDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (!System.IO.Directory.Exists(dlDir)) dlDir = System.IO.Path.GetTempPath();
        var dest = System.IO.Path.Combine(dlDir,
            "SmartClone_Setup_" + info.Version.Split(' ')[0] + ".exe");

        // Download to a private temp name, then verify, then rename — so a half-
        // downloaded or tampered installer can never be left at the final path
        // for the user (or the auto-updater) to run.
        var tmp = dest + "." + Guid.NewGuid().ToString("N") + ".part";

        var req = (HttpWebRequest)WebRequest.Create(info.SetupUrl);
        req.Timeout = 30000;
        req.AllowAutoRedirect = false;   // integrity: never follow off the signed manifest's URL
        try
        {
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var fs = System.IO.File.Create(tmp))
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new IOException("the update server answered " + (int)resp.StatusCode);
                long total = resp.ContentLength, so = 0;
                if (total > MaxSetupBytes)
                    throw new IOException("the installer is unexpectedly large");
                var buf = new byte[MaxManifestBytes]; int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n); so += n;
                    if (so > MaxSetupBytes)
                        throw new IOException("the installer is unexpectedly large");
                    progress?.Invoke(so, total);
                }
            }

            // 1) Integrity: the bytes on disk must match the checksum the signed manifest promises.
            if (!string.Equals(Integrity.Sha256File(tmp), info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("the downloaded installer is damaged or was changed (checksum mismatch)");

            Authenticode.IsTrusted(tmp, out var trustDetail);
            if (!string.IsNullOrEmpty(BrasaliaPublicKey.AuthenticodeThumbprint)
                && !Authenticode.SignedBy(tmp, BrasaliaPublicKey.AuthenticodeThumbprint))
                throw new IOException("the installer is not signed by " + BrasaliaPublicKey.Company);

            if (System.IO.File.Exists(dest)) System.IO.File.Delete(dest);
            System.IO.File.Move(tmp, dest);
            return dest;
        }
        finally
        {
            try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { /* best effort */ }
        }
    }
}
