using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using SmartClone.Hex;

namespace SmartClone.App;

/// <summary>Sends finished UART sessions (and their board results) to UART Insights when the user agreed
/// to share them (setting uart_share_consent = 1), with passwords, keys, tokens and e-mails removed.
/// A sent session gets a &lt;id&gt;.sent mark; a board result recorded later sends it again.</summary>
public static class UartUploader
{
    public const string Endpoint = "https://console-log-review.example/api/uart/sessions";
    public static event Action<string> Log;
    static int _busy, _again;

    static readonly Regex[] Secrets =
    {
        new(@"[\w.+-]+@[\w-]+\.[\w.-]+"),
        new(@"(?i)\b(pass(word|wd)?|psk|wpa_passphrase|wifi_?key|token|secret|api_?key)\b(\s*[:=]\s*|\s+)\S+"),
    };

    public static void Kick(string dir)
    {
        _again = 1;                                      // a kick during a run makes it go round once more
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        Task.Run(async () =>
        {
            try { while (Interlocked.Exchange(ref _again, 0) == 1) await SendAll(dir ?? UartSessionRecorder.DefaultDir); }
            catch (Exception ex) { Log?.Invoke("UART log sharing: " + ex.GetBaseException().Message); }
            finally { _busy = 0; }
        });
    }

    static async Task SendAll(string dir)
    {
        if (new Settings().Get("uart_share_consent", "") != "1" || !Directory.Exists(dir)) return;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        int sent = 0;
        foreach (var meta in Directory.GetFiles(dir, "*.json"))
        {
            if (meta.EndsWith(".outcome.json")) continue;
            string id = Path.GetFileNameWithoutExtension(meta), mark = Path.Combine(dir, id + ".sent"),
                   outcome = Path.Combine(dir, id + ".outcome.json"), log = Path.Combine(dir, id + ".log");
            if (File.Exists(mark) && (!File.Exists(outcome) || File.GetLastWriteTimeUtc(outcome) <= File.GetLastWriteTimeUtc(mark))) continue;
            var read = DateTime.UtcNow;                      // a board result saved while this one is sent goes next time
            string body = "{\"session\":" + File.ReadAllText(meta) + ",\"outcome\":" + (File.Exists(outcome) ? RedactJson(File.ReadAllText(outcome)) : "null")
                        + ",\"log\":" + MiniJson.Str(File.Exists(log) ? Redact(File.ReadAllText(log)) : "") + "}";
            using var r = await http.PostAsync(Endpoint, new StringContent(body, Encoding.UTF8, "application/json"));
            if (!r.IsSuccessStatusCode) { Log?.Invoke($"UART log sharing refused ({(int)r.StatusCode})"); return; }
            File.WriteAllText(mark, read.ToString("o"));
            File.SetLastWriteTimeUtc(mark, read);
            sent++;
        }
        if (sent > 0) Log?.Invoke($"Shared {sent} UART session log(s) with BRASALIA");
    }

    static string Redact(string s)
    {
        foreach (var rx in Secrets) s = rx.Replace(s, "[removed]");
        return s;
    }

    static string RedactJson(string json) =>
        Regex.Replace(json, @"""(?:[^""\\]|\\.)*""",
            m => MiniJson.Str(Redact((string)MiniJson.Parse(m.Value))));
}
