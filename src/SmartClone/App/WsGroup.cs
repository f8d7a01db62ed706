namespace SmartClone.App;

/// <summary>A titled, framed box on the webOS Studio pages (title drawn in the top padding).</summary>
public class WsGroup : Panel
{
    public WsGroup()
    {
        BackColor = Theme.Bg;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 8, Width - 1, Height - 9);
        var sz = TextRenderer.MeasureText(Text, Theme.UIBold);
        using (var b = new SolidBrush(BackColor)) e.Graphics.FillRectangle(b, 8, 0, sz.Width + 4, sz.Height);
        TextRenderer.DrawText(e.Graphics, Text, Theme.UIBold, new Point(10, 0), Theme.Fg);
    }
}
