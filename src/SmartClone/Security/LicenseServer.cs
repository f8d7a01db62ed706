/*
 * Asks the licence server for a token by POSTing a JSON body with the device ID, firmware,
 * hardware and the stored registration fields. It returns the token string on success. Otherwise
 * it returns null and puts a readable reason in error, whether the cause is a bad configuration, a
 * refusal or a network failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using SmartClone.Hex;

namespace SmartClone.Security {
    // HTTPS client to the licence server. A response carrying a token is a freshly signed
    // entitlement; anything else is a refusal.
    public static class LicenseServer {
        public static string Issue(string baseUrl, string deviceId, string fw, string hw, int timeoutMs, out string error) {
            error = null;
            if (string.IsNullOrEmpty(baseUrl)) { error = "no server configured"; return null; }
            // Trailing slashes on the base are dropped so the endpoint path is not doubled.
            var url = baseUrl.TrimEnd('/') + "/v1/license/issue";
            // The scheme test is a case-insensitive prefix check on the full URL, made before any
            // request, so an http base fails immediately.
            if (!url.ToLowerInvariant().StartsWith("https")) { error = "server must be https"; return null; }
            try {
                // Field returns an empty string when nothing is registered, so these values are
                // then sent empty.
                string reg = Registration.Field("name"), mob = Registration.Field("mobile"), ctry = Registration.Field("country");
                string body = "{\"device_id\": " + MiniJson.Str(deviceId) + ", \"fw\": " + MiniJson.Str(fw) + ", \"hw\": " + MiniJson.Str(hw) + ", \"auth_level\": \"software_attestation\", \"name\": " + MiniJson.Str(reg) + ", \"mobile\": " + MiniJson.Str(mob) + ", \"country\": " + MiniJson.Str(ctry) + "}";
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "application/json";
                // The same limit covers getting the response and reading or writing the stream.
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                var bytes = Encoding.UTF8.GetBytes(body);
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);

                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        var doc = MiniJson.Parse(sr.ReadToEnd()) as Dictionary<string, object>;
                        object t;
                        if (doc != null && doc.TryGetValue("token", out t) && t is string) return (string)t;
                        // A response without a string token is a refusal: the server's reason is
                        // used when present, otherwise a generic message.
                        object r; error = doc != null && doc.TryGetValue("reason", out r) ? Convert.ToString(r) : "server did not issue a licence";
                        return null;
                    }
                }
            } catch (WebException we) { error = "cannot reach the licence server (" + we.Status + ")"; return null; }
            catch (Exception ex) { error = ex.Message; return null; }
        }
    }
}
