using System;
using System.Collections.Generic;

namespace SmartClone.Security {
    // Device-identity + licence gate. Authentication uses the serial number the tool
    // reports at connect. When a licence server is configured and reachable we prefer the
    // fresh entitlement it issues, otherwise we fall back to the cached entitlement.
    public class SecurityManager {
        public readonly Dictionary<string, byte[]> PubKeys = new Dictionary<string, byte[]>();
        public bool LicenseEnabled;
        public int MinSecurityVersion;
        public string AppVersion = "1.0";
        public string ServerUrl;            // optional cloud issuer base URL
        public string DeviceId = "", DeviceFw = "", DeviceHw = "";
        public Entitlement Current;
        public bool Authorized;
        public string Reason = "not authenticated";

        public SecurityManager(bool licenseEnabled, string appVersion, string serverUrl, Dictionary<string, string> pubKeysB64) {
            LicenseEnabled = licenseEnabled;
            AppVersion = appVersion;
            ServerUrl = serverUrl;
            if (pubKeysB64 != null)
                foreach (var kv in pubKeysB64) {
                    // Keys that fail to decode are skipped. Tokens signed under those ids then
                    // fail as unknown key id.
                    try { PubKeys[kv.Key] = Ed25519.B64UrlDecode(kv.Value); } catch { }
                }
        }

        // Authenticate using the serial number the tool reports when the programmer connects.
        public bool AuthenticateDevice(string serial, string fw, string hw) {
            // The trimmed, upper-cased serial is the id matched against tokens and used for the
            // cache file name.
            DeviceId = (serial ?? "").Trim().ToUpperInvariant();
            DeviceFw = fw ?? ""; DeviceHw = hw ?? "";
            if (DeviceId.Length == 0) { Authorized = false; Reason = "tool did not report a serial number"; return false; }
            return true;
        }

        // Full authentication: device identity + licence. serial/fw/hw come
        // from the tool. Returns true if authorized
        // to run protected modules.
        public bool Establish(string serial, string fw, string hw) {
            // With licensing off there is no device check, and Allows permits every module.
            if (!LicenseEnabled) { Authorized = true; Reason = "licence checks disabled in this build"; return true; }
            if (!AuthenticateDevice(serial, fw, hw)) return false;

            string err;
            var now = DateTime.UtcNow;

            // 1) preferred: a fresh, device-bound entitlement from the licence server
            var tok = LicenseServer.Issue(ServerUrl, DeviceId, DeviceFw, DeviceHw, 8000, out err);
            // A failed issue leaves err set. Any later verification failure overwrites it, so
            // Reason shows the last failure seen.
            if (tok != null) {
                try {
                    Current = Ent.VerifyToken(tok, PubKeys, DeviceId, AppVersion, DeviceFw, MinSecurityVersion, now);
                    // The token is cached only after it verifies.
                    LicenseCache.Save(DeviceId, tok);
                    Authorized = true; Reason = "activated (" + Current.Tier + ")"; return true;
                } catch (SecurityException se) { err = se.Message; }
            }
            // 2) offline fallback: cached token, must be inside its offline_until window
            var cached = LicenseCache.Load(DeviceId);
            if (cached != null) {
                try {
                    var e = Ent.VerifyToken(cached, PubKeys, DeviceId, AppVersion, DeviceFw, MinSecurityVersion, now);
                    // The offline window is checked only for cached tokens, never for a freshly
                    // issued one.
                    if (!e.OfflineValid(now)) { Authorized = false; Reason = "offline period expired — connect to the internet once"; return false; }
                    Current = e; Authorized = true; Reason = "activated offline (" + e.Tier + ")"; return true;
                } catch (SecurityException se) { err = se.Message; }
            }
            Authorized = false; Reason = err ?? "not activated"; return false;
        }

        public bool Allows(string module) {
            if (!LicenseEnabled) return true;
            // True only after a successful Establish has set Current.
            return Authorized && Current != null && Current.Has(module);
        }
    }
}
