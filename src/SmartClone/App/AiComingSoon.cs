/*
 * Paints a fixed, non-interactive placeholder card entirely in OnPaint: a two-tone wordmark with a
 * subtitle, a tile holding a four-point sparkle, an outlined "COMING SOON" pill, then centred
 * headline, body and footer text. Layout runs top to bottom through one running y offset. Every
 * spacing constant is multiplied by a factor built from the device DPI and Theme.TextScale, so the
 * stack grows with display scaling.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>AI panel placeholder - a "coming soon" hero.</summary>
public class AiComingSoon : Control
{
    /// <summary>
    /// Static fonts are created once and shared by every instance; the control never disposes them.
    /// </summary>
    private static readonly Font TitleF = Theme.F("Segoe UI Semibold", 19);
    private static readonly Font SubF   = Theme.F("Segoe UI", 10.5f);
    private static readonly Font PillF  = Theme.F("Segoe UI Semibold", 8.75f);
    private static readonly Font HeadF  = Theme.F("Segoe UI Semibold", 16);
    private static readonly Font BodyF  = Theme.F("Segoe UI", 11f);
    private static readonly Font FootF  = Theme.F("Segoe UI", 9.5f);

    public AiComingSoon()
    {
        // ResizeRedraw matters because every x position is derived from Width, so any resize must
        // repaint the centred layout.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        // Default size only. The vertical stack never reads Height, so a shorter control clips the
        // lower text.
        Size = new Size(900, 470);
    }

    private const string Headline = "Something great is coming to your workbench.";
    const string Body = "Your AI repair assistant is on its way. Built to help you understand faults and find your next step.";
    const string Footer = "We're getting it ready for you.";

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's colour lets the area outside the rounded card corners blend in;
        // Theme.Bg is the fallback when there is no parent.
        g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Example: at 144 DPI with TextScale 1, s is 1.5, so the top margin 26 * s becomes 39 px.
        float s = g.DpiX / 96f * Theme.TextScale;
        int w = Width;

        // Panel card background.
        using (var card = Clr.Round(new RectangleF(0.5f, 0.5f, w - 1.5f, Height - 1.5f), 14))
        {
            // The card rectangle is inset by half a pixel and shrunk by 1.5, so the antialiased 1
            // px border falls on pixel centres inside the client area.
            using (var cb = new SolidBrush(Theme.Surface)) g.FillPath(cb, card);
            using (var cp = new Pen(Theme.Border)) g.DrawPath(cp, card);
        }

        // NoPrefix stops '&' being read as a mnemonic, and WordBreak lets measured text wrap.
        var f = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;

        // Brand mark (wordmark).
        int y = (int)(26 * s);
        // The wordmark is measured as two runs so the second can take its own colour. The trailing
        // space belongs to the first run, and NoPadding keeps the runs flush. Example: w = 900,
        // with runs 180 and 40 wide, gives bx = 340.
        var brasalia = TextRenderer.MeasureText(g, "BRASALIA ", TitleF, Size.Empty, TextFormatFlags.NoPadding);
        var ai = TextRenderer.MeasureText(g, "AI", TitleF, Size.Empty, TextFormatFlags.NoPadding);
        int bx = (w - brasalia.Width - ai.Width) / 2;
        TextRenderer.DrawText(g, "BRASALIA ", TitleF, new Point(bx, y), Theme.Fg, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, "AI", TitleF, new Point(bx + brasalia.Width, y), Theme.Light ? Theme.BrandDeep : Theme.Brand, TextFormatFlags.NoPadding);
        y += brasalia.Height + (int)(2 * s);
        TextRenderer.DrawText(g, "Repair assistant", SubF, new Rectangle(0, y, w, (int)(24 * s)), Theme.Muted, f);
        y += (int)(40 * s);

        // Bot chip - rounded tile with a four-point sparkle glyph.
        float box = 84 * s;
        using (var chip = Clr.Round(new RectangleF((w - box) / 2, y, box, box), 22 * s))
        using (var cb = new SolidBrush(Theme.AccentBg)) g.FillPath(cb, chip);
        // The sparkle is defined on a 24-unit grid; ss maps that grid onto 46 * s pixels, and iox
        // and ioy centre it inside the chip.
        float ids = 46 * s, iox = (w - ids) / 2, ioy = y + (box - ids) / 2, ss = ids / 24f;
        using (var ring = new GraphicsPath())
        {
            // Four cubic Béziers run from the top tip (12, 2.5) through the right, bottom and left
            // tips. Their control points sit near the centre, which pulls each edge inward into a
            // concave side.
            ring.AddBezier(iox + 12 * ss, ioy + 2.5f * ss, iox + 12.7f * ss, ioy + 7.6f * ss, iox + 16.4f * ss, ioy + 11.3f * ss, iox + 21.5f * ss, ioy + 12 * ss);
            ring.AddBezier(iox + 21.5f * ss, ioy + 12 * ss, iox + 16.4f * ss, ioy + 12.7f * ss, iox + 12.7f * ss, ioy + 16.4f * ss, iox + 12 * ss, ioy + 21.5f * ss);
            ring.AddBezier(iox + 12 * ss, ioy + 21.5f * ss, iox + 11.3f * ss, ioy + 16.4f * ss, iox + 7.6f * ss, ioy + 12.7f * ss, iox + 2.5f * ss, ioy + 12 * ss);
            ring.AddBezier(iox + 2.5f * ss, ioy + 12 * ss, iox + 7.6f * ss, ioy + 11.3f * ss, iox + 11.3f * ss, ioy + 7.6f * ss, iox + 12 * ss, ioy + 2.5f * ss);
            ring.CloseFigure();
            using (var rb = new SolidBrush(Theme.Brand)) g.FillPath(rb, ring);
        }
        y += (int)box + (int)(20 * s);

        // Pill badge (brand stroke, uppercase text).
        var pillSz = TextRenderer.MeasureText(g, "COMING SOON", PillF, Size.Empty, TextFormatFlags.NoPadding);
        // The pill is padded 16 * s on each side and 5 * s above and below. A radius of ph / 2
        // gives fully round ends.
        float pw = pillSz.Width + 32 * s, ph = pillSz.Height + 10 * s;
        var pill = new RectangleF((w - pw) / 2, y, pw, ph);
        using (var pp = Clr.Round(pill, ph / 2))
        using (var pen = new Pen(Theme.Brand, 1.5f * s)) g.DrawPath(pen, pp);
        TextRenderer.DrawText(g, "COMING SOON", PillF, Rectangle.Round(pill), Theme.Light ? Theme.BrandDeep : Theme.Brand,
                              TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        y += (int)ph + (int)(20 * s);

        // Hero text, centred, constrained to a 470px measure.
        const float meas = 470;
        // The text measure is the smaller of 470 * s and the width minus a 20 * s margin on each
        // side. Example: w = 900 and s = 1 give mw = 470 and mx = 215.
        int mw = Math.Min(w - (int)(40 * s), (int)(meas * s)), mx = (w - mw) / 2;
        // A zero height with WordBreak measures the wrapped height at width mw. That height sizes
        // the draw rectangle and advances y, so the next block starts just below.
        var hz = TextRenderer.MeasureText(g, Headline, HeadF, new Size(mw, 0), f);
        TextRenderer.DrawText(g, Headline, HeadF, new Rectangle(mx, y, mw, hz.Height), Theme.Fg, f);
        y += hz.Height + (int)(12 * s);
        var bodyz = TextRenderer.MeasureText(g, Body, BodyF, new Size(mw, 0), f);
        TextRenderer.DrawText(g, Body, BodyF, new Rectangle(mx, y, mw, bodyz.Height), Theme.Muted, f);
        y += bodyz.Height + (int)(26 * s);

        // The footer spans the full width rather than the narrower measure.
        TextRenderer.DrawText(g, Footer, FootF, new Rectangle(0, y, w, (int)(24 * s)), Theme.FgDim, f);
    }

}
