/*
 * Self-painted horizontal bar whose filled width is Value/Maximum of the control's width, drawn in
 * Fill over BackColor.
 */
using System.Windows.Forms;
using System.Drawing;

namespace SmartClone.App;

/// <summary>Flat, self-painted progress bar.</summary>
public class FlatBar : Control
{
    public System.Drawing.Color Fill = Theme.Accent;

    private int _val;
    private int _max = 1000;

    public FlatBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        BackColor = Theme.Overlay;
        Height = 8;
    }
    /// <summary>
    /// Clamping Maximum to at least 1 keeps the division in OnPaint from ever dividing by zero.
    /// </summary>
    public int Maximum { get => _max; set { _max = System.Math.Max(1, value); Invalidate(); } }
    public int Value
    {
        get => _val;
        // Value is clamped to [0, Maximum] and repaints only when it actually changes.
        set { var v = System.Math.Max(0, System.Math.Min(_max, value)); if (v != _val) { _val = v; Invalidate(); } }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The long cast keeps Width * _val from overflowing. Example: Width 300 and Value 250 of
        // 1000 give a 75 px fill.
        int w = (int)((long)Width * _val / _max);
        if (w > 0) using (var b = new SolidBrush(Fill)) e.Graphics.FillRectangle(b, 0, 0, w, Height);
    }
}
