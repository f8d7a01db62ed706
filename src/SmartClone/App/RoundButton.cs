using System.Drawing.Drawing2D;

namespace SmartClone.App;

/// <summary>Big circular action button: a bold word with a small line under it, filled with its tint.</summary>
public class RoundButton : HoverControl
{
    private bool _press;
    public string Sub = "";
    public Color Tint = Theme.Accent;

    public RoundButton()
    {
        Size = new Size(132, 132);
    }

    protected override void OnMouseLeave(EventArgs e) { _press = false; base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _press = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _press = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var fill = !Enabled ? Theme.Overlay : _press ? Clr.Darken(Tint, .12) : Hover ? Clr.Lighten(Tint, .12) : Tint;
        int d = Math.Min(Width, Height) - 4;
        var r = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
        using (var b = new SolidBrush(fill)) g.FillEllipse(b, r);
        var ink = Enabled ? Theme.OnBright : Theme.FgDim;
        TextRenderer.DrawText(g, Text, Theme.Title, new Rectangle(r.X, r.Y, r.Width, r.Height / 2 + 8), ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, Sub, Theme.BtnSm, new Rectangle(r.X, r.Y + r.Height / 2 + 8, r.Width, r.Height / 2 - 8), ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.NoPrefix);
    }
}
