using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>Factory helpers for controls styled with the shared dark theme.</summary>
public static class Themed
{
    /// <summary>
    /// Native uxtheme entry point, called only from Combo's HandleCreated handler, which ignores
    /// its int result.
    /// </summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string app, string idList);

    /// <summary>
    /// Builds a context menu whose items are painted by DarkRenderer; hiding the image margin
    /// removes the icon column, so item text starts at the left edge.
    /// </summary>
    public static ContextMenuStrip Menu()
    {
        var m = new ContextMenuStrip { BackColor = Theme.Surface, ForeColor = Theme.Fg };
        m.Renderer = new DarkRenderer();
        m.ShowImageMargin = false;
        return m;
    }

    /// <summary>A vertical hairline divider.</summary>
    public static Label Divider(int h = 22) =>
        new() { Width = 1, Height = h, BackColor = Theme.Border, Margin = new Padding(6, 6, 6, 0) };

    public static TextBox Entry(int width, string text = "") =>
        new() { Width = width, Text = text, BackColor = Theme.HexBg, ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle };

    /// <summary>Dark drop-down combo: fixed item height and themed highlight via owner drawing, with the
    /// Windows visual-style theme stripped from its window.</summary>
    public static ComboBox Combo(int width, bool editable = false)
    {
        var c = new ComboBox { Width = width };
        c.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
        c.BackColor = Theme.Overlay; c.ForeColor = Theme.Fg;
        // OwnerDrawFixed gives every item the same ItemHeight and sends all item painting to the
        // DrawItem handler below; without it that handler is never raised.
        c.FlatStyle = FlatStyle.Flat; c.DrawMode = DrawMode.OwnerDrawFixed; c.ItemHeight = 22;
        // Strip the Windows visual-style theme each time the window handle is created.
        c.HandleCreated += static (s, _) =>
        {
            // Any exception from the native call is swallowed, so if the call fails the combo
            // still works with its default look.
            try { SetWindowTheme(((Control)s!).Handle, "", ""); }
            catch
            {
            }
        };
        c.DrawItem += (s, e) =>
        {
            var cb = (ComboBox)s!;
            // Index is negative when there is no item to paint, such as an empty list; in that
            // case only the background is filled.
            if (e.Index < 0)
            {
                using var bg0 = new SolidBrush(Theme.Overlay);
                e.Graphics.FillRectangle(bg0, e.Bounds);
                return;
            }

            // State is a bit set, so Selected is found by masking: Selected combined with Focus
            // still counts as selected.
            var sel = ((int)e.State & (int)DrawItemState.Selected) != 0;
            using var bg = new SolidBrush(sel ? Theme.AccentBg : Theme.Overlay);
            e.Graphics.FillRectangle(bg, e.Bounds);
            // Text is inset 2px on each side, cut with an ellipsis when too long, and NoPrefix
            // keeps '&' literal. Selected text uses Accent in the light theme and Fg otherwise.
            TextRenderer.DrawText(e.Graphics, cb.GetItemText(cb.Items[e.Index]), cb.Font,
                Rectangle.Inflate(e.Bounds, -2, 0), sel ? (Theme.Light ? Theme.Accent : Theme.Fg) : Theme.Fg,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        };
        return c;
    }

    /// <summary>
    /// UseMnemonic false shows an '&amp;' in the text as is, instead of turning it into an access
    /// key.
    /// </summary>
    public static CheckBox Check(string text, bool on) =>
        new()
        {
            Text = text, Checked = on, AutoSize = true, ForeColor = Theme.Fg, Font = Theme.Btn,
            BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, UseMnemonic = false,
        };
}
