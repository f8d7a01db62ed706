using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>Firmware Update's "hardware buttons" picture: the tool with its BOOT and RESET buttons,
/// stepping through hold BOOT → press RESET → release (screen blank) → connect USB.</summary>
public class DeviceAnim : Control
{
    int _step;
    readonly System.Windows.Forms.Timer _t = new() { Interval = 1100 };
    static readonly string[] Captions = { "Hold BOOT", "Hold BOOT + press RESET", "Release both — screen blank", "Connect USB" };

    public DeviceAnim()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        _t.Tick += (_, _) => { _step = (_step + 1) % 4; Invalidate(); };
        _t.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color[] sc = { Theme.WarningHov, Theme.Info, Theme.SuccessHov, Theme.AccentHov };
        var body = new RectangleF(60, 14, 170, 96);
        using (var path = Clr.Round(body, 10f)) using (var b = new SolidBrush(Theme.Raised)) using (var p = new Pen(Theme.Border)) { g.FillPath(b, path); g.DrawPath(p, path); }
        var screen = new RectangleF(body.X + 14, body.Y + 12, 90, 56);
        using (var b = new SolidBrush(_step >= 2 ? Color.Black : Theme.HexBg)) g.FillRectangle(b, screen);
        if (_step < 2) using (var b = new SolidBrush(Theme.FgDim)) g.DrawString("SMART CLONE", Theme.Small, b, screen.X + 8, screen.Y + 20);
        Action<string, float, bool> button = (name, y, down) =>
        {
            var r = new RectangleF(body.Right - 50, y, 34, 18);
            using (var b = new SolidBrush(down ? sc[_step] : Theme.Overlay)) g.FillEllipse(b, r);
            using (var b = new SolidBrush(Theme.Muted)) g.DrawString(name, Theme.Small, b, r.X - 4, r.Bottom + 1);
        };
        button("BOOT", body.Y + 12, _step <= 1);
        button("RESET", body.Y + 52, _step == 1);
        // USB lead: plugged in on the last step
        float plugX = _step == 3 ? body.X - 4 : body.X - 40;
        using (var b = new SolidBrush(_step == 3 ? sc[3] : Theme.Border)) g.FillRectangle(b, plugX - 16, body.Y + 40, 20, 14);
        using (var p = new Pen(_step == 3 ? sc[3] : Theme.Border, 3f)) g.DrawLine(p, 0, body.Y + 47, plugX - 16, body.Y + 47);
        using (var b = new SolidBrush(sc[_step]))
        using (var f = new StringFormat { Alignment = StringAlignment.Center })
            g.DrawString((_step + 1) + ".  " + Captions[_step], Theme.UIBold, b, new RectangleF(0, body.Bottom + 12, Width, 24), f);
    }

    protected override void Dispose(bool disposing) { if (disposing) _t.Dispose(); base.Dispose(disposing); }
}
