/*
 * Panel filled with Theme.Surface that draws a 1 px Theme.Border frame after normal painting; its
 * 1 px Padding keeps docked children off that frame.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>Surface-filled framed panel (1px border, 1px gutter).</summary>
public class BoxPanel : Panel
{
    public BoxPanel()
    {
        BackColor = Theme.Surface;
        DoubleBuffered = true;
        Padding = new Padding(1);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
