using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>Firmware Update's round gauge and main button: shows the step to tap (LOAD / UPDATE),
/// the flashing percentage, or DONE.</summary>
public class FwRing : Control
{
    string _state = "load";                  // load | update | busy | done
    double _pct;

    public FwRing()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Bg;
        Cursor = Cursors.Hand;
    }

    public void Set(string state, double pct)
    {
        if (state == _state && Math.Abs(pct - _pct) < 0.01) return;
        _state = state ?? "load"; _pct = Math.Max(0, Math.Min(100, pct));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float t = Math.Max(8f, Width / 18f);
        var r = new RectangleF(t / 2 + 1, t / 2 + 1, Math.Min(Width, Height) - t - 2, Math.Min(Width, Height) - t - 2);
        Color c = _state == "busy" ? Theme.Info : _state == "load" ? Theme.Accent : Theme.Success;
        using (var track = new Pen(Theme.Overlay, t)) g.DrawEllipse(track, r);
        double fill = _state == "done" ? 100 : _state == "busy" ? _pct : 0;
        if (fill > 0) using (var arc = new Pen(c, t) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(arc, r, -90, (float)(fill * 3.6));
        else using (var ring = new Pen(Color.FromArgb(90, c), 2f)) g.DrawEllipse(ring, RectangleF.Inflate(r, -t, -t));
        string big = _state switch { "busy" => ((int)_pct) + "%", "done" => "DONE", "update" => "UPDATE", _ => "LOAD" };
        string small = _state switch { "busy" => "flashing…", "done" => "tap for the next board", "update" => "tap to flash", _ => "tap to choose a file" };
        using var fBig = Theme.F("Segoe UI Semibold", 30f, FontStyle.Regular);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using (var b = new SolidBrush(_state == "busy" ? Theme.Fg : c)) g.DrawString(big, fBig, b, new RectangleF(r.X, r.Y - 14, r.Width, r.Height), sf);
        using (var b = new SolidBrush(Theme.FgDim)) g.DrawString(small, Theme.Small, b, new RectangleF(r.X, r.Y + 34, r.Width, r.Height), sf);
    }
}
