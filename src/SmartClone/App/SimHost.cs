using System.Drawing;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>The site simulator, embedded as a dockable tab: a borderless top-level owned by the main form and
/// WebView2-backed, positioned over this host's screen rect on show/move/resize/hide.</summary>
public sealed class SimHost : Panel
{
    private sealed class Overlay : Form
    {
        public Overlay()
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
        }
        protected override bool ShowWithoutActivation => true;          // shown without taking focus from the main form
        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ExStyle |= 0x80; return cp; }   // WS_EX_TOOLWINDOW — owned, but no taskbar button or alt-tab entry
        }
    }

    private readonly string _page, _liveUrl;
    private Overlay _ov;
    private WebPage _web;
    private Form _main;
    private int _menusOpen;
    private Rectangle _last;
    private readonly WinTimer _track = new() { Interval = 250 };      // 4 Hz position tracking
    private readonly WinTimer _beat = new() { Interval = 30000 };    // alive-beat; ticks only while the tab is up

    public SimHost(string page, string liveUrl)
    {
        _page = page; _liveUrl = liveUrl;
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        _track.Tick += (s, e) => Sync();
        _beat.Tick += (s, e) => { SimTracker.Ping(); SimTracker.Flush(); };
        // Live moves/resizes of the host panel (divider drags, first layout) follow the host.
        SizeChanged += (s, e) => Sync();
        LocationChanged += (s, e) => Sync();
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Hook(); Sync(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Hook(); Sync(); }

    /// <summary>Hook the main form's move/resize/minimize/close + topmost menu popups once the host is parented.</summary>
    private void Hook()
    {
        var f = FindForm();
        if (f == null || f == _main) return;
        _main = f;
        f.Move += (s, e) => Sync();
        f.Resize += (s, e) => Sync();
        f.VisibleChanged += (s, e) => Sync();
        f.FormClosed += (s, e) => { _track.Stop(); _beat.Stop(); if (_ov != null && !_ov.IsDisposed) _ov.Close(); };
        if (f.MainMenuStrip is MenuStrip ms) foreach (ToolStripItem it in ms.Items)
            if (it is ToolStripMenuItem top)
            {
                top.DropDownOpened += (s, e) => { _menusOpen++; Sync(); };
                top.DropDownClosed += (s, e) => { _menusOpen = Math.Max(0, _menusOpen - 1); Sync(); };
            }
    }

    /// <summary>Park the overlay over this host's client area when legitimately visible; hide it when anything
    /// should cover the page — owner minimized or hidden, the host hidden or too small, or a form menu open on top.</summary>
    private void Sync()
    {
        if (IsDisposed) return;
        var f = _main;
        bool show = f != null && Visible && IsHandleCreated && f.Visible
                    && f.WindowState != FormWindowState.Minimized && _menusOpen == 0
                    && Width > 20 && Height > 20;
        if (!show)
        {
            _track.Stop();
            _beat.Stop();
            if (_ov != null && !_ov.IsDisposed && _ov.Visible)
            {
                _web?.SetActive(false);
                _ov.Hide();
            }
            return;
        }
        if (_ov == null || _ov.IsDisposed)            // built lazily at first show, after the main window exists
        {
            _ov = new Overlay { BackColor = Theme.Bg };
            _web = new WebPage(_page, _liveUrl, searchCtrl: false, systemMode: true, downloadDir: null, concurrency: false, methodMode: true, fullAccess: false, scrollbars: true);
            SimTracker.Open();
            _ov.Controls.Add(_web);
        }
        var r = RectangleToScreen(ClientRectangle);
        if (r != _last || !_ov.Visible) { _last = r; _ov.Bounds = r; }
        if (!_ov.Visible)
        {
            _ov.Show(f);
            _web?.SetActive(true);
            SimTracker.Ping();
            _beat.Start();
        }
        _track.Start();
    }

    /// <summary>Reload the simulator page.</summary>
    public void Reload() => _web?.Reload();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _track.Stop(); _beat.Stop();
            _ov?.Dispose();                            // also disposes the embedded page
            _ov = null; _web = null;
            _track.Dispose(); _beat.Dispose();
        }
        base.Dispose(disposing);
    }
}
