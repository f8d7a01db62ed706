using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SmartClone.App {
    public static class Register {
        /// <summary>Local login state (written once a login is accepted).</summary>
        static string StateFile => System.IO.Path.Combine(Settings.Dir, "register.json");

        /// <summary>Stable per-PC id. Derived from the Windows machine id (no host names/hardware
        /// details captured), cached in <c>install.id</c> — or a random id if that read fails — so it
        /// survives restarts. Also sent to the licensing server as a "one PC per login" identifier.</summary>
        public static string DeviceId() {
            // If any file step throws, the id is computed without caching. The machine-derived id
            // still repeats, but a random fallback changes on every call.
            try {
                System.IO.Directory.CreateDirectory(Settings.Dir);
                var f = System.IO.Path.Combine(Settings.Dir, "install.id");
                // A cached id always wins, so the value stays fixed once written. An empty or
                // whitespace-only file counts as missing and is regenerated.
                if (System.IO.File.Exists(f)) { var ex = System.IO.File.ReadAllText(f).Trim(); if (ex.Length > 0) return ex; }
                string id = MachineDeviceId() ?? RandomDeviceId();
                System.IO.File.WriteAllText(f, id);
                return id;
            } catch { return MachineDeviceId() ?? RandomDeviceId(); }
        }

        private static string RandomDeviceId() {
            // Same shape as the machine-derived id ("SCID-" plus 24 hex chars), so the two kinds
            // can't be told apart by length.
            return "SCID-" + System.Guid.NewGuid().ToString("N").Substring(0, 24);
        }

        /// <summary>
        /// A per-PC id from <c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c> (a GUID Windows
        /// generates once at install): SHA-256 it and take 12 bytes → <c>SCID-</c> + 24 hex chars. Stable
        /// across updates/retries, no host names or hardware details captured. Returns null if the
        /// registry value can't be read — caller falls back to a random id.
        /// </summary>
        static string MachineDeviceId() {
            try {
                // Opens the 64-bit registry view so a 32-bit process reads the same MachineGuid as
                // a 64-bit one.
                string mg; using (var b = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) mg = k?.GetValue("MachineGuid") as string;
                if (string.IsNullOrWhiteSpace(mg)) return null;
                byte[] digest;
                // The fixed prefix salts the hash, and trimming plus lower-casing stop GUID
                // formatting from changing the id. 12 bytes give 24 hex chars, so the id is 29
                // chars long.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    digest = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("BRASALIA-SmartClone-device|" + mg.Trim().ToLowerInvariant()));
                var sb = new System.Text.StringBuilder("SCID-");
                for (int i = 0; i < 12; i++) sb.Append(digest[i].ToString("x2"));
                return sb.ToString();
            } catch { return null; }
        }

        /// <summary>The locally persisted login state.</summary>
        public static Dictionary<string, object> LoadState() {
            try {
                // A missing file, a read or parse failure, or JSON that is not an object all give
                // an empty dictionary.
                if (System.IO.File.Exists(StateFile))
                    return Hex.MiniJson.Parse(System.IO.File.ReadAllText(StateFile, System.Text.Encoding.UTF8)) as Dictionary<string, object>
                           ?? new Dictionary<string, object>();
            } catch { }
            return new Dictionary<string, object>();
        }

        /// <summary>Keep only decimal digits (spaces, "+" and other separators are dropped).</summary>
        public static string DigitsOnly(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            // Only ASCII 0–9 are kept, e.g. "+1 (555) 010-2" → "15550102"; other Unicode digits
            // are dropped.
            foreach (char c in s) if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Digits only with leading zeros removed, since users often type a leading 0.</summary>
        public static string NormalizeMobile(string s) => DigitsOnly(s).TrimStart('0');

        /// <summary>Remember this PC's login.</summary>
        static void SaveLoginSession(string mobile, string name) {
            try {
                System.IO.Directory.CreateDirectory(Settings.Dir);
                var sb = new System.Text.StringBuilder("{\n");
                sb.Append("  \"registered\": true,\n");
                sb.Append("  \"logged_in\": true,\n");
                sb.Append("  \"mobile\": ").Append(Hex.MiniJson.Str(mobile ?? "")).Append(",\n");
                sb.Append("  \"name\": ").Append(Hex.MiniJson.Str(name ?? "")).Append("\n}");
                // Written as UTF-8 without a byte-order mark.
                System.IO.File.WriteAllText(StateFile, sb.ToString(), new System.Text.UTF8Encoding(false));
            } catch { }
        }

        static void ClearLoginSession() {
            try { if (System.IO.File.Exists(StateFile)) System.IO.File.Delete(StateFile); } catch { }
        }

        /// <summary>POST JSON to a Supabase hosted function. HTTP 4xx responses still carry a JSON body
        /// with the useful error, so we read the error response instead of throwing.</summary>
        static Dictionary<string, object> PostSupabase(string url, string bodyJson, int timeoutMs) {
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json";
            req.Headers["apikey"] = "YOUR_SUPABASE_PUBLISHABLE_KEY";
            string bearer = null;
            // When no user is signed in, or fetching the token throws, the publishable key is sent
            // as the bearer instead.
            try { if (Auth.SignedIn) bearer = Auth.GetAccessTokenAsync().Result; } catch { }
            req.Headers["Authorization"] = "Bearer " + (bearer ?? "YOUR_SUPABASE_PUBLISHABLE_KEY");
            // Timeout bounds getting the request stream and the response; ReadWriteTimeout bounds
            // the reads and writes on those streams.
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(bodyJson); req.ContentLength = data.Length;
            using (var st = req.GetRequestStream()) st.Write(data, 0, data.Length);
            System.Net.HttpWebResponse httpErr = null;
            try {
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    return Hex.MiniJson.Parse(sr.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
            } catch (System.Net.WebException ex) when ((httpErr = ex.Response as System.Net.HttpWebResponse) != null && (int)httpErr.StatusCode < 500) {
                // Runs only when the server sent a status below 500 with a response. 5xx replies,
                // timeouts and connection failures go to the caller, and PcLogin turns them into
                // Ok = false.
                using (var sr = new System.IO.StreamReader(httpErr.GetResponseStream(), System.Text.Encoding.UTF8)) {
                    var body = Hex.MiniJson.Parse(sr.ReadToEnd()) as Dictionary<string, object>;
                    // A 4xx body that is not a JSON object rethrows the original WebException, so
                    // the caller sees the HTTP error rather than an empty result.
                    if (body == null) throw;
                    return body;
                }
            }
        }

        /// <summary>
        /// Only a real JSON boolean counts; a string "true" or the number 1 yields the default.
        /// </summary>
        static bool Flag(Dictionary<string, object> d, string key, bool def) {
            if (d != null && d.TryGetValue(key, out object v) && v is bool) return (bool)v;
            return def;
        }
        static string Str(Dictionary<string, object> d, string key) {
            return (d != null && d.TryGetValue(key, out object v) && v is string s) ? s : "";
        }

        /// <summary>Ask the licensing server whether this number may open SmartClone on this PC.</summary>
        public static PcLoginResult PcLogin(string mobile) {
            try {
                string body = "{\"phone\": " + Hex.MiniJson.Str(mobile)
                            + ", \"device_id\": " + Hex.MiniJson.Str(DeviceId()) + "}";
                var r = PostSupabase("https://licensing.example/functions/v1/pc-login", body, 20000);
                // Ok = true means the server answered, including a 4xx JSON body. Flags missing
                // from the reply default to false.
                return new PcLoginResult {
                    Ok = true,
                    Allowed = Flag(r, "allowed", false),
                    Active = Flag(r, "active", false),
                    Reason = Str(r, "reason")
                };
            } catch (Exception ex) { return new PcLoginResult { Ok = false, Error = ex.GetBaseException().Message }; }
        }

        /// <summary>Log this PC out: tell the server (which frees this PC's slot for that number) and clear local state.
        /// Returns false if the server couldn't be reached — the local logout still happens.</summary>
        public static bool Logout(out string error) {
            error = null;
            string mobile = CurrentMobile();
            // Uses the same seven-digit minimum as HasLocalSession. With a shorter or missing
            // number the server call is skipped, but local state is still cleared below.
            if (mobile.Length >= 7) {
                try {
                    string body = "{\"phone\": " + Hex.MiniJson.Str(mobile)
                                + ", \"device_id\": " + Hex.MiniJson.Str(DeviceId()) + "}";
                    PostSupabase("https://licensing.example/functions/v1/pc-login/logout", body, 15000);
                } catch (Exception ex) { error = "Couldn't reach the server to log out remotely (this PC is logged out locally either way): " + ex.Message; }
            }
            // The local clear and sign-out run even when the server call failed.
            ClearLoginSession();
            Auth.SignOut();
            return error == null;
        }

        /// <summary>After sign-in: validate the number on the license server
        /// (premium subscription + per-PC login) and save it.</summary>
        public static bool AcceptLogin(string mobile, out string error) {
            error = null;
            PcLoginResult pl = PcLogin(mobile);
            if (!pl.Ok) { error = "Could not reach the server. Check your connection and try again." + (pl.Error.Length > 0 ? "\n(" + pl.Error + ")" : ""); return false; }
            // A not_premium answer still counts as a successful login: the number is saved locally
            // and the caller gets true, with IsPremium false.
            if (!pl.Allowed && pl.Reason == "not_premium") {
                LastReason = pl.Reason;
                IsPremium = false;
                SaveLoginSession(mobile, "");
                return true;
            }
            if (!pl.Allowed) {
                LastReason = pl.Reason;
                switch (pl.Reason) {
                    case "device_conflict": error = "This number is already logged in on another PC. Log out there first, or contact support to reset your device."; break;
                    case "not_found":       error = "No BRASALIA account uses this number. Enter the same 10-digit number you use in the BRASALIA mobile app."; break;
                    case "blocked":         error = "This account is blocked. Contact BRASALIA support."; break;
                    case "rate_limited":    error = "Too many attempts. Please wait a while, then try again."; break;
                    case "otp_required":
                    case "bad_otp":         error = "Please sign in again with a new SMS code."; break;
                    default:                error = "This number doesn't have an active SmartClone premium subscription."; break;
                }
                return false;
            }
            IsPremium = true;
            SaveLoginSession(mobile, "");
            return true;
        }

        /// <summary>True when the logged-in mobile number has an active premium subscription.</summary>
        public static bool IsPremium { get; private set; }
        /// <summary>
        /// Set only when the server refuses a login; a later successful login leaves the old value
        /// in place.
        /// </summary>
        public static string LastReason = "";

        /// <summary>Always on — login is required on every PC.</summary>
        public static bool GateEnabled() => true;

        public static string CurrentMobile() {
            return DigitsOnly(Str(LoadState(), "mobile"));
        }

        static bool HasLocalSession(System.Collections.Generic.Dictionary<string, object> state, out string mobile) {
            mobile = DigitsOnly(Str(state, "mobile"));
            // A true logged_in flag decides on its own. With fewer than 7 digits it returns false
            // without looking at the registered flag.
            if (state.TryGetValue("logged_in", out var v) && v is bool b && b) return mobile.Length >= 7;
            if (state.TryGetValue("registered", out var r) && r is bool rb && rb && mobile.Length >= 7) return true;
            return false;
        }

        /// <summary>
        /// Tries a silent sign-in and license check; otherwise shows the login form.
        /// True when the user ends up logged in.
        /// </summary>
        public static bool EnsureRegistered() {
            if (!GateEnabled()) {
                IsPremium = true;
                try { System.Threading.Tasks.Task.Run(Auth.RestoreAsync).Wait(15000); } catch { }
                return true;
            }
            // One silent restore attempt, then the license check on the server (AcceptLogin).
            // Otherwise the login form is shown, with a warning when there is one.
            Auth.Result restore = null;
            // restore stays null if the task throws; then no warning is set and the form opens
            // plain.
            try { restore = System.Threading.Tasks.Task.Run(Auth.RestoreAsync).Result; } catch { }
            string warning = null;
            bool licenseFailed = false;
            if (restore != null && restore.Ok) {
                if (AcceptLogin(Auth.Phone, out string acceptError)) return true;
                warning = acceptError;
                licenseFailed = true;
            } else if (restore != null && restore.Network)
                warning = "Couldn't reach the BRASALIA server. Check the internet connection, then sign in again.";
            // Pre-fills the form with the authenticated phone, falling back to the last saved
            // number.
            using (var third = new LoginForm(!string.IsNullOrEmpty(Auth.Phone) ? Auth.Phone : CurrentMobile(), warning, licenseFailed))
                return third.ShowDialog() == DialogResult.OK;
        }

        public class PcLoginResult {
            public bool Ok;
            public bool Allowed;
            public bool Active;
            public string Reason = "";
            public string Error = "";
        }
    }
}
