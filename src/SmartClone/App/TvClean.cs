/*
 * Builds a TV debloat plan from a JSON profile of package lists for each vendor plus a shared
 * common list. Load turns the JSON into a Data object, and Build then takes the union of the
 * matching brand list and the common list and keeps only the ids that are installed. Each
 * installed id goes into one of three sorted buckets: protected core infrastructure, media, store,
 * input or launcher apps listed apart, or packages to select automatically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SmartClone.Hex;

namespace SmartClone.App
{
    // ---- TV Clean: debloat plan by vendor profile, media apps listed apart
    public static class TvClean
    {
        /// <summary>
        /// Parsed profile: brand keys are matched case-insensitively, and every array holds only
        /// non-empty strings.
        /// </summary>
        public sealed class Data
        {
            public string Credit = "";
            public Dictionary<string, string[]> Brands = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            public string[] Common = new string[0];
        }

        // core infra never auto-selected (media/voice/input/launcher still removable if matched)
        static readonly Regex Core = new Regex(
            @"^(android|com\.android\.systemui|com\.android\.shell|com\.android\.phone|com\.android\.settings|com\.android\.tv\.settings|com\.(google\.)?android\.(permissioncontroller|packageinstaller|ext\.services|ext\.shared|modulemetadata)|com\.google\.android\.overlay\.modules.*|com\.android\.providers\..*)$",
            RegexOptions.Compiled);
        static readonly Regex CoreOk = new Regex(@"^com\.android\.providers\.(calendar|contacts|userdictionary|blockednumber)$", RegexOptions.Compiled);
        static readonly Regex Keep = new Regex(@"netflix|youtube|amazonvideo|amazon\.avod|primevideo|disney|hotstar|sonyliv|zee5|jiocinema|\.jio|hbo|spotify|\bplex|\bkodi|mxplayer|\bvlc|\bprime\b|\.vending|android\.gms|android\.gsf|android\.play\.|inputmethod|latinime|gboard|mediashell|katniss|com\.google\.android\.tvlauncher|com\.google\.android\.apps\.tv\.launcherx|com\.google\.android\.leanbacklauncher", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static Data Load(string json)
        {
            var d = new Data();
            // A parse result that is not a JSON object gives an empty Data, so Build then finds
            // nothing to remove.
            var root = MiniJson.Parse(json) as Dictionary<string, object>;
            if (root == null) return d;
            if (root.TryGetValue("_credit", out var cr) && cr != null) d.Credit = cr.ToString();
            if (root.TryGetValue("brands", out var br) && br is Dictionary<string, object> bd)
                foreach (var kv in bd)
                    d.Brands[kv.Key] = (kv.Value as List<object>)?.Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToArray() ?? new string[0];
            if (root.TryGetValue("common", out var cm) && cm is List<object> cl)
                d.Common = cl.Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToArray();
            return d;
        }

        public sealed class Plan
        {
            /// <summary>
            /// Auto holds the ids to remove by default, and Media holds matches kept apart for the
            /// user to decide on.
            /// </summary>
            public List<string> Auto = new List<string>();
            public List<string> Media = new List<string>();
            public List<string> SkippedCore = new List<string>();
            public string Model = "", Brand = "";
            public bool BrandMatched;
        }

        // auto = installed packages in union(common, brands[brand]), minus core and keep patterns
        public static Plan Build(Data data, string brand, string model, IEnumerable<string> installed)
        {
            var p = new Plan { Brand = brand ?? "", Model = model ?? "" };
            // A null installed list becomes an empty set, so every bucket stays empty. Ids are
            // compared ordinally, so case must match exactly.
            var inst = new HashSet<string>(installed ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var list = new HashSet<string>(StringComparer.Ordinal);
            // Trimming and lowercasing mean " Sony " looks up "sony". An unknown brand leaves
            // BrandMatched false and only the common list applies.
            string key = (brand ?? "").Trim().ToLowerInvariant();
            if (key.Length > 0 && data.Brands.TryGetValue(key, out var bl)) { p.BrandMatched = true; foreach (var s in bl) list.Add(s); }
            // The HashSet collapses ids that appear in both the brand list and the common list.
            foreach (var s in data.Common) list.Add(s);
            foreach (var id in list)
            {
                if (!inst.Contains(id)) continue;
                // The core check runs before Keep, so a core id lands in SkippedCore even if it
                // also matches a media pattern. Only the four CoreOk providers fall through.
                if (Core.IsMatch(id) && !CoreOk.IsMatch(id)) { p.SkippedCore.Add(id); continue; }
                if (Keep.IsMatch(id)) p.Media.Add(id); else p.Auto.Add(id);
            }
            // HashSet iteration order is not defined, so each bucket is sorted to give a stable
            // display order.
            p.Auto.Sort(StringComparer.Ordinal); p.Media.Sort(StringComparer.Ordinal); p.SkippedCore.Sort(StringComparer.Ordinal);
            return p;
        }
    }
}
