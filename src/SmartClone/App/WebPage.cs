using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SmartClone.App;

/// <summary>A hub page in WebView2: its live address when given (the local page if that can't load),
/// else the local page shipped in web/. Where the Edge WebView2 runtime can't start (e.g. under Mono)
/// a plain notice takes the control's place.</summary>
public class WebPage : Panel
{
    private const string Host = "hub.local";
    private static bool? _runtime;
    private static readonly string WebDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
    private readonly string _page, _liveUrl, _downloadDir;
    private readonly bool _searchCtrl, _systemMode, _fullAccess, _scrollbars;
    private WebView2 _view;
    private bool _started;

    public WebPage(string page, string liveUrl, bool searchCtrl, bool systemMode, string downloadDir,
                   bool concurrency, bool methodMode, bool fullAccess, bool scrollbars)
    {
        _page = page; _liveUrl = liveUrl; _downloadDir = downloadDir;
        _searchCtrl = searchCtrl; _systemMode = systemMode; _fullAccess = fullAccess; _scrollbars = scrollbars;
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        if (!RuntimeAvailable)
        {
            _started = true;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted,
                BackColor = Theme.Bg, Font = Theme.UI, UseMnemonic = false,
                Text = "This page needs the Microsoft Edge WebView2 Runtime, which is not available on this computer.\n\n" +
                       "Page: " + Path.Combine(WebDir, page) + (liveUrl != null ? "\nOnline: " + liveUrl : "")
            });
        }
    }

    /// <summary>True when the WebView2 runtime is installed; asked once (it throws where it can't load).</summary>
    public static bool RuntimeAvailable
    {
        get
        {
            if (_runtime == null)
                try { _runtime = !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
                catch { _runtime = false; }
            return _runtime.Value;
        }
    }

    /// <summary>Show / hide the browser (a hidden one stops rendering).</summary>
    public void SetActive(bool on) { if (_view != null) _view.Visible = on; }

    public void Reload() => _view?.CoreWebView2?.Reload();

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible && !_started) Start();
    }

    private async void Start()
    {
        _started = true;
        string local = "https://" + Host + "/" + _page;
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Settings.Dir, "WebView2"));
            _view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.Bg };
            Controls.Add(_view);
            await _view.EnsureCoreWebView2Async(env);
            var core = _view.CoreWebView2;
            core.Settings.AreBrowserAcceleratorKeysEnabled = _searchCtrl;
            core.Profile.PreferredColorScheme = _systemMode ? CoreWebView2PreferredColorScheme.Auto
                : Theme.Light ? CoreWebView2PreferredColorScheme.Light : CoreWebView2PreferredColorScheme.Dark;
            if (_downloadDir != null) core.Profile.DefaultDownloadFolderPath = _downloadDir;
            core.SetVirtualHostNameToFolderMapping(Host, WebDir,
                _fullAccess ? CoreWebView2HostResourceAccessKind.Allow : CoreWebView2HostResourceAccessKind.DenyCors);
            if (!_scrollbars)
                await core.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('DOMContentLoaded',function(){var s=document.createElement('style');s.textContent='::-webkit-scrollbar{display:none}';document.head.appendChild(s);});");
            core.NavigationCompleted += (s, e) => { if (!e.IsSuccess && _liveUrl != null && core.Source.StartsWith(_liveUrl, StringComparison.Ordinal)) core.Navigate(local); };
            _view.ZoomFactor = Theme.WebTextScale;
            core.Navigate(_liveUrl ?? local);
        }
        catch (Exception ex)
        {
            Controls.Clear();
            Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted,
                                     BackColor = Theme.Bg, Text = "This page could not start: " + ex.Message, UseMnemonic = false });
        }
    }
}
