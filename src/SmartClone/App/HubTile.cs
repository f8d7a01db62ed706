using System.Drawing.Drawing2D;

namespace SmartClone.App;

/// <summary>Home tile: icon chip, title, a short text and an optional badge ("New", "Premium").</summary>
public class HubTile : HoverControl
{
    private readonly string _icon, _text, _badge;
    public Color Tint = Theme.Accent;

    public HubTile(string icon, string title, string text, string badge)
    {
        _icon = icon; Text = title; _text = text; _badge = badge;
        Size = new Size(300, 118);
        Margin = new Padding(0, 0, 12, 12);
        Font = Theme.UIBold;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool hot = Hover && Cursor == Cursors.Hand;
        using (var card = Clr.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 12))
        {
            using (var b = new SolidBrush(hot ? Theme.Hover : Theme.Surface)) g.FillPath(b, card);
            using (var pen = new Pen(hot ? Tint : Theme.Border)) g.DrawPath(pen, card);
        }
        using (var chip = Clr.Round(new RectangleF(16, 16, 40, 40), 10))
        using (var b = new SolidBrush(Clr.Mix(Theme.Surface, Tint, 0.18))) g.FillPath(b, chip);
        using (var f = Theme.F("Segoe UI Symbol", 15f))
            TextRenderer.DrawText(g, NavButton.Glyph(_icon), f, new Rectangle(16, 16, 40, 40), Tint,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        int right = Width - 16;
        if (!string.IsNullOrEmpty(_badge))
        {
            var sz = TextRenderer.MeasureText(_badge, Theme.Small);
            var pill = new RectangleF(right - sz.Width - 12, 18, sz.Width + 12, sz.Height + 4);
            using (var pp = Clr.Round(pill, pill.Height / 2))
            using (var b = new SolidBrush(Theme.BrandBg)) g.FillPath(b, pp);
            TextRenderer.DrawText(g, _badge, Theme.Small, Rectangle.Round(pill), Theme.Light ? Theme.BrandDeep : Theme.Brand,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            right = (int)pill.Left - 6;
        }
        TextRenderer.DrawText(g, Text, Font, new Rectangle(68, 16, right - 68, 40), Theme.Fg,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, _text, Theme.Small, new Rectangle(16, 64, Width - 32, Height - 70), Theme.Muted,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
