/*
 * Small round indicator whose colour comes from the State string. "on" and "busy" run an 80 ms
 * timer that advances a phase, and the ring is painted only while the sine of that phase is
 * positive, so it blinks slowly. Other states stop the timer and show a steady dot.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>Animated status LED; pulses while on or busy.</summary>
public class StatusLed : Control
{
    private double _phase;
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so its handler can call Invalidate directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _t = new() { Interval = 80 };
    private string _state = "off";                 // off | on | busy | warn | err

    public StatusLed(int size = 12)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        Size = new Size(size, size);
        BackColor = Color.Transparent;
        // The phase advances 0.08 rad per tick, so one cycle takes about 78.5 ticks (≈6.3 s): the
        // ring shows for about half of that, then hides.
        _t.Tick += (_, _) => { _phase = (_phase + 0.08) % (Math.PI * 2); Invalidate(); };
    }

    public string State
    {
        get => _state;
        set
        {
            // Null becomes "off", and an unchanged value returns without touching the timer.
            // Unknown strings get the default colour and no pulse.
            value ??= "off";
            if (value == _state) return;
            _state = value;
            // Only the pulse flag is used here; the timer is started or stopped to match it.
            StateColor(out var pulse);
            if (pulse) { if (!_t.Enabled) _t.Start(); }
            else if (_t.Enabled) _t.Stop();
            Invalidate();
        }
    }

    private Color StateColor(out bool pulse)
    {
        pulse = false;
        switch (_state)
        {
            case "on": pulse = true; return Theme.Success;
            case "busy": pulse = true; return Theme.Warning;
            case "warn": return Theme.Warning;
            case "err": return Theme.Error;
            default: return ColorTranslator.FromHtml("#475569");
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var pcol = Theme.Bg;
        // Clears to the nearest opaque ancestor colour, as IconButton does.
        for (var p = Parent; p != null; p = p.Parent) if (p.BackColor.A == 255) { pcol = p.BackColor; break; }
        g.Clear(pcol);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var c = StateColor(out var pulse);
        using var b = new SolidBrush(c);
        // At size 12, the dot is 7×7 at (2, 2) and the pulse ring is 10×10, so the ring surrounds
        // the dot.
        g.FillEllipse(b, 2, 2, Width - 5, Height - 5);
        if (pulse && Math.Sin(_phase) > 0)
        {
            using var pen = new Pen(c, 1.5f);
            g.DrawEllipse(pen, 0.5f, 0.5f, Width - 2, Height - 2);
        }
    }

    /// <summary>
    /// The timer is owned by this control and is disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) _t.Dispose(); base.Dispose(disposing); }
}
