using System.Drawing.Drawing2D;

namespace SmartClone.App;

/// <summary>Nav rail entry: icon over a one- or two-line label; highlighted while its section is shown.</summary>
public class NavButton : HoverControl
{
    public readonly string Key;
    private readonly string _icon;
    private bool _selected;

    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }

    public NavButton(string icon, string label, string key)
    {
        _icon = icon; Text = label; Key = key;
        Size = new Size(94, 70);
        Margin = new Padding(1, 2, 1, 2);
        Font = Theme.NavFont;
    }

    /// <summary>The symbol drawn for an icon key (nav rail and Home tiles).</summary>
    public static string Glyph(string icon) => icon switch
    {
        "home" => "⌂", "chip" => "▣", "flask" => "⚗", "android" => "◧", "tv" => "▭",
        "chat" => "✉", "video" => "▶", "book" => "▤", "user" => "☺", "terminal" => "›_",
        _ => "•"
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Raised);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_selected || Hover)
            using (var p = Clr.Round(new RectangleF(6, 2, Width - 12, Height - 4), 10))
            using (var b = new SolidBrush(_selected ? Theme.AccentBg : Theme.Hover)) g.FillPath(b, p);
        var fg = _selected ? (Theme.Light ? Theme.Accent : Theme.Brand) : Hover ? Theme.Fg : Theme.Muted;
        using (var f = Theme.F("Segoe UI Symbol", 15f))
            TextRenderer.DrawText(g, Glyph(_icon), f, new Rectangle(0, 6, Width, 30), fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 36, Width, Height - 38), fg,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}
