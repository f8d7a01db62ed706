namespace SmartClone.App;

/// <summary>A webOS Studio gallery tile: picture + name; the selected tile gets an accent frame.</summary>
public class WsTile : Panel
{
    private bool _selected;

    public WsTile()
    {
        Size = new Size(146, 96);
        Margin = new Padding(0, 0, 8, 0);
        BackColor = Theme.Overlay;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
    }

    public bool Selected
    {
        get => _selected;
        set { _selected = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var p = new Pen(_selected ? Theme.Accent : Theme.Border, _selected ? 3 : 1);
        e.Graphics.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
    }
}
