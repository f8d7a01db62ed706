using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>
/// The shared button: rounded, antialiased, tonal. Kinds and their roles:
///   primary — the single most obvious next step in a region (filled cyan, dark ink)
///   accent  — HTML-routed actions (run in the browser)
///   info    — knowledge and reference, never actions
///   success — a COMPLETED step only (Allow flash, step chips, Done): color means earned, not expected
///   ghost   — neutral tonal fill (Clear, Reload)
///   warning — LG upgrade actions
///   error   — the stop button
///   quiet   — text-only link-like controls (alternative links in dialogs; folder picks)
/// </summary>
public class ToolButton : Button
{
    /// <summary>
    /// _press is set only by the left button and cleared on any mouse-up or leave.
    /// </summary>
    bool _hover, _press;
    string _kind = "ghost";
    public string Icon = "";   // a symbol or emoji drawn before the label (e.g. ⤓ ✕); space-padded

    public ToolButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = Theme.Btn;
        Cursor = Cursors.Hand;
        // At 34 the corner radius is the full 8. Heights under 19 get radius (Height - 3) / 2, a
        // pill shape.
        Height = 34;
        Margin = new Padding(3);
        UseMnemonic = false;
        BackColor = Color.Transparent;
        TabStop = false;               // mouse-only action buttons: Tab ends in the forms' text boxes
    }

    public string Kind
    {
        get { return _kind; }
        // A null kind falls back to ghost.
        set { _kind = value ?? "ghost"; Invalidate(); }
    }

    /// <summary>The kind's colour set for ordinary callers (bars, dropdown items, inline labels): fill / ink / border.</summary>
    public static void KindColors(string kind, out Color fill, out Color ink, out Color border)
    {
        // Unknown kinds, including "quiet", get the neutral ghost colours from the default branch.
        switch (kind)
        {
            case "primary": fill = Theme.Accent;  ink = Theme.AccentInk; border = fill; break;
            // Accent and info share one colour set.
            case "accent":
            case "info":    fill = Theme.AccentBg; ink = Theme.Light ? Theme.Accent : Theme.AccentHov; border = fill; break;
            case "success": fill = Theme.SuccessBg; ink = Theme.Light ? Theme.Success : Theme.SuccessHov; border = fill; break;
            case "warning": fill = Theme.WarningBg; ink = Theme.Light ? Theme.Warning : Theme.WarningHov; border = fill; break;
            case "error":   fill = Theme.ErrorBg;   ink = Theme.Light ? Theme.Error : Theme.ErrorHov;     border = fill; break;
            default:        fill = Theme.Surface; ink = Theme.Light ? Theme.Accent : Theme.Fg; border = Theme.Light ? System.Drawing.ColorTranslator.FromHtml("#CBD5DB") : Theme.BorderLite; break;
        }
    }

    // the visual parent's surface, so the corners ghost correctly on tinted panels
    Color ParentBg()
    {
        // Skips parents with any transparency, so the first opaque ancestor wins. With none, the
        // theme background is used.
        for (Control c = Parent; c != null; c = c.Parent)
            if (c.BackColor.A == 255) return c.BackColor;
        return Theme.Bg;
    }

    protected override void OnMouseEnter(System.EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(System.EventArgs e) { _hover = _press = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _press = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _press = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(System.EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(System.EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var pbg = ParentBg();
        // Paints the parent colour behind the rounded shape so the corners blend with the parent's
        // surface.
        g.Clear(pbg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        const float r = 8f;
        Color fill, ink, border;

        // Quiet draws only text and a hover or press tint. It never draws a border or focus ring.
        if (_kind == "quiet")
        {
            // text-only: no surface at rest; hover/press reveal a whisper of it
            Color q = !Enabled ? Theme.FgDim : (_hover || _press) ? Theme.Fg : Theme.Muted;
            if (Enabled && (_hover || _press))
                using (var pq = Clr.Round(new RectangleF(1, 1, Width - 3, Height - 3), System.Math.Min(r, (Height - 3) / 2f)))
                using (var bq = new SolidBrush(Theme.Hover)) g.FillPath(bq, pq);
            string ql = Card.Nice(Text);
            string qt = string.IsNullOrEmpty(Icon) ? ql : (ql.Length > 0 ? Icon + "  " + ql : Icon);
            TextRenderer.DrawText(g, qt, Font, new Rectangle(4, 0, Width - 8, Height), q, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            return;
        }

        KindColors(_kind, out fill, out ink, out border);

        bool primary = _kind == "primary";
        // Ghost is inferred from the fill, so any kind that resolves to the Surface fill is
        // treated as ghost.
        bool ghost = !primary && fill == Theme.Surface;

        // State precedence is disabled, then pressed, then hover.
        if (!Enabled)
        {
            fill = Theme.Light ? System.Drawing.ColorTranslator.FromHtml("#EEF1F3") : Theme.Overlay; ink = Theme.FgDim; border = ghost ? Theme.Border : fill;
        }
        else if (_press)
        {
            fill = primary ? Clr.Darken(fill, 0.12) : Clr.Mix(fill, ink, 0.16);
            // Ghost keeps its outline while pressed. Other kinds merge border into fill.
            if (!ghost) border = fill;
        }
        else if (_hover)
        {
            if (primary) fill = Theme.AccentHov;
            else if (ghost) { fill = Theme.Hover; border = Theme.Light ? Theme.Accent : Theme.Muted; }
            else { fill = Clr.Mix(fill, ink, 0.09); border = fill; }
        }

        // surface + 1px border (ghost tonal), then fill
        using (var p = Clr.Round(new RectangleF(1, 1, Width - 3, Height - 3), System.Math.Min(r, (Height - 3) / 2f)))
        using (var b = new SolidBrush(border)) g.FillPath(b, p);
        // Inset by 1px so the border path shows as a 1px rim. The radius is reduced by 1 to keep
        // the corners concentric, so at height 34 the radii are 8 and 7.
        using (var p = Clr.Round(new RectangleF(2, 2, Width - 5, Height - 5), System.Math.Min(r, (Height - 3) / 2f) - 1))
        using (var b = new SolidBrush(fill)) g.FillPath(b, p);

        // label -- one line, cased by Card.Nice, with an ellipsis when the button is too narrow
        string label = Card.Nice(Text);
        // The icon and label are separated by two spaces, and an empty label leaves the icon
        // alone.
        string draw = string.IsNullOrEmpty(Icon) ? label : (label.Length > 0 ? Icon + "  " + label : Icon);
        var tb = new Rectangle(4, 0, Width - 8, Height);
        TextRenderer.DrawText(g, draw, Font, tb, ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // soft accent focus ring for keyboard users (mouse presses suppress the cue)
        if (Focused && ShowFocusCues)
            using (var pen = new Pen(Clr.Lighten(fill, 0.4)) { DashStyle = DashStyle.Dot })
                g.DrawRectangle(pen, 4, 4, Width - 9, Height - 9);
    }

    /// <summary>Size the button to its text (+ icon) instead of a guessed width, so no label truncates.</summary>
    public void FitWidth(int min = 40)
    {
        string label = Card.Nice(Text);
        string draw = string.IsNullOrEmpty(Icon) ? label : Icon + "  " + label;
        // The 28 covers the 4px text inset on each side plus breathing room, so 60px of text gives
        // 88.
        Width = System.Math.Max(min, TextRenderer.MeasureText(draw, Font).Width + 28);
    }
}
