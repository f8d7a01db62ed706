using System.Drawing.Drawing2D;

namespace SmartClone.App;

/// <summary>Colour mixing and rounded-rectangle paths shared by the custom-drawn controls.</summary>
public static class Clr
{
    public static Color Mix(Color a, Color b, double t)
    {
        t = Math.Max(0, Math.Min(1, t));
        return Color.FromArgb(a.A,
            (int)Math.Round(a.R + (b.R - a.R) * t),
            (int)Math.Round(a.G + (b.G - a.G) * t),
            (int)Math.Round(a.B + (b.B - a.B) * t));
    }

    public static Color Darken(Color c, double t) => Mix(c, Color.FromArgb(c.A, 0, 0, 0), t);
    public static Color Lighten(Color c, double t) => Mix(c, Color.FromArgb(c.A, 255, 255, 255), t);

    /// <summary>A rectangle with corners of radius <paramref name="r"/>.</summary>
    public static GraphicsPath Round(RectangleF rc, float r)
    {
        var p = new GraphicsPath();
        float d = Math.Min(2 * Math.Max(r, 0), Math.Min(rc.Width, rc.Height));
        if (d <= 0.5f) { p.AddRectangle(rc); return p; }
        p.AddArc(rc.X, rc.Y, d, d, 180, 90);
        p.AddArc(rc.Right - d, rc.Y, d, d, 270, 90);
        p.AddArc(rc.Right - d, rc.Bottom - d, d, d, 0, 90);
        p.AddArc(rc.X, rc.Bottom - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }
}
