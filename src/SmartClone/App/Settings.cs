/*
 * Keeps key/value settings in memory and mirrors them to a key=value text file in the per-user
 * application data folder. The constructor loads the file once. Set updates one key and rewrites
 * the whole file under the same lock that Get reads with. Read and write errors are swallowed, so
 * the in-memory values stay in use.
 */
namespace SmartClone.App;

using System.IO;
using System.Text;

/// <summary>Persisted settings in %AppData%\SmartCloneCS\settings.ini (key=value, one per line).</summary>
public class Settings
{
    public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SmartCloneCS");
    private static string FilePath => Path.Combine(Dir, "settings.ini");
    private readonly Dictionary<string, string> _v = [];
    private readonly object _lock = new();

    public Settings()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                // Splits at the first '=', so values may contain '='. Lines with no '=' or
                // starting with one are skipped, both sides are trimmed, and a repeated key keeps
                // its last value.
                if (i > 0) _v[line[..i].Trim()] = line[(i + 1)..].Trim();
            }
        }
        catch { }
    }

    public string Get(string key, string def = "")
    {
        lock (_lock) return _v.TryGetValue(key, out var v) ? v : def;
    }

    public bool GetBool(string key, bool def = false)
    {
        // A missing key falls back to "1" or "0" taken from def. Only "1" or "true" in any case
        // reads as true, so "yes" reads as false.
        var v = Get(key, def ? "1" : "0");
        return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public void Set(string key, string value)
    {
        lock (_lock)
        {
            // CR and LF are removed so each entry stays on one line and reloads intact. A null
            // value is stored as empty.
            _v[key] = (value ?? "").Replace("\r", "").Replace("\n", "");
            try
            {
                Directory.CreateDirectory(Dir);
                var sb = new StringBuilder();
                foreach (var kv in _v) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }

    /// <summary>Where saved results go: the user's chosen save_dir setting, else Documents\SmartClone.</summary>
    public string SaveDir
    {
        get
        {
            var d = Get("save_dir", "");
            if (string.IsNullOrEmpty(d)) d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SmartClone");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }
    }
}
