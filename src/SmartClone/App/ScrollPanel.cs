namespace SmartClone.App;

/// <summary>Auto-scrolling, double-buffered panel. Wheel handlers always get a HandledMouseEventArgs
/// (Windows sends one; Mono sends a plain MouseEventArgs).</summary>
public class ScrollPanel : Panel
{
    public ScrollPanel()
    {
        AutoScroll = true;
        DoubleBuffered = true;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
        => base.OnMouseWheel(e as HandledMouseEventArgs ?? new HandledMouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta));
}
