/*
 * Loads a JSON file into a JsonNode tree and writes such trees back in Python's json.dumps layout,
 * and renders nodes the way Python's str() and truthiness would. Read converts the parsed document
 * into nodes, keeping each scalar as a cloned JsonElement so number tokens survive unchanged. Dump
 * walks the tree and hands scalars to Scalar, which handles both those elements and plain CLR
 * values set by other code. Number and Float produce numeric text, Str escapes strings, and PyStr,
 * Repr and Truthy serve string formatting and conditions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SmartClone.WebOs
{
    // Reads and writes JSON the way Python's json module does, so that a
    // file re-saved here diffs cleanly against one written by Python.
    //
    //  - key ORDER is preserved (JsonObject keeps insertion order).
    //  - output follows json.dumps(indent=4): ",\n" between items,
    //    ": " after keys, \uXXXX escaping of non-ASCII, floats in
    //    Python's repr form (0.1, 1e+16, 1e-05), integers kept exact,
    //    and whole floats keep their ".0".
    public static class PyJson
    {
        // ---- read ---------------------------------------------------------
        public static JsonObject Read(string path)
        {
            using (var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8)))
            {
                // A JSON null root becomes C# null and fails the cast like an array or scalar
                // root, so only an object passes.
                var root = Convert(doc.RootElement) as JsonObject;
                if (root == null)
                    throw new PakException(Path.GetFileName(path) + " is not a JSON object.");
                return root;
            }
        }

        static JsonNode Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var o = new JsonObject();
                    foreach (var p in e.EnumerateObject())
                        o[p.Name] = Convert(p.Value);
                    return o;
                case JsonValueKind.Array:
                    var arr = new JsonArray();
                    foreach (var it in e.EnumerateArray())
                        arr.Add(Convert(it));
                    return arr;
                case JsonValueKind.Null:
                    // JSON null is stored as a C# null child; Dump renders it as null and PyStr as
                    // None.
                    return null;
                // Clone detaches the element from the JsonDocument, which is disposed when Read
                // returns.
                default:
                    // scalar kept as the original element, numeric token verbatim
                    return JsonValue.Create(e.Clone());
            }
        }

        // ---- write --------------------------------------------------------
        public static void Write(string path, JsonNode doc, int indent = 4)
        {
            // Only structural newlines become CRLF, since Str escapes line breaks inside strings;
            // with every non-ASCII character escaped, the BOM-less UTF-8 output is plain ASCII.
            File.WriteAllText(path, Dumps(doc, indent).Replace("\n", "\r\n"), new UTF8Encoding(false));
        }

        public static string Dumps(JsonNode node, int indent = 4)
        {
            var sb = new StringBuilder();
            Dump(sb, node, 0, indent);
            return sb.ToString();
        }

        static void Dump(StringBuilder sb, JsonNode node, int level, int indent)
        {
            var obj = node as JsonObject;
            if (obj != null)
            {
                // Empty containers print inline as {} and [] with no inner newline.
                if (obj.Count == 0) { sb.Append("{}"); return; }
                sb.Append("{\n");
                int c = 0;
                foreach (var kv in obj)
                {
                    if (c++ > 0) sb.Append(",\n");
                    // Children sit indent × (level + 1) spaces in: with indent 4, {"a": [1]}
                    // prints as {, then four spaces and "a": [, eight spaces and 1, four spaces
                    // and ], then }.
                    sb.Append(' ', indent * (level + 1));
                    Str(sb, kv.Key);
                    sb.Append(": ");
                    Dump(sb, kv.Value, level + 1, indent);
                }
                sb.Append('\n').Append(' ', indent * level).Append('}');
                return;
            }
            var arr = node as JsonArray;
            if (arr != null)
            {
                if (arr.Count == 0) { sb.Append("[]"); return; }
                sb.Append("[\n");
                for (int i = 0; i < arr.Count; i++)
                {
                    if (i > 0) sb.Append(",\n");
                    sb.Append(' ', indent * (level + 1));
                    Dump(sb, arr[i], level + 1, indent);
                }
                sb.Append('\n').Append(' ', indent * level).Append(']');
                return;
            }
            // Anything that is not a container, including a null child, is rendered by Scalar.
            sb.Append(Scalar(node as JsonValue, false));
        }

        // pyStr: render as Python's str() - strings unquoted,
        // booleans as True/False and null as None.
        static string Scalar(JsonValue v, bool pyStr)
        {
            if (v == null) return pyStr ? "None" : "null";
            JsonElement e;
            // Values that came from Read are JsonElements; numbers go through Number so the
            // original token decides the output.
            if (v.TryGetValue<JsonElement>(out e))
            {
                switch (e.ValueKind)
                {
                    case JsonValueKind.String: return pyStr ? e.GetString() : Quote(e.GetString());
                    case JsonValueKind.True:   return pyStr ? "True" : "true";
                    case JsonValueKind.False:  return pyStr ? "False" : "false";
                    case JsonValueKind.Null:   return pyStr ? "None" : "null";
                    case JsonValueKind.Number: return Number(e.GetRawText());
                }
            }
            // CLR values are tried in the order bool, string, int, long, double; anything else
            // falls back to the serializer's own text.
            bool b;
            if (v.TryGetValue<bool>(out b)) return pyStr ? (b ? "True" : "False") : (b ? "true" : "false");
            string s;
            if (v.TryGetValue<string>(out s)) return pyStr ? s : Quote(s);
            int i32;
            if (v.TryGetValue<int>(out i32)) return i32.ToString(CultureInfo.InvariantCulture);
            long i64;
            if (v.TryGetValue<long>(out i64)) return i64.ToString(CultureInfo.InvariantCulture);
            double dv;
            if (v.TryGetValue<double>(out dv)) return Float(dv);
            return v.ToJsonString();
        }

        // ---- Python string / number repr ---------------------------------
        internal static string Quote(string s)
        {
            var sb = new StringBuilder();
            Str(sb, s);
            return sb.ToString();
        }

        static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20 || c > 0x7e)
                            sb.Append("\\u").Append(((int)c).ToString("x4")); // Python json.dumps
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// An integer token beyond long range, such as 12345678901234567890, is still written digit
        /// for digit because it is never parsed.
        /// </summary>
        static string Number(string raw)
        {
            // integer tokens pass through unchanged; floats are re-rendered
            if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0)
                return raw == "-0" ? "0" : raw;
            // The minus is stripped and applied by negation, so a token like -0.0 yields negative
            // zero, which Float prints as -0.0.
            return Float(raw[0] == '-' ? -double.Parse(raw.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture) : double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        static string Float(double d)
        {
            if (double.IsNaN(d)) return "NaN";
            if (double.IsPositiveInfinity(d)) return "Infinity";
            if (double.IsNegativeInfinity(d)) return "-Infinity";
            // 1 / d is negative only for −0.0 among zeros, so negative zero keeps its sign.
            string sign = (d < 0 || (d == 0 && 1 / d < 0)) ? "-" : "";
            d = Math.Abs(d);
            if (d == 0) return sign + "0.0";

            // shortest round-trip digits normalised to d.dddd x 10^exp
            string rt = d.ToString("R", CultureInfo.InvariantCulture);
            // After normalising, the value equals 0.digits × 10^exp; 123.45 gives digits 12345 and
            // exp 3.
            string digits; int exp;
            int ax = rt.IndexOfAny(new[] { 'E', 'e' });
            if (ax >= 0)
            {
                string m = rt.Substring(0, ax);
                int exv = int.Parse(rt.Substring(ax + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                int dotM = m.IndexOf('.');
                digits = m.Replace(".", "");
                // For "1E+16": m is "1" with no dot, so exp = 1 + 16 = 17; for "1.5E-05", dotM is
                // 1 and exp = 1 − 5 = −4.
                exp = (dotM < 0 ? m.Length : dotM) + exv;
            }
            else
            {
                int dot = rt.IndexOf('.');
                string ip = dot < 0 ? rt : rt.Substring(0, dot);
                string fp = dot < 0 ? "" : rt.Substring(dot + 1);
                digits = ip + fp;
                exp = ip.Length; // decimal exponent of the leading digit
            }
            int lead = 0;
            while (lead < digits.Length - 1 && digits[lead] == '0') lead++;
            // Leading zeros move into exp and trailing zeros are dropped: "0.1" gives digits "01",
            // exp 1, then "1", exp 0; 100 gives "1", exp 3. The loop always keeps at least one
            // digit.
            digits = digits.Substring(lead).TrimEnd('0');
            exp -= lead;
            if (digits.Length == 0) digits = "0";

            // Scientific form applies below 1e-4 or from 1e16 up: exp 17 gives 1e+16, exp −4 gives
            // 1e-05, with the exponent padded to two digits.
            if (exp <= -4 || exp > 16)
            {
                int pe = exp - 1;
                string mant = digits.Length == 1 ? digits : digits[0] + "." + digits.Substring(1);
                return sign + mant + "e" + (pe < 0 ? "-" : "+") + Math.Abs(pe).ToString("00", CultureInfo.InvariantCulture);
            }
            // exp 0 covers 0.1 as "0." + "" + "1"; exp −3 puts three zeros after the point, so
            // 0.000123 stays positional.
            if (exp <= 0)
                return sign + "0." + new string('0', -exp) + digits;
            // Whole numbers get trailing zeros and ".0": digits "1" with exp 3 gives 100.0.
            if (exp >= digits.Length)
                return sign + digits + new string('0', exp - digits.Length) + ".0";
            return sign + digits.Substring(0, exp) + "." + digits.Substring(exp);
        }

        // ---- Python str()/f-string conversions ---------------------------
        public static string PyStr(this JsonNode node)
        {
            if (node == null) return "None";
            var v = node as JsonValue;
            if (v != null) return Scalar(v, true);
            // Containers use Repr's form, with single-quoted strings and ", " separators.
            return Repr(node); // str(['a.dt']) == "['a.dt']"
        }

        static string Repr(JsonNode node)
        {
            if (node == null) return "None";
            var obj = node as JsonObject;
            if (obj != null)
            {
                var sb = new System.Collections.Generic.List<string>();
                foreach (var kv in obj)
                    sb.Add(ReprStr(kv.Key) + ": " + Repr(kv.Value));
                return "{" + string.Join(", ", sb.ToArray()) + "}";
            }
            var arr = node as JsonArray;
            if (arr != null)
            {
                var sb = new System.Collections.Generic.List<string>();
                foreach (var it in arr) sb.Add(Repr(it));
                return "[" + string.Join(", ", sb.ToArray()) + "]";
            }
            // Only a JsonValue can remain after the object and array checks.
            var v = (JsonValue)node;
            JsonElement e;
            if (v.TryGetValue<JsonElement>(out e) && e.ValueKind == JsonValueKind.String)
                return ReprStr(e.GetString());
            string s;
            if (v.TryGetValue<string>(out s)) return ReprStr(s);
            // Non-string scalars print as str() would: True, False, None or the number text.
            return Scalar(v, true);
        }

        static string ReprStr(string s)
        {
            // Backslashes are escaped first so the backslashes added for quotes and control
            // characters are not doubled.
            return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'")
                          .Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "'";
        }

        /// <summary>
        /// Follows Python truthiness: null, false, empty string, empty container and numeric zero
        /// are false.
        /// </summary>
        public static bool Truthy(JsonNode node)
        {
            if (node == null) return false;
            var obj = node as JsonObject;
            if (obj != null) return obj.Count > 0;
            var arr = node as JsonArray;
            if (arr != null) return arr.Count > 0;
            var v = (JsonValue)node;
            JsonElement e;
            if (v.TryGetValue<JsonElement>(out e))
                switch (e.ValueKind)
                {
                    case JsonValueKind.True:   return true;
                    case JsonValueKind.False:
                    case JsonValueKind.Null:   return false;
                    case JsonValueKind.String: return e.GetString().Length > 0;
                    // Any numeric token is read as double, so 0, 0.0 and -0 are all false.
                    case JsonValueKind.Number: return e.GetDouble() != 0;
                }
            bool b;
            if (v.TryGetValue<bool>(out b)) return b;
            string s;
            if (v.TryGetValue<string>(out s)) return s.Length > 0;
            int i32;
            if (v.TryGetValue<int>(out i32)) return i32 != 0;
            long i64;
            if (v.TryGetValue<long>(out i64)) return i64 != 0;
            double dv;
            if (v.TryGetValue<double>(out dv)) return dv != 0;
            // A value of an unrecognised type counts as true.
            return true;
        }

        // Parses a number and truncates it toward zero, as int(float(text)).
        public static bool TryPyInt(string text, out long value)
        {
            value = 0;
            double d;
            // A null text is treated as empty and fails to parse.
            if (!double.TryParse((text ?? "").Trim(), NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out d))
                return false;
            // Bounding at 9.2e18 keeps the cast inside long's range of about ±9.22e18, and NaN and
            // infinities are refused; "-2.7" gives -2 and "1e3" gives 1000.
            if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 9.2e18)
                return false;
            value = (long)Math.Truncate(d);
            return true;
        }
    }
}
