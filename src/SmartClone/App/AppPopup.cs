using System.Globalization;
using System.Net.Http;
using SmartClone.Hex;

namespace SmartClone.App;

/// <summary>The hub's announcement popup: the newest active one on the server, shown once per id; its link opens through the caller.</summary>
public static class AppPopup
{
    private const string Url = "https://PROJECT_REF.supabase.co/rest/v1/app_popups?select=id,title,body,link&active=eq.true&order=created_at.desc&limit=1";

    public static void ShowIfAny(Form owner, Action<string> openLink)
    {
        Task.Run(async () =>
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Add("apikey", "SUPABASE_PUBLISHABLE_KEY");
            return await http.GetStringAsync(Url);
        }).ContinueWith(t =>
        {
            if (t.Exception != null || MiniJson.Parse(t.Result) is not List<object> rows || rows.Count == 0
                || rows[0] is not Dictionary<string, object> p) return;
            string S(string k) => p.TryGetValue(k, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
            var settings = new Settings();
            string id = S("id"), link = S("link");
            if (id.Length == 0 || settings.Get("popup_seen", "") == id) return;
            void Show()
            {
                if (owner.IsDisposed) return;
                settings.Set("popup_seen", id);
                if (link.Length == 0) AppDialog.Info(owner, S("title"), S("body"));
                else if (AppDialog.Confirm(owner, S("title"), S("body"), "Open") == DialogResult.Yes) openLink(link);
            }
            try { owner.BeginInvoke(Show); } catch { }
        });
    }
}
