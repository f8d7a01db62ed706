using System.Runtime.InteropServices;

namespace SmartClone.App;

/// <summary>Gives stock controls the active skin's colours (and dark native scrollbars on a
/// dark skin) wherever a page or form was built with system defaults.</summary>
public static class ThemeFix
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string app, string idList);

    public static void Apply(Control root)
    {
        if (root == null || root.IsDisposed) return;
        switch (root)
        {
            case TextBoxBase or ListBox or ListView or TreeView or NumericUpDown:
                if (root.BackColor == SystemColors.Window) root.BackColor = Theme.Field;
                if (root.ForeColor == SystemColors.WindowText) root.ForeColor = Theme.Fg;
                if (root.IsHandleCreated)
                    try { SetWindowTheme(root.Handle, Theme.Light ? null : "DarkMode_Explorer", null); } catch { }
                break;
            case ComboBox:
                if (root.BackColor == SystemColors.Window) root.BackColor = Theme.Overlay;
                if (root.ForeColor == SystemColors.WindowText) root.ForeColor = Theme.Fg;
                break;
        }
        foreach (Control c in root.Controls) Apply(c);
    }
}

/// <summary>Menu and context-menu renderer in the theme's colours.</summary>
public class DarkRenderer : ToolStripProfessionalRenderer
{
    public DarkRenderer() : base(new DarkColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? Theme.Fg : Theme.FgDim;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.Muted;
        base.OnRenderArrow(e);
    }

    sealed class DarkColors : ProfessionalColorTable
    {
        public override Color MenuStripGradientBegin => Theme.Raised;
        public override Color MenuStripGradientEnd => Theme.Raised;
        public override Color ToolStripDropDownBackground => Theme.Surface;
        public override Color ImageMarginGradientBegin => Theme.Surface;
        public override Color ImageMarginGradientMiddle => Theme.Surface;
        public override Color ImageMarginGradientEnd => Theme.Surface;
        public override Color MenuBorder => Theme.Border;
        public override Color MenuItemBorder => Theme.Border;
        public override Color MenuItemSelected => Theme.Hover;
        public override Color MenuItemSelectedGradientBegin => Theme.Hover;
        public override Color MenuItemSelectedGradientEnd => Theme.Hover;
        public override Color MenuItemPressedGradientBegin => Theme.Overlay;
        public override Color MenuItemPressedGradientEnd => Theme.Overlay;
        public override Color SeparatorDark => Theme.Border;
        public override Color SeparatorLight => Theme.Border;
        public override Color CheckBackground => Theme.AccentBg;
        public override Color CheckSelectedBackground => Theme.AccentBg;
    }
}
