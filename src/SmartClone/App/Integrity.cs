using System.IO;
using System.Security.Cryptography;
using SmartClone.Hex;

namespace SmartClone.App;

/// <summary>
/// Application integrity. Detects a modified installation of the SmartClone program.
///
/// integrity.manifest lists every protected file with its SHA-256 and is signed with an
/// RSA private key -> integrity.sig. At startup we verify *with the PUBLIC key only*.
/// Any mismatch means the installation was tampered with.
///
/// A build with no bundled public key or manifest (e.g. a dev run before signing) cannot
/// be verified and is reported as skipped.
/// </summary>
public static class Integrity
{
    public class Result
    {
        public bool Skipped;          // no public key / no manifest bundled (dev build)
        public bool Ok = true;
        public string Reason = "";
        public List<string> BadFiles = new();
    }

    /// <summary>SHA-256 (hex, lowercase) of a file.</summary>
    public static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        // ComputeHash reads the stream in chunks, so large files are never loaded whole.
        // ToHexString gives uppercase, which is lowered here to the documented lowercase form.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Load an RSA PUBLIC key from PEM — either a SubjectPublicKeyInfo or a bare PKCS#1
    /// RSAPublicKey. Returns null on any parse problem (dev build).
    /// </summary>
    public static RSACryptoServiceProvider? LoadPem(string? pem)
    {
        if (string.IsNullOrEmpty(pem) || !pem.Contains("-----BEGIN")) return null;
        // Strip header/footer lines and any whitespace, leaving pure base64 -> DER.
        var sb = new System.Text.StringBuilder();
        foreach (var line in pem.Replace("\r", "").Split('\n'))
            if (!line.StartsWith("-----")) sb.Append(line.Trim());
        byte[] der;
        try { der = Convert.FromBase64String(sb.ToString()); }
        catch { return null; }

        int pos = 0;
        // Read a DER tag + length, leaving pos at the start of the content.
        int Expect(byte tag)
        {
            if (der[pos++] != tag) throw new FormatException("unexpected DER tag");
            // In the short form this byte is the length. In the long form bit 0x80 is set and the
            // low bits count the big-endian length bytes that follow, e.g. 0x82 0x01 0x0A gives
            // 266.
            int len = der[pos++];
            if ((len & 0x80) != 0)
            {
                int count = len & 0x7F;
                len = 0;
                for (int k = 0; k < count; k++) len = (len << 8) | der[pos++];
            }
            return len;
        }

        try
        {
            Expect(0x30);
            // A bare PKCS#1 key opens with an INTEGER, so a second SEQUENCE here marks the
            // SubjectPublicKeyInfo wrapper.
            if (der[pos] == 0x30)
            {
                // SubjectPublicKeyInfo: skip the AlgorithmIdentifier, open the BIT STRING
                // (and its unused-bits byte), then the RSAPublicKey SEQUENCE.
                int algLen = Expect(0x30);
                pos += algLen;
                Expect(0x03);
                pos++;
                Expect(0x30);
            }
            int modLen = Expect(0x02);
            var modulus = new byte[modLen];
            Buffer.BlockCopy(der, pos, modulus, 0, modLen);
            pos += modLen;
            int expLen = Expect(0x02);
            var exponent = new byte[expLen];
            Buffer.BlockCopy(der, pos, exponent, 0, expLen);
            // DER adds a leading zero byte when the top bit is set, so the INTEGER stays positive.
            // RSAParameters wants the bare magnitude, e.g. 257 bytes become 256 for a 2048-bit
            // key.
            if (modulus.Length != 0 && modulus[0] == 0)
            {
                var trimmed = new byte[modulus.Length - 1];
                Buffer.BlockCopy(modulus, 1, trimmed, 0, trimmed.Length);
                modulus = trimmed;
            }
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            return rsa;
        }
        catch { return null; }
    }

    /// <summary>
    /// Verify integrity.manifest + integrity.sig against the expected-file list. The
    /// signature (RSA, SHA-256) is checked with the supplied PUBLIC key only.
    /// </summary>
    public static Result Verify(string? publicKeyPem)
    {
        var r = new Result();
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string manifestPath = Path.Combine(baseDir, "integrity.manifest");
            string sigPath = Path.Combine(baseDir, "integrity.sig");
            var pub = LoadPem(publicKeyPem);
            // Any missing piece reports Skipped while Ok is still true, so callers must check
            // Skipped themselves.
            if (!File.Exists(manifestPath) || !File.Exists(sigPath) || pub == null)
            {
                r.Skipped = true;
                r.Reason = "no manifest / signature / public key (unsigned build) — integrity check skipped";
                return r;
            }
            byte[] manifestBytes = File.ReadAllBytes(manifestPath);
            byte[] sigBytes;
            try { sigBytes = Convert.FromBase64String(File.ReadAllText(sigPath).Trim()); }
            catch { r.Ok = false; r.Reason = "signature file is damaged"; return r; }

            // RSA-SHA256 verify with the PUBLIC key only.
            using (var sha = SHA256.Create())
            {
                // The signature covers these exact manifest bytes, and the same bytes are parsed
                // below. The hash list is therefore only read once they verify.
                if (!pub.VerifyData(manifestBytes, sha, sigBytes))
                {
                    r.Ok = false;
                    r.Reason = "manifest signature invalid — the integrity file was tampered with or is not from JALDATEC Electronics Private Limited";
                    return r;
                }
            }

            var manifest = MiniJson.Parse(System.Text.Encoding.UTF8.GetString(manifestBytes)) as Dictionary<string, object?>;
            if (manifest == null || !manifest.TryGetValue("files", out var filesObj) || filesObj is not Dictionary<string, object?> files)
            {
                r.Ok = false; r.Reason = "bad manifest json"; return r;
            }

            foreach (var kv in files)
            {
                string rel = kv.Key; // relative to install root
                string abs = Path.Combine(baseDir, rel);
                // A null value becomes "", which no hash equals, so that file is reported as
                // modified.
                string want = Convert.ToString(kv.Value) ?? "";
                if (!File.Exists(abs)) { r.BadFiles.Add(rel + " (missing)"); continue; }
                string got;
                try { got = Sha256File(abs); }
                catch { r.BadFiles.Add(rel + " (unreadable)"); continue; }
                if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
                    r.BadFiles.Add(rel + " (modified)");
            }

            // An empty "files" object passes with nothing checked.
            r.Ok = r.BadFiles.Count == 0;
            r.Reason = r.Ok ? "all protected files verified" : "one or more protected files were modified or replaced";
        }
        catch (Exception ex)
        {
            // An unexpected error fails the check rather than marking it skipped.
            r.Ok = false;
            r.Reason = "integrity check failed: " + ex.Message;
        }
        return r;
    }
}
