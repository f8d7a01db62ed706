/*
 * Circular icon button that paints everything itself. Mouse events set hover and press flags, and
 * together with Selected and Enabled these choose a fill and a stroke colour; a vector icon picked
 * by IconKey is then stroked on top. Icons are GraphicsPath outlines on a 24-unit grid, built
 * fresh on each paint by IconPath and scaled into the middle 52% of the circle. Primary buttons
 * always paint a filled disc; other buttons paint one only when selected, hovered or pressed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>Borderless circular control that paints its own icon and hover state.</summary>
public class IconButton : Control
{
    /// <summary>
    /// IconKey and Primary are read on every paint, but unlike Selected, assigning them does not
    /// repaint by itself. A key that IconPath does not handle draws no glyph.
    /// </summary>
    public string IconKey;
    public bool Primary;
    private bool _selected;
    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }
    /// <summary>
    /// Leaving the control clears both flags, so dragging out while pressed does not leave the
    /// pressed look behind.
    /// </summary>
    private bool _hover, _press;

    public IconButton(string icon, bool primary = false)
    {
        IconKey = icon; Primary = primary;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        // A transparent BackColor is accepted, but OnPaint clears to the nearest opaque ancestor
        // colour instead.
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(36, 36);
    }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _press = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _press = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _press = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var pcol = Theme.Bg;
        // The loop walks up to the first ancestor with a fully opaque BackColor, since a
        // transparent colour gives nothing useful to clear with. Theme.Bg is used if none is
        // found.
        for (var p = Parent; p != null; p = p.Parent) if (p.BackColor.A == 255) { pcol = p.BackColor; break; }
        g.Clear(pcol);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The diameter is the shorter side minus 2, centred. A default 36×36 button gives d = 34
        // at (1, 1).
        var d = Math.Min(Width, Height) - 2;
        var r = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
        var hov = Enabled && (_hover || _press);
        Color fg;
        if (Primary)
        {
            // Priority order is disabled, then pressed (darkened accent), then hovered, then plain
            // accent.
            var fill = !Enabled ? Theme.Overlay : _press ? Clr.Darken(Theme.Accent, .12) : _hover ? Theme.AccentHov : Theme.Accent;
            using (var b = new SolidBrush(fill)) g.FillEllipse(b, r);
            fg = Enabled ? Theme.AccentInk : Theme.FgDim;
        }
        else
        {
            // Selected outranks hover and press, and Color.Empty means no disc is painted.
            var bg = _selected ? Theme.AccentBg
                   : hov ? (_press ? Theme.Overlay : Theme.Hover)
                   : Color.Empty;
            if (!bg.IsEmpty) using (var b = new SolidBrush(bg)) g.FillEllipse(b, r);
            // Selected wins even when the button is disabled. Otherwise the order is dim when
            // disabled, full foreground on hover, and muted at rest.
            fg = _selected ? (Theme.Light ? Theme.Accent : Theme.Brand)
               : !Enabled ? Theme.FgDim
               : hov ? Theme.Fg : Theme.Muted;
        }

        // Icons are drawn on a 24×24 grid with round caps/joins; scale to the inner box.
        float box = d * 0.52f, s = box / 24f;
        // Example: with d = 34, box is 17.68 and s is about 0.737, so ox = oy ≈ 9.16. The pen
        // width is then max(1.4, 1.47) = 1.47.
        float ox = (Width - box) / 2, oy = (Height - box) / 2;
        using (var pen = new Pen(fg, Math.Max(1.4f, 2f * s)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        using (var path = IconPath(IconKey))
        using (var m = new Matrix())
        {
            // With the Matrix's default prepend order, grid points are scaled first and then
            // offset, so Scale must come after Translate here.
            m.Translate(ox, oy);
            m.Scale(s, s);
            // The transform rewrites the path in place. This is harmless because IconPath returns
            // a new path on every call, so scaling never accumulates.
            path.Transform(m);
            g.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// Returns a new path that the caller disposes. StartFigure separates strokes so they are not
    /// joined to one another.
    /// </summary>
    private static GraphicsPath IconPath(string key)
    {
        var p = new GraphicsPath();
        switch (key)
        {
            case "send":
                p.AddLine(22, 2, 11, 13);
                p.StartFigure();
                p.AddPolygon(new[] { new PointF(22, 2), new PointF(15, 22), new PointF(11, 13), new PointF(2, 9) });
                break;
            case "image":
                // Passing false to AddPath keeps the rounded frame as its own figure, unconnected
                // to the lines that follow.
                p.AddPath(Clr.Round(new RectangleF(3, 4, 18, 16), 2.5f), false);
                p.StartFigure(); p.AddEllipse(7.5f, 7.5f, 3.2f, 3.2f);
                p.StartFigure(); p.AddLine(4, 18, 10, 12); p.AddLine(10, 12, 13.5f, 15.5f);
                p.AddLine(13.5f, 15.5f, 16.5f, 12.5f); p.AddLine(16.5f, 12.5f, 20, 16);
                break;
            case "paperclip":
                p.AddArc(8.5f, 3.5f, 7, 7, 180, 180); p.AddLine(15.5f, 7, 15.5f, 16.5f);
                p.AddArc(8.5f, 13, 7, 7, 0, 180); p.AddLine(8.5f, 16.5f, 8.5f, 8.5f);
                break;
            case "menu":
                p.AddLine(4, 6, 20, 6);
                p.StartFigure(); p.AddLine(4, 12, 20, 12);
                p.StartFigure(); p.AddLine(4, 18, 20, 18);
                break;
            case "reload":
                // A 250° arc starting at 70° leaves a gap at the upper right, where the triangular
                // arrowhead sits.
                p.AddArc(4, 4, 16, 16, 70, 250);
                p.StartFigure();
                p.AddPolygon(new[] { new PointF(20, 2.5f), new PointF(21.5f, 9), new PointF(14.5f, 7.5f) });
                break;
            case "fullscreen":
                p.AddLine(3, 9, 3, 3); p.AddLine(3, 3, 9, 3);
                p.StartFigure(); p.AddLine(15, 3, 21, 3); p.AddLine(21, 3, 21, 9);
                p.StartFigure(); p.AddLine(21, 15, 21, 21); p.AddLine(21, 21, 15, 21);
                p.StartFigure(); p.AddLine(9, 21, 3, 21); p.AddLine(3, 21, 3, 15);
                break;
            case "fullscreen-exit":
                // Each corner has a diagonal plus two short legs, all meeting at an inner point
                // such as (8, 8).
                p.AddLine(3, 3, 8, 8); p.AddLine(8, 3, 8, 8); p.AddLine(3, 8, 8, 8);
                p.StartFigure(); p.AddLine(21, 3, 16, 8); p.AddLine(16, 3, 16, 8); p.AddLine(21, 8, 16, 8);
                p.StartFigure(); p.AddLine(21, 21, 16, 16); p.AddLine(16, 21, 16, 16); p.AddLine(21, 16, 16, 16);
                p.StartFigure(); p.AddLine(3, 21, 8, 16); p.AddLine(8, 21, 8, 16); p.AddLine(3, 16, 8, 16);
                break;
            case "camera":
                p.AddPath(Clr.Round(new RectangleF(2, 7, 20, 13), 2.5f), false);
                p.StartFigure();
                p.AddLine(8, 7, 9.5f, 4.5f); p.AddLine(9.5f, 4.5f, 14.5f, 4.5f); p.AddLine(14.5f, 4.5f, 16, 7);
                p.StartFigure(); p.AddEllipse(8.5f, 9.5f, 7, 7);
                break;
            case "logout":
                p.AddLine(13, 3, 5, 3); p.AddLine(5, 3, 5, 21); p.AddLine(5, 21, 13, 21);
                p.StartFigure(); p.AddLine(10, 12, 21, 12);
                p.StartFigure(); p.AddLine(17, 8, 21, 12); p.AddLine(21, 12, 17, 16);
                break;
            case "mic":
                p.AddPath(Clr.Round(new RectangleF(9, 2, 6, 12), 3), false);
                // GDI+ angles run clockwise with y pointing down, so an arc from 0 sweeping 180°
                // draws the lower U of the stand.
                p.StartFigure(); p.AddLine(19, 10, 19, 12); p.AddArc(5, 5, 14, 14, 0, 180);
                p.AddLine(5, 12, 5, 10);
                p.StartFigure(); p.AddLine(12, 19, 12, 22);
                p.StartFigure(); p.AddLine(8, 22, 16, 22);
                break;
            case "thumbs-up":
            case "thumbs-down":
                p.AddPath(Clr.Round(new RectangleF(2, 11, 5, 11), 1.5f), false);
                p.StartFigure();
                p.AddLine(7, 11, 11, 2);
                p.AddBezier(11, 2, 12.7f, 2, 14, 3.3f, 14, 5);
                p.AddLine(14, 5, 14, 9);
                p.AddLine(14, 9, 19.6f, 9);
                p.AddBezier(19.6f, 9, 20.9f, 9, 21.9f, 10.1f, 21.6f, 11.4f);
                p.AddLine(21.6f, 11.4f, 20.2f, 20.3f);
                p.AddBezier(20.2f, 20.3f, 20f, 21.3f, 19.2f, 22, 18.2f, 22);
                p.AddLine(18.2f, 22, 7, 22);
                p.CloseFigure();
                // Thumbs-down reuses the thumbs-up outline rotated 180° about the grid centre (12,
                // 12), so it stays inside the 24-unit grid.
                if (key == "thumbs-down")
                    using (var m = new Matrix()) { m.RotateAt(180, new PointF(12, 12)); p.Transform(m); }
                break;
        }
        return p;
    }
}
