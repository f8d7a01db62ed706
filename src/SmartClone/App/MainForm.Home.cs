using WinForms = System.Windows.Forms;

namespace SmartClone.App;

/// <summary>Home page extras: the mascot (placeholder art) in the right column and the chat bar
/// that opens the BRASALIA AI panel.</summary>
public partial class MainForm : WinForms.Form
{
    const int ChatH = 480;
    static readonly Dictionary<string, string> MascotLines = new()
    {
        ["menu"] = "Everything lives in the menu on the left - pick a tool or a lab to start.",
    };

    Point _mascotOffset;
    WinForms.PictureBox _mascotPic;
    WinForms.Label _mascotBubble;
    Image _mascotArt;
    DateTime _sayUntil;
    bool _mascotLeft;
    int _gazeStep;

    WinForms.Control BuildHomeMascot()
    {
        var art = typeof(MainForm).Assembly.GetManifestResourceStream("SmartClone.mascot.png");
        if (art != null) _mascotArt = Image.FromStream(art);
        _mascotHost = new WinForms.Panel { Dock = WinForms.DockStyle.Right, Width = MascotW, BackColor = Theme.Bg };
        _mascotBubble = new WinForms.Label
        {
            Location = new Point(20, 16), Size = new Size(MascotW - 40, 64), Visible = false, UseMnemonic = false,
            BackColor = Theme.Surface, ForeColor = Theme.Fg, Font = Theme.UI, Padding = new WinForms.Padding(10, 6, 10, 6)
        };
        _mascotPic = new WinForms.PictureBox { Location = new Point(60, 96), Size = new Size(240, 320), BackColor = Theme.Bg };
        _mascotPic.Paint += (s, e) =>
        {
            if (_mascotArt == null) return;
            if (_mascotLeft) { e.Graphics.TranslateTransform(_mascotPic.Width, 0); e.Graphics.ScaleTransform(-1, 1); }
            e.Graphics.DrawImage(_mascotArt, new Rectangle(Point.Empty, _mascotPic.Size));
        };
        _mascotHost.Controls.Add(_mascotBubble);
        _mascotHost.Controls.Add(_mascotPic);
        return _mascotHost;
    }

    // The mascot faces the pointer and bobs at head height (a little higher as the page scrolls down).
    void StartGaze()
    {
        if (_gazeTimer != null) return;
        _gazeTimer = new System.Windows.Forms.Timer { Interval = 50 };
        _gazeTimer.Tick += (s, e) =>
        {
            if (_mascotPic == null || !_mascotHost.Visible || !_mascotPic.IsHandleCreated) return;
            bool talking = DateTime.Now < _sayUntil;
            if (_mascotBubble.Visible != talking) _mascotBubble.Visible = talking;
            _mascotLeft = _mascotPic.PointToClient(Cursor.Position).X < _mascotPic.Width / 2;
            _mascotPic.Top = 96 + (int)Math.Round(Math.Sin(_gazeStep++ * 0.1) * 4) + Math.Max(-40, _mascotOffset.Y / 8);
            _mascotPic.Invalidate();
        };
        _gazeTimer.Start();
    }

    void MascotSay(string key)
    {
        if (_mascotBubble == null || !MascotLines.TryGetValue(key, out var line)) return;
        _mascotBubble.Text = line;
        _sayUntil = DateTime.Now.AddSeconds(4);
    }

    WinForms.Control BuildChatBar()
    {
        _chatBar = new WinForms.Panel { Dock = WinForms.DockStyle.Bottom, Height = 64, BackColor = Theme.Bg, Padding = new WinForms.Padding(16, 10, 16, 12) };
        var box = new BoxPanel { Dock = WinForms.DockStyle.Fill, Padding = new WinForms.Padding(12, 8, 6, 4) };
        var ask = new WinForms.TextBox
        {
            Dock = WinForms.DockStyle.Fill, BorderStyle = WinForms.BorderStyle.None, BackColor = Theme.Surface,
            ForeColor = Theme.Muted, Font = Theme.UI, Text = "Ask BRASALIA AI about a fault…", TabStop = false
        };
        var send = new IconButton("send", true) { Dock = WinForms.DockStyle.Right, Size = new Size(34, 34) };
        void Open() { _chatExpanded = true; RefreshChatLayout(); }
        ask.Click += (s, e) => Open();
        ask.KeyDown += (s, e) => { if (e.KeyCode == WinForms.Keys.Enter) { e.SuppressKeyPress = true; Open(); } };
        send.Click += (s, e) => Open();
        box.Controls.Add(ask);
        box.Controls.Add(send);
        _chatBar.Controls.Add(box);
        return _chatBar;
    }

    WinForms.Panel BuildChatPanel()
    {
        _chatPanel = new BoxPanel { Visible = false, BackColor = Theme.Bg };
        var head = new WinForms.Panel { Dock = WinForms.DockStyle.Top, Height = 40, BackColor = Theme.Surface };
        var close = MakeButton("✕", "quiet", 36);
        close.Dock = WinForms.DockStyle.Right;
        close.Click += (s, e) => ChatCollapse();
        head.Controls.Add(close);
        head.Controls.Add(new WinForms.Label { Text = "BRASALIA AI", Font = Theme.UIBold, ForeColor = Theme.Fg, AutoSize = true,
                                               Location = new Point(12, 11), BackColor = Theme.Surface });
        _chatHost = new WinForms.Panel { Dock = WinForms.DockStyle.Fill, BackColor = Theme.Bg, Padding = new WinForms.Padding(8) };
        _chatHost.Controls.Add(new AiComingSoon { Dock = WinForms.DockStyle.Fill });
        _chatPanel.Controls.Add(_chatHost);
        _chatPanel.Controls.Add(head);
        return _chatPanel;
    }

    void ChatCollapse()
    {
        if (!_chatExpanded) return;
        _chatExpanded = false;
        RefreshChatLayout();
    }

    // The chat panel floats over the mascot's column, just above the chat bar; the column shows on wide windows only.
    void RefreshChatLayout()
    {
        var page = _chatBar?.Parent;
        if (page == null || _chatPanel == null || _mascotHost == null) return;
        _mascotHost.Visible = page.ClientSize.Width >= MascotMinWidth;
        int h = Math.Max(0, Math.Min(ChatH, _chatBar.Top - 16));
        _chatPanel.Bounds = new Rectangle(page.ClientSize.Width - MascotW + 8, _chatBar.Top - h - 8, MascotW - 16, h);
        _chatPanel.Visible = _chatExpanded;
        if (_chatExpanded) _chatPanel.BringToFront();
    }

    // The furthest any scrollable control in the tree is scrolled down (0 when none is).
    static int LargestScrollable(WinForms.Control.ControlCollection controls)
    {
        int best = 0;
        foreach (WinForms.Control c in controls)
        {
            if (c is WinForms.ScrollableControl sc && sc.AutoScroll) best = Math.Max(best, sc.VerticalScroll.Value);
            best = Math.Max(best, LargestScrollable(c.Controls));
        }
        return best;
    }
}
