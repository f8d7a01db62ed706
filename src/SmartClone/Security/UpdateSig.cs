/*
 * Checks signed update notices and file hashes. UpdateSig.Valid builds the exact message bytes
 * from the notice fields, decodes a standard-base64 public key and a base64url signature, and
 * passes them to Ed25519.Verify. Verify decodes both points, derives the challenge k from a hash,
 * and compares [S]B with R + [k]A. Pinned gives lowercase hex SHA-256 digests and compares them
 * ignoring case, and Entitlement is a token model with offline and module checks. The verifying
 * entry points return false on any exception.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SmartClone.Security
{
    /// <summary>Ed25519 verifier (RFC 8032), pure managed C#.</summary>
    // Verification only, over BigInteger extended twisted-Edwards coordinates.
    public static class Ed25519
    {
        static readonly System.Numerics.BigInteger Q =
            System.Numerics.BigInteger.Pow(2, 255) - 19;
        /// <summary>
        /// L is the prime order of the base point from RFC 8032; Verify rejects any S at or above
        /// it.
        /// </summary>
        static readonly System.Numerics.BigInteger L =
            System.Numerics.BigInteger.Pow(2, 252) +
            System.Numerics.BigInteger.Parse("27742317777372353535851937790883648493");
        /// <summary>
        /// D is the curve constant -121665/121666 reduced mod Q.
        /// </summary>
        static readonly System.Numerics.BigInteger D =
            Mod(System.Numerics.BigInteger.Parse("-121665") * Inv(121666));
        static readonly System.Numerics.BigInteger I =
            System.Numerics.BigInteger.ModPow(2, (Q - 1) / 4, Q);
        static readonly System.Numerics.BigInteger By =
            Mod(4 * Inv(5));
        static readonly System.Numerics.BigInteger Bx = XRecover(By);

        static System.Numerics.BigInteger Mod(System.Numerics.BigInteger x)
        {
            var m = x % Q;
            // BigInteger % keeps the dividend's sign, so a negative remainder is shifted up into
            // [0, Q).
            return m.Sign < 0 ? m + Q : m;
        }

        // x^(Q-2) mod Q - Fermat inverse
        static System.Numerics.BigInteger Inv(System.Numerics.BigInteger x)
        {
            return System.Numerics.BigInteger.ModPow(Mod(x), Q - 2, Q);
        }

        static System.Numerics.BigInteger XRecover(System.Numerics.BigInteger y)
        {
            // Solves the curve equation for x squared: (y² − 1)/(d·y² + 1).
            System.Numerics.BigInteger xx = Mod((y * y - 1) * Inv(D * y * y + 1));
            // Because Q ≡ 5 mod 8, this power is a square root of xx or of −xx, and the check
            // below picks the right one; when xx has no root, neither works and Decode's OnCurve
            // test rejects the point.
            System.Numerics.BigInteger x = System.Numerics.BigInteger.ModPow(
                xx, (Q + 3) / 8, Q);
            if (Mod(x * x - xx) != 0)
                x = Mod(x * I);
            if (!x.IsEven) x = Q - x;
            return x;
        }

        // point as extended twisted-Edwards X,Y,Z,T (all mod Q)
        class P
        {
            public System.Numerics.BigInteger X, Y, Z, T;
        }

        /// <summary>
        /// Unified addition for a = −1 extended coordinates. The same formula is correct when p
        /// equals q, which is why Double simply calls it. Intermediate values such as G may be
        /// negative, and each output is reduced by Mod.
        /// </summary>
        static P Edwards(P p, P q)
        {
            System.Numerics.BigInteger A = Mod((p.Y - p.X) * (q.Y - q.X));
            System.Numerics.BigInteger B = Mod((p.Y + p.X) * (q.Y + q.X));
            System.Numerics.BigInteger C = Mod(2 * p.T * q.T * D);
            System.Numerics.BigInteger E = Mod(2 * p.Z * q.Z);
            System.Numerics.BigInteger F = B - A;
            System.Numerics.BigInteger G = E - C;
            System.Numerics.BigInteger H = E + C;
            System.Numerics.BigInteger J = B + A;
            return new P
            {
                X = Mod(F * G),
                Y = Mod(H * J),
                Z = Mod(G * H),
                T = Mod(F * J)
            };
        }

        static P Double(P p) { return Edwards(p, p); }

        static P ScalarMul(P p, System.Numerics.BigInteger e)
        {
            var q = new P { X = 0, Y = 1, Z = 1, T = 0 };
            // bits is the bit length of e, taken from a floating-point log. Trace for e = 5: bits
            // = 3; i = 3 doubles the identity, i = 2 adds P, i = 1 gives 2P, i = 0 gives 4P + P =
            // 5P. For e = 0 the identity comes back.
            int bits = (int)System.Math.Ceiling(System.Numerics.BigInteger.Log(e + 1, 2));
            for (int i = bits; i >= 0; i--)
            {
                q = Double(q);
                if (!((e >> i) & 1).IsZero) q = Edwards(q, p);
            }
            return q;
        }

        static byte[] Sha512(byte[] a, byte[] b, byte[] c)
        {
            using (var h = System.Security.Cryptography.SHA512.Create())
            {
                h.TransformBlock(a, 0, a.Length, null, 0);
                h.TransformBlock(b, 0, b.Length, null, 0);
                h.TransformFinalBlock(c, 0, c.Length);
                return h.Hash;
            }
        }

        // little-endian bytes -> non-negative BigInteger
        static System.Numerics.BigInteger FromLe(byte[] b)
        {
            // The extra zero byte keeps the top bit from being read as a sign by BigInteger's
            // two's-complement constructor: {0xFF} alone gives −1, {0xFF, 0} gives 255.
            var n = new byte[b.Length + 1];
            Buffer.BlockCopy(b, 0, n, 0, b.Length);
            return new System.Numerics.BigInteger(n);
        }

        static P Decode(byte[] s)
        {
            // Works on a copy because the sign bit is cleared in place below, which would
            // otherwise alter the caller's key or signature bytes.
            var b = (byte[])s.Clone();
            int signBit = (b[31] >> 7) & 1;
            b[31] &= 127;
            System.Numerics.BigInteger y = FromLe(b);
            // A y at or above Q is rejected here, and a y whose x has no square root fails
            // OnCurve; both return null.
            if (y >= Q) return null;
            System.Numerics.BigInteger x = XRecover(y);
            if ((x.IsEven ? 0 : 1) != signBit) x = Q - x;
            var p = new P { X = x, Y = y, Z = 1, T = Mod(x * y) };
            if (!OnCurve(p)) return null;
            return p;
        }

        static bool OnCurve(P p)
        {
            System.Numerics.BigInteger x = Mod(p.X * Inv(p.Z));
            System.Numerics.BigInteger y = Mod(p.Y * Inv(p.Z));
            return Mod(-x * x + y * y - 1 - D * x * x * y * y) == 0;
        }

        static byte[] Encode(P p)
        {
            System.Numerics.BigInteger zi = Inv(p.Z);
            System.Numerics.BigInteger x = Mod(p.X * zi);
            System.Numerics.BigInteger y = Mod(p.Y * zi);
            var o = new byte[32];
            // y is below 2^255, so its little-endian bytes fit in 32 and leave bit 255 free for
            // x's parity.
            byte[] yb = y.ToByteArray();
            // little-endian into 32 bytes
            for (int i = 0; i < 32 && i < yb.Length; i++)
                o[i] = yb[i];
            if (!x.IsEven) o[31] |= 128;
            return o;
        }

        public static bool Verify(byte[] publicKey, byte[] msg, byte[] sig)
        {
            try
            {
                if (publicKey == null || publicKey.Length != 32 ||
                    sig == null || sig.Length != 64)
                    return false;
                P P = Decode(publicKey);
                if (P == null) return false;

                var R = new byte[32];
                Buffer.BlockCopy(sig, 0, R, 0, 32);
                P Rp = Decode(R);
                if (Rp == null) return false;

                var s = new byte[32];
                Buffer.BlockCopy(sig, 32, s, 0, 32);
                System.Numerics.BigInteger S = FromLe(s);
                // Accepting only S below L gives each signature exactly one valid S.
                if (S >= L) return false;

                // The 64-byte digest of R, key and message is read little-endian and reduced mod L
                // to give k.
                System.Numerics.BigInteger k = FromLe(
                    Sha512(R, publicKey, msg)) % L;

                P sB = ScalarMul(
                    new P { X = Bx, Y = By, Z = 1, T = Mod(Bx * By) },
                    S);
                P kA = ScalarMul(P, k);
                // The check is [S]B = R + [k]A, compared through encodings so that differing Z
                // coordinates do not matter.
                P rk = Edwards(Rp, kA);

                byte[] l = Encode(sB);
                byte[] rb = Encode(rk);
                int eq = 0;
                // ORs the XOR of every byte pair, so the comparison never stops early.
                for (int i = 0; i < 32; i++) eq |= l[i] ^ rb[i];
                return eq == 0;
            }
            catch { return false; }
        }

        public static byte[] B64UrlDecode(string s)
        {
            if (s == null) return new byte[0];
            // Maps the URL-safe alphabet back to standard base64 and restores padding: length mod
            // 4 of 2 gets "==", 3 gets "="; a remainder of 1 is left as is and makes
            // FromBase64String throw.
            string t = s.Replace('-', '+').Replace('_', '/');
            switch (t.Length % 4) {
                case 2: t += "=="; break;
                case 3: t += "="; break;
            }
            return Convert.FromBase64String(t);
        }
    }

    /// <summary>Update notice signature check.</summary>
    // Verifies the Ed25519 signature over an update notice's version, build,
    // setup URL and SHA-256; any failure counts as invalid.
    public static class UpdateSig
    {
        // Canonical form that is signed.  The hash is lower-cased so the
        // case of a hex field cannot change what was signed.
        public static byte[] Message(string version, string build,
                                     string setupUrl, string sha256)
        {
            // Fields follow a fixed prefix line, joined by \n; a null field concatenates as empty.
            return Encoding.UTF8.GetBytes(
                "brasalia-update-v1\n" +
                version + "\n" + build + "\n" + setupUrl + "\n" +
                (sha256 ?? "").ToLowerInvariant());
        }

        public static bool Valid(string publicKeyB64, string version,
                                 string build, string setupUrl,
                                 string sha256, string sigB64)
        {
            try
            {
                if (string.IsNullOrEmpty(publicKeyB64) ||
                    string.IsNullOrEmpty(sigB64)) return false;
                // The key is standard base64 while the signature is base64url with surrounding
                // whitespace trimmed; a malformed string throws and the catch turns that into
                // false.
                byte[] pub = Convert.FromBase64String(publicKeyB64);
                byte[] sig = Ed25519.B64UrlDecode(sigB64.Trim());
                return Ed25519.Verify(pub, Message(version, build,
                                                   setupUrl, sha256), sig);
            }
            catch { return false; }
        }
    }

    /// <summary>SHA-256 helpers for checking a file against a known hash.</summary>
    public static class Pinned
    {
        public static string Sha256Of(string path)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
            using (var f = System.IO.File.OpenRead(path))
            {
                // BitConverter yields "AB-CD-…"; removing dashes and lower-casing leaves 64 hex
                // characters.
                return BitConverter.ToString(h.ComputeHash(f))
                                   .Replace("-", "").ToLowerInvariant();
            }
        }

        public static string Sha256Of(byte[] data)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(data))
                                   .Replace("-", "").ToLowerInvariant();
        }

        public static bool FileMatches(string path, string sha256)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return false;
                // A null or empty expected hash never equals the 64-character digest, so it fails.
                return string.Equals(Sha256Of(path), sha256,
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }

    /// <summary>Entitlement token model (no HTTP logic).</summary>
    public class Entitlement
    {
        public int Schema;
        public int SecurityVersion;
        public int PolicyVersion;
        public string Product;
        public string DeviceId;
        public string LicenseId;
        public string Tier;
        public List<string> Modules = new List<string>();
        public string Kid;
        public string IssuedAt, ExpiresAt, OfflineUntil;
        public string MinAppVersion;
        public string MinFirmwareVersion;
        public string Raw;

        public bool OfflineValid(DateTime nowUtc)
        {
            DateTime? ou = Ent.ParseDate(OfflineUntil);
            // Inclusive at the boundary; when OfflineUntil parses to no value the token is not
            // valid offline.
            return ou.HasValue && nowUtc <= ou.Value;
        }

        public bool Has(string module)
        {
            // A "*" entry grants every module; List.Contains compares strings case-sensitively.
            return Modules.Contains(module) || Modules.Contains("*");
        }
    }

    public class SecurityException : Exception
    {
        public SecurityException(string m) : base(m) { }
    }
}
