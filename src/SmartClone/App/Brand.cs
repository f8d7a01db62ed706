using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>Brand identity helpers: the app mark, a tinted branding band for dialogs, a faint watermark and dark title bars. Everything degrades gracefully.</summary>
public static class Brand
{
    /// <summary>
    /// Loaded lazily on first use and cached; stays null when the resource is missing or fails to
    /// decode, and callers must allow for that.
    /// </summary>
    static Image _logo;
    static bool _tried;

    public static Image Logo
    {
        get
        {
            if (!_tried)
            {
                // Set before the attempt so a failed load is not retried on every paint that asks
                // for the logo.
                _tried = true;
                try
                {
                    var s = typeof(Brand).Assembly.GetManifestResourceStream("SmartClone.logo.png");
                    // The stream is kept open because GDI+ needs it for as long as the image is
                    // used.
                    if (s != null) _logo = Image.FromStream(s);
                }
                catch { }
            }
            return _logo;
        }
    }

    // ---- chrome ----------------------------------------------------------------
    /// <summary>Icon from the executable plus a dark native title bar once the window exists (skipped on a light UI theme, which uses the default chrome).</summary>
    public static void Apply(Form f)
    {
        try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        DarkTitleBar(f);
        f.Shown += (s, e) => ThemeFix.Apply(f);
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(System.IntPtr hwnd, int attr, ref int value, int size);

    public static void DarkTitleBar(Form f)
    {
        System.EventHandler go = (s, e) =>
        {
            int on = 1;
            try
            {
                // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE (Win10 19041+ / Win11); pre-19041 Win10 used 19.
                if (DwmSetWindowAttribute(f.Handle, 20, ref on, 4) != 0)
                    DwmSetWindowAttribute(f.Handle, 19, ref on, 4);
            }
            catch { }
        };
        // On a light theme nothing is subscribed, so the default chrome stays.
        if (Theme.Light) return;
        // HandleCreated will not fire again for a handle that already exists, so apply it now.
        if (f.IsHandleCreated) go(f, System.EventArgs.Empty);
        else f.HandleCreated += go;
    }

    // ---- decoration ------------------------------------------------------------
    /// <summary>A tinted branding header: the wordmark, the app title and an optional line of context -- the quiet "you're working in SmartClone" cue on the busy dialogs.</summary>
    public static Panel Band(string title, string subtitle = null, int height = 52)
    {
        var band = new Panel { Dock = DockStyle.Top, Height = height, BackColor = Theme.Raised };
        // Centred vertically: a 52px band puts the 26px mark at y 13.
        var mark = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Raised,
            Location = new Point(12, (height - 26) / 2), Size = new Size(156, 26)
        };
        if (Logo != null) mark.Image = Logo;
        band.Controls.Add(mark);
        // thin divider between the logo and the text, so the mark doesn't crowd the wordmark
        band.Controls.Add(new Label { BackColor = Theme.Border, Size = new Size(1, height - 20), Location = new Point(180, 10) });
        // With no subtitle the title is centred (52px band gives y 16); otherwise it sits at 9
        // with the subtitle at 29.
        band.Controls.Add(new Label
        {
            Text = title, Font = Theme.Big, ForeColor = Theme.Fg, AutoSize = true, BackColor = Theme.Raised,
            Location = new Point(194, subtitle == null ? (height - 20) / 2 : 9), UseMnemonic = false
        });
        if (subtitle != null)
            band.Controls.Add(new Label
            {
                Text = subtitle, Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = true, BackColor = Theme.Raised,
                Location = new Point(196, 29), UseMnemonic = false
            });
        band.Paint += (s, e) =>
        {
            using var pen = new Pen(Theme.Border);
            // Drawn at Height - 1 so the divider falls inside the client area.
            e.Graphics.DrawLine(pen, 0, band.Height - 1, band.Width, band.Height - 1);
        };
        return band;
    }

    /// <summary>A very faint watermark centred near the host's bottom edge -- the finished-product touch.</summary>
    public static void Watermark(Control host)
    {
        host.Paint += (s, e) =>
        {
            if (Logo == null) return;
            // Width is capped at 360 with 20px kept on each side, so a 300px host gets 260. Below
            // 80 the mark is skipped.
            int w = System.Math.Min(360, host.Width - 40);
            if (w < 80) return;
            // Keeps the aspect ratio, so a 600x100 logo at w 360 draws 60 high.
            int h = Logo.Height * w / Logo.Width;
            // identity colours at 10% alpha
            var cm = new ColorMatrix { Matrix33 = 0.1f };
            using var ia = new ImageAttributes();
            ia.SetColorMatrix(cm);
            e.Graphics.DrawImage(Logo, new Rectangle((host.Width - w) / 2, host.Height - h - 40, w, h), 0, 0, Logo.Width, Logo.Height, GraphicsUnit.Pixel, ia);
        };
    }
}
