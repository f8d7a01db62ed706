using System.IO;
using System.Text;
using SmartClone.Hex;

namespace SmartClone.App;

/// <summary>Records one UART session under DefaultDir: &lt;id&gt;.log (received text, sent bytes and
/// events with their time) and &lt;id&gt;.json (summary); the board result joins as &lt;id&gt;.outcome.json.</summary>
public class UartSessionRecorder
{
    public static string DefaultDir => Path.Combine(Settings.Dir, "uart_sessions");
    public static readonly string[] Symptoms = { "No picture / black screen", "Boot loop", "Stuck on logo", "Standby only / no boot",
        "Recovery loop", "Hash does not match (vbmeta)", "eMMC errors", "Other" };
    public static readonly string[] Fixes = { "Firmware reflashed", "Factory reset / wipe", "vbmeta rescue", "Partition rewritten",
        "Logo changed", "eMMC replaced", "Board replaced", "No fix" };
    public static readonly string[] Outcomes = { "fixed", "not_fixed", "in_progress", "testing" };

    readonly string _dir;
    readonly object _lock = new();
    StreamWriter _log;
    DateTime _t0;
    long _bytesRx, _bytesTx;

    public string SessionId { get; }
    public int Baud;
    public string LineEnding = "", AppVersion = "", ToolFw = "", ToolSerial = "", PcId = "";
    public bool AutoCatchFired;
    public int LinesRx { get; private set; }

    public UartSessionRecorder(string dir, string sessionId)
    {
        _dir = dir ?? DefaultDir;
        SessionId = sessionId ?? DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    string PathOf(string ext) => Path.Combine(_dir, SessionId + ext);

    public void Start()
    {
        Directory.CreateDirectory(_dir);
        _t0 = DateTime.Now;
        _log = new StreamWriter(PathOf(".log"), false, new UTF8Encoding(false));
        Event($"open {Baud} baud");
    }

    public void OnRx(string chunk, int bytes)
    {
        lock (_lock)
        {
            if (_log == null) return;
            _bytesRx += bytes;
            foreach (char c in chunk) if (c == '\n') LinesRx++;
            _log.Write(chunk);
        }
    }

    public void OnTx(byte[] raw)
    {
        var sb = new StringBuilder();
        foreach (byte b in raw) sb.Append(b >= 32 && b < 127 ? ((char)b).ToString() : $"<{b:X2}>");
        lock (_lock) { _bytesTx += raw.Length; Mark("tx", sb.ToString()); }
    }

    public void Event(string text) { lock (_lock) Mark("event", text); }

    void Mark(string kind, string text) => _log?.Write($"\n[{kind} +{(DateTime.Now - _t0).TotalSeconds:0.0}s] {text}\n");

    /// <summary>Closes the session; keeps it (true) only when the board sent at least one line.</summary>
    public bool Finish(string reason)
    {
        lock (_lock)
        {
            if (_log == null) return false;
            Mark("event", "close: " + reason);
            _log.Dispose(); _log = null;
            if (LinesRx == 0) { File.Delete(PathOf(".log")); return false; }
            File.WriteAllText(PathOf(".json"), "{" + string.Join(",", new[]
            {
                Kv("session", SessionId), Kv("started", _t0.ToString("o")), Kv("ended", DateTime.Now.ToString("o")), Kv("reason", reason),
                "\"baud\":" + Baud, Kv("line_ending", LineEnding), Kv("app_version", AppVersion), Kv("tool_fw", ToolFw),
                Kv("tool_serial", ToolSerial), Kv("pc_id", PcId), "\"lines_rx\":" + LinesRx, "\"bytes_rx\":" + _bytesRx,
                "\"bytes_tx\":" + _bytesTx, "\"auto_catch\":" + (AutoCatchFired ? "true" : "false"),
            }) + "}");
            return true;
        }
    }

    static string Kv(string k, string v) => MiniJson.Str(k) + ":" + MiniJson.Str(v);

    public static void RecordOutcome(string dir, string sessionId, string brand, string model, string board,
        string symptom, string outcome, string fix, string notes, DateTime when)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, sessionId + ".outcome.json"), "{" + string.Join(",", new[]
        {
            Kv("session", sessionId), Kv("tv_brand", brand.Trim()), Kv("tv_model", model.Trim()), Kv("board_id", board.Trim()),
            Kv("symptom", symptom), Kv("outcome", outcome), Kv("fix", fix), Kv("notes", notes), Kv("time", when.ToString("o")),
        }) + "}");
    }

    /// <summary>Distinct values the user gave for a field in earlier board results, newest first.</summary>
    public static List<string> RecentValues(string dir, string field, int max)
    {
        var vals = new List<string>();
        if (!Directory.Exists(dir)) return vals;
        foreach (var f in new DirectoryInfo(dir).GetFiles("*.outcome.json").OrderByDescending(f => f.LastWriteTimeUtc))
        {
            try
            {
                if (MiniJson.Parse(File.ReadAllText(f.FullName)) is Dictionary<string, object> o && o.TryGetValue(field, out var v)
                    && v is string s && s.Length > 0 && !vals.Contains(s)) vals.Add(s);
            }
            catch (FormatException) { }
            if (vals.Count >= max) break;
        }
        return vals;
    }
}
