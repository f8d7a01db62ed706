/*
 * Reads and writes the registration record as one JSON file. Get accepts a record only when both
 * name and mobile are non-empty. Field reads single values through Get, and Save rewrites the
 * whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SmartClone.Hex;

namespace SmartClone.Security {
    // The user's registration details (name / mobile / country / email) kept on disk as
    // plain JSON in the local app data folder. Name, mobile and country are sent to the
    // licence server with every issue request.
    public static class Registration {
        static string File_ {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRASALIA_SmartClone", "registration.json"); }
        }

        /// <summary>
        /// Returns null when the file is missing, unparseable or lacks a non-empty name or mobile,
        /// so a saved record with an empty name still reads as unregistered.
        /// </summary>
        public static Dictionary<string, object> Get() {
            try {
                if (System.IO.File.Exists(File_)) {
                    var obj = MiniJson.Parse(System.IO.File.ReadAllText(File_, Encoding.UTF8)) as Dictionary<string, object>;
                    object n, m;
                    if (obj != null && obj.TryGetValue("name", out n) && obj.TryGetValue("mobile", out m)
                        && !string.IsNullOrEmpty(Convert.ToString(n)) && !string.IsNullOrEmpty(Convert.ToString(m)))
                        return obj;
                }
            } catch { }
            return null;
        }

        public static string Field(string key) {
            var r = Get();
            object v;
            // Gives an empty string rather than null for a missing record or key.
            return (r != null && r.TryGetValue(key, out v)) ? Convert.ToString(v) : "";
        }

        /// <summary>
        /// Null inputs are stored as empty strings and all values are trimmed; any exception,
        /// including directory creation, returns false.
        /// </summary>
        public static bool Save(string name, string mobile, string country, string email) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(File_));
                var sb = new StringBuilder("{");
                sb.Append("\"name\": ").Append(MiniJson.Str((name ?? "").Trim())).Append(", ");
                sb.Append("\"mobile\": ").Append(MiniJson.Str((mobile ?? "").Trim())).Append(", ");
                sb.Append("\"country\": ").Append(MiniJson.Str((country ?? "").Trim())).Append(", ");
                sb.Append("\"email\": ").Append(MiniJson.Str((email ?? "").Trim())).Append("}");
                // Written as UTF-8 without a byte-order mark.
                System.IO.File.WriteAllText(File_, sb.ToString(), new UTF8Encoding(false));
                return true;
            } catch { return false; }
        }
    }
}
