using System.Drawing.Drawing2D;

namespace SmartClone.App;

/// <summary>Header button that hides/shows the nav rail: a menu icon (Progress 0) turning into an arrow (Progress 1).</summary>
public class NavToggle : HoverControl
{
    private double _progress;

    public double Progress { get => _progress; set { _progress = Math.Max(0, Math.Min(1, value)); Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Raised);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float p = (float)_progress, cx = Width / 2f, cy = Height / 2f;
        float L(float a, float b) => a + (b - a) * p;
        using var pen = new Pen(Hover ? Theme.Fg : Theme.Muted, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, cx - 9, cy, cx + 9, cy);
        g.DrawLine(pen, L(cx - 9, cx + 2), L(cy - 6, cy - 7), cx + 9, L(cy - 6, cy));
        g.DrawLine(pen, L(cx - 9, cx + 2), L(cy + 6, cy + 7), cx + 9, L(cy + 6, cy));
    }
}
