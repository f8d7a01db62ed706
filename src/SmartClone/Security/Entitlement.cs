/*
 * Checks a signed licence token and turns it into an entitlement object. VerifyToken unwraps a
 * JSON envelope holding a key id, a base64url payload and a signature. It verifies the Ed25519
 * signature over the key id and payload, and only then parses the payload and applies the product,
 * device, date, version and security-level rules in a fixed order. The first failing rule throws
 * SecurityException with its own message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SmartClone.Hex;

namespace SmartClone.Security {
    public static class Ent {
        public const string Product = "JALDATEC_SMART_CLONE";

        /// <summary>
        /// Every key listed must be present in the payload, even those whose values are never
        /// checked, or verification fails with a missing-field error.
        /// </summary>
        static readonly string[] Required = { "schema", "product", "device_id", "license_id", "tier", "modules",
                                              "issued_at", "expires_at", "offline_until", "min_app_version",
                                              "min_firmware_version", "security_version", "policy_version" };

        /// <summary>
        /// Strings without a zone are read as UTC and zoned strings are converted to UTC; null,
        /// empty or unparseable input gives null.
        /// </summary>
        public static DateTime? ParseDate(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            DateTime t;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return t;
            return null;
        }

        /// <summary>
        /// Keeps only the digits of each dot-separated part, so "1.2b" gives [1, 2], a part with no
        /// digits gives 0, and null is read as "0".
        /// </summary>
        static int[] VTuple(string v) {
            var parts = (v ?? "0").Split('.');
            var o = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++) {
                var sb = new StringBuilder();
                foreach (var c in parts[i]) if (char.IsDigit(c)) sb.Append(c);
                int x; o[i] = int.TryParse(sb.ToString(), out x) ? x : 0;
            }
            return o;
        }

        /// <summary>
        /// Compares part by part, padding the shorter tuple with zeros: "1.2" against "1.10" gives
        /// -1 because 2 &lt; 10, and "1.0" against "1" gives 0.
        /// </summary>
        static int CmpVer(string a, string b) {
            var x = VTuple(a); var y = VTuple(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                var xi = i < x.Length ? x[i] : 0;
                var yi = i < y.Length ? y[i] : 0;
                if (xi != yi) return xi < yi ? -1 : 1;
            }
            return 0;
        }

        // verify an BRASALIA1 token against the embedded public keys and the device identity.
        // throws SecurityException on any failure; returns the parsed entitlement on success.
        public static Entitlement VerifyToken(string token, Dictionary<string, byte[]> pubkeys,
            string deviceId, string appVersion, string fwVersion, int minSecurityVersion, DateTime nowUtc) {
            Dictionary<string, object> doc;
            byte[] payload, sig;
            string kid;
            try {
                doc = MiniJson.Parse(token) as Dictionary<string, object>;
                // A wrong version tag is rethrown unchanged; any other parse or decode exception
                // becomes a malformed-token error.
                if (doc == null || Str(doc, "v") != "BRASALIA1") throw new SecurityException("bad token version");
                kid = Str(doc, "kid");
                payload = Ed25519.B64UrlDecode(Str(doc, "payload"));
                sig = Ed25519.B64UrlDecode(Str(doc, "sig"));
            } catch (SecurityException) { throw; }
            catch (Exception ex) { throw new SecurityException("malformed token: " + ex.Message); }

            byte[] pubkey;
            // The key id selects the public key, so a token naming a key absent from the map is
            // refused before any signature work.
            if (kid == null || pubkeys == null || !pubkeys.TryGetValue(kid, out pubkey))
                throw new SecurityException("unknown key id '" + kid + "'");

            // sig covers: kid + "." + payload
            var prefix = Encoding.UTF8.GetBytes(kid + ".");
            // The signed bytes are the UTF-8 key id and a dot, followed by the decoded payload, so
            // altering either part breaks verification.
            var signed = new byte[prefix.Length + payload.Length];
            Buffer.BlockCopy(prefix, 0, signed, 0, prefix.Length);
            Buffer.BlockCopy(payload, 0, signed, prefix.Length, payload.Length);
            if (!Ed25519.Verify(pubkey, signed, sig)) throw new SecurityException("signature invalid");

            var obj = MiniJson.Parse(Encoding.UTF8.GetString(payload)) as Dictionary<string, object>;
            if (obj == null) throw new SecurityException("bad payload");
            foreach (var k in Required) if (!obj.ContainsKey(k)) throw new SecurityException("missing field '" + k + "'");

            if (Int(obj, "schema") != 1) throw new SecurityException("unsupported schema " + Int(obj, "schema"));
            if (Str(obj, "product") != Product) throw new SecurityException("wrong product");
            // An empty deviceId skips the device binding; otherwise case is ignored, so "ab12"
            // matches "AB12".
            if (!string.IsNullOrEmpty(deviceId)) {
                if ((Str(obj, "device_id") ?? "").ToUpperInvariant() != deviceId.ToUpperInvariant())
                    throw new SecurityException("device mismatch");
            }
            var issued = ParseDate(Str(obj, "issued_at"));
            var expires = ParseDate(Str(obj, "expires_at"));
            if (issued == null || expires == null)
                throw new SecurityException("entitlement dates missing or unreadable");
            // Issue time gets five minutes of clock-skew grace: for a token issued at 12:00, a
            // clock at 11:56 passes and one at 11:54 fails. Expiry is strict, so a time equal to
            // expires_at still passes.
            if (issued != null && nowUtc < issued.Value.AddMinutes(-5)) throw new SecurityException("entitlement not yet valid");
            if (expires != null && nowUtc > expires.Value) throw new SecurityException("entitlement expired");
            // A null appVersion reads as 0 and fails against any nonzero minimum; an empty
            // fwVersion skips the firmware check.
            if (CmpVer(appVersion, Str(obj, "min_app_version")) < 0) throw new SecurityException("app version too old");
            if (!string.IsNullOrEmpty(fwVersion) && CmpVer(fwVersion, Str(obj, "min_firmware_version")) < 0)
                throw new SecurityException("firmware version too old");
            if (Int(obj, "security_version") < minSecurityVersion) throw new SecurityException("security version too old");

            var e = new Entitlement {
                Schema = Int(obj, "schema"), Product = Str(obj, "product"), DeviceId = Str(obj, "device_id"),
                LicenseId = Str(obj, "license_id"), Tier = Str(obj, "tier"),
                IssuedAt = Str(obj, "issued_at"), ExpiresAt = Str(obj, "expires_at"),
                OfflineUntil = Str(obj, "offline_until"),
                MinAppVersion = Str(obj, "min_app_version"), MinFirmwareVersion = Str(obj, "min_firmware_version"),
                SecurityVersion = Int(obj, "security_version"), PolicyVersion = Int(obj, "policy_version"),
                Kid = kid, Raw = token,
            };
            object modsObj;
            // Modules are copied only when the field is a JSON array, with each item converted to
            // a string.
            if (obj.TryGetValue("modules", out modsObj) && modsObj is List<object>)
                foreach (var m in (List<object>)modsObj) e.Modules.Add(Convert.ToString(m));
            return e;
        }

        static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null; }
        static int Int(Dictionary<string, object> d, string k) {
            object v; if (!d.TryGetValue(k, out v)) return 0;
            // Numbers arriving as double are truncated, so 3.9 becomes 3; other values are parsed
            // as integers, and missing or unparseable ones give 0.
            if (v is double) return (int)(double)v;
            int x; return int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out x) ? x : 0;
        }
    }
}
