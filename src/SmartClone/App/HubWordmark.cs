using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>The "BRASALIA Repair Hub" wordmark: the brand name in the text colour, the product name in brand green.</summary>
public class HubWordmark : Control
{
    static readonly Font MarkF = Theme.F("Segoe UI Semibold", 15f);

    public HubWordmark()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Size = new Size(250, 36);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
        var brand = TextRenderer.MeasureText(g, "BRASALIA", MarkF, Size.Empty, flags);
        int y = (Height - brand.Height) / 2;
        TextRenderer.DrawText(g, "BRASALIA", MarkF, new Point(0, y), Theme.Fg, flags);
        TextRenderer.DrawText(g, "Repair Hub", MarkF, new Point(brand.Width + MarkF.Height / 4, y), Theme.Light ? Theme.BrandDeep : Theme.Brand, flags);
    }
}
