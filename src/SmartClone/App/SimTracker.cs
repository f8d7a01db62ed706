using System.Net.Http;
using System.Text;
using SmartClone.Hex;

namespace SmartClone.App;

/// <summary>Counts the time the simulator is on screen (alive-beats while its tab is up) and reports it to the tracker.</summary>
public static class SimTracker
{
    private const string Url = "https://community-sim.example/api/sessions";
    private const double MaxGapSec = 45;           // a longer gap between beats: the tab was hidden meanwhile
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly object Gate = new();
    private static string _session;
    private static DateTime _last;
    private static double _pending;                // seconds counted, not yet sent

    public static void Open()
    {
        lock (Gate) { _session ??= Guid.NewGuid().ToString("N"); _last = DateTime.UtcNow; }
    }

    public static void Ping()
    {
        lock (Gate)
        {
            if (_session == null) return;
            var now = DateTime.UtcNow;
            double gap = (now - _last).TotalSeconds;
            if (gap > 0 && gap <= MaxGapSec) _pending += gap;
            _last = now;
        }
    }

    public static void Flush() => Send(false);

    /// <summary>Send the last of this session's time and end it, waiting at most <paramref name="ms"/>.</summary>
    public static void EndNow(int ms)
    {
        Ping();
        try { Send(true)?.Wait(ms); } catch { }
    }

    private static Task Send(bool end)
    {
        string body;
        lock (Gate)
        {
            if (_session == null || (!end && _pending < 1)) return null;
            int secs = (int)_pending;
            _pending -= secs;
            body = "{\"session\":" + MiniJson.Str(_session) + ",\"seconds\":" + secs + ",\"ended\":" + (end ? "true" : "false") + "}";
            if (end) _session = null;
        }
        var req = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        req.Headers.Add("apikey", "SUPABASE_PUBLISHABLE_KEY");
        return Http.SendAsync(req).ContinueWith(t => { _ = t.Exception; req.Dispose(); });
    }
}
