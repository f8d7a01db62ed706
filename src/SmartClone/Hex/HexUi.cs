/*
 * Provides WinForms helpers for the hex tools. Dialog builds a themed, DPI-scaled form centred on
 * its parent and kept off the taskbar. Invoke runs an action on the control's UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SmartClone.App;

namespace SmartClone.Hex;

internal static class HexUi
{
    public static Form Dialog(string title, int w, int h)
    {
        var f = new Form
        {
            Text = title,
            Size = new Size(w, h),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Bg,
            ForeColor = Theme.Fg,
            Font = Theme.UI,
            ShowInTaskbar = false,
            MinimizeBox = false,
            AutoScaleDimensions = Theme.AutoScaleDims,
            AutoScaleMode = AutoScaleMode.Dpi,
        };
        return f;
    }

    public static void Invoke(Control c, Action a)
    {
        if (c.IsDisposed) return;
        // A call from another thread is queued rather than waited on, and any exception from
        // BeginInvoke is swallowed.
        if (c.InvokeRequired) { try { c.BeginInvoke(a); } catch { } }
        else a();
    }
}
