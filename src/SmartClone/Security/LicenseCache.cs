/*
 * Keeps one token file per device ID in the local application data folder. Save writes the file,
 * Load reads it back and Clear deletes it, and all of them swallow every failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SmartClone.Security {
    // On-disk cache of the last valid entitlement token, DPAPI-encrypted (bound to this
    // Windows user). Used for offline start — the embedded Ed25519 signature is still
    // verified when the cached token is loaded.
    public static class LicenseCache {
        static string Dir {
            get {
                // The folder is created on every access, and a creation failure is ignored here,
                // so it only surfaces later as a swallowed write error.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRASALIA_SmartClone");
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }
        static string PathFor(string deviceId) {
            var sb = new StringBuilder();
            // Non-alphanumeric characters become underscores after uppercasing, so "ab-12:c" maps
            // to ent_AB_12_C.bin, and a null ID maps to ent_DEV.bin.
            foreach (var c in (deviceId ?? "dev").ToUpperInvariant()) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return Path.Combine(Dir, "ent_" + sb + ".bin");
        }

        public static void Save(string deviceId, string token) {
            try {
                var raw = Encoding.UTF8.GetBytes(token);
                byte[] blob;
                // If protection throws, the plain bytes are written instead.
                try { blob = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser); }
                catch { blob = raw; }
                File.WriteAllBytes(PathFor(deviceId), blob);
            } catch { }
        }

        public static string Load(string deviceId) {
            try {
                var p = PathFor(deviceId);
                if (!File.Exists(p)) return null;
                var raw = File.ReadAllBytes(p);
                // Load returns null when the file is missing or unreadable, or when the current
                // user cannot unprotect it.
                try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser)); }
                catch { return null; }
            } catch { return null; }
        }

        public static void Clear(string deviceId) { try { File.Delete(PathFor(deviceId)); } catch { } }
    }
}
