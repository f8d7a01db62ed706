namespace SmartClone.App;

/// <summary>Self-painted, double-buffered hand-cursor control that repaints on hover (base of the shell's rail, tile and round buttons).</summary>
public abstract class HoverControl : Control
{
    protected bool Hover;

    protected HoverControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { Hover = false; Invalidate(); base.OnMouseLeave(e); }
}
