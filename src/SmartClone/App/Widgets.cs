using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>Settings card: a titled group of compact inline-action rows. Case-corrected titles, actions right-aligned.</summary>
public class Card : Panel
{
    public readonly Panel Header;
    public readonly FlowLayoutPanel Actions;
    public readonly Panel Body;
    readonly Label _title;
    const float Radius = 10f;

    public Card(string title, string icon, Color? accent = null, int titlePad = 12)
    {
        BackColor = Theme.Surface;
        Padding = new Padding(1);                       // 1px border
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);

        Body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(titlePad) };
        Controls.Add(Body);

        if (!string.IsNullOrEmpty(title))
        {
            Header = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Theme.Surface, Padding = new Padding(0, 0, 6, 0) };
            // not Raised: the body is the same card tone, so a tinted header read as a grey skirt behind the actions
Header.Paint += (s, e) => PaintCorners(Header, e.Graphics, true, false);
            _title = new Label
            {
                Text = Nice(title), Font = Theme.F("Segoe UI Semibold", 10.5f, FontStyle.Regular), ForeColor = Theme.Fg,
                AutoSize = true, Location = new Point(14, 10), BackColor = Theme.Surface, UseMnemonic = false
            };
            Actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Surface,
                Padding = new Padding(0, 1, 4, 0)
            };
            Header.Controls.Add(Actions);
            Header.Controls.Add(_title);
            Controls.Add(Header);
        }

        Body.Paint += (s, e) => PaintCorners(Body, e.Graphics, Header == null, true);
        Body.Resize += (s, e) => Body.Invalidate();
        if (Header != null) Header.Resize += (s, e) => Header.Invalidate();
    }

    // the visual parent's surface, so the corners ghost correctly on tinted panels
    Color ParentBg()
    {
        for (var c = Parent; c != null; c = c.Parent)
            if (c.BackColor.A == 255) return c.BackColor;
        return Theme.Bg;
    }

    // rendered corner bitmaps, keyed by geometry and colours
    static readonly System.Collections.Generic.Dictionary<string, Bitmap> CornerCache = new();
    // tile-flip wrap mode on our own attributes object, so the corner bitmap's edge pixels are never blended with transparency
    static readonly System.Drawing.Imaging.ImageAttributes EdgeWrap = MakeEdgeWrap();

    void PaintCorners(Control panel, Graphics g, bool top, bool bottom)
    {
        var pbg = ParentBg();
        // the whole rounded card in this panel's coordinates; every corner below is drawn from it
        var card = new RectangleF(-panel.Left + 0.5f, -panel.Top + 0.5f, Width - 1.5f, Height - 1.5f);
        const int c = 12;     // just over the outer radius, so no straight edge line can reach a bitmap edge
        if (top)
        {
            DrawCorner(g, card, new Rectangle(0, 0, c, c), pbg);
            DrawCorner(g, card, new Rectangle(panel.Width - c, 0, c, c), pbg);
        }
        if (bottom)
        {
            DrawCorner(g, card, new Rectangle(0, panel.Height - c, c, c), pbg);
            DrawCorner(g, card, new Rectangle(panel.Width - c, panel.Height - c, c, c), pbg);
        }
    }
    // wrap mode on our own attributes object, never g's global settings
    static System.Drawing.Imaging.ImageAttributes MakeEdgeWrap()
    {
        var a = new System.Drawing.Imaging.ImageAttributes();
        a.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        return a;
    }

    // renders the card's rounded outline, clipped to a few corner sizes around the target cell, into a cached bitmap and copies it 1:1
    static void DrawCorner(Graphics g, RectangleF card, Rectangle c, Color pbg)
    {
        if (c.Width <= 0 || c.Height <= 0) return;
        float span = c.Width * 4;
        float l = System.Math.Max(card.Left - c.X, -span), t = System.Math.Max(card.Top - c.Y, -span);
        float w = System.Math.Min(card.Right - c.X, span + c.Width), h = System.Math.Min(card.Bottom - c.Y, span + c.Height);
        string key = l + "," + t + "," + w + "," + h + "," + c.Width + "," + c.Height + "," + pbg.ToArgb() + "," + Theme.Surface.ToArgb() + "," + Theme.Border.ToArgb();
        if (!CornerCache.TryGetValue(key, out var canvas))
        {
            if (CornerCache.Count > 256)            // bounded: drop everything and start over
                { foreach (var bmp in CornerCache.Values) bmp.Dispose(); CornerCache.Clear(); }
            canvas = new Bitmap(c.Width, c.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var bg = Graphics.FromImage(canvas))
            using (var path = Clr.Round(new RectangleF(l, t, w - l, h - t), Radius))
            using (var fill = new SolidBrush(Theme.Surface)) using (var pen = new Pen(Theme.Border))
            {
                bg.Clear(pbg); bg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                bg.FillPath(fill, path); bg.DrawPath(pen, path);
            }
            CornerCache[key] = canvas;
        }
        // 1:1 copy: nearest-neighbour with half-pixel offset, then restore the caller's settings
        var prevInt = g.InterpolationMode; var prevOff = g.PixelOffsetMode;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(canvas, c, 0, 0, c.Width, c.Height, GraphicsUnit.Pixel, EdgeWrap);
        g.InterpolationMode = prevInt; g.PixelOffsetMode = prevOff;
    }

    /// <summary>Set the header title; runs the same case correction as the constructor.</summary>
    public string Title { set { if (_title != null) _title.Text = Nice(value); } }

    public static string Nice(string t)
    {
        if (string.IsNullOrEmpty(t)) return t;
        var words = t.Split(' ');
        bool afterCaps = true;          // only the first recased word keeps its capital
        for (int i = 0; i < words.Length; i++)
        {
            string w = words[i];
            if (w.Length == 0) continue;
            string k = w.Trim('(', ')', ':', ',', '.', '&', '/', '-', '…', '!', '?');
            if (k.Length == 0) continue;
            // only all-caps words with letters are recased
            if (k.ToUpperInvariant() != k || !System.Linq.Enumerable.Any(k, char.IsLetter))
            { afterCaps = false; continue; }
            string lower;
            if (Spelled.TryGetValue(k, out var s)) lower = s;
            else if (Keep.Contains(k) || System.Linq.Enumerable.Any(k, char.IsDigit) || k.IndexOf('+') >= 0) lower = k;
            else lower = afterCaps ? k[..1] + k[1..].ToLowerInvariant() : k.ToLowerInvariant();
            words[i] = w.Replace(k, lower);
            afterCaps = false;
        }
        return string.Join(" ", words);
    }
    static readonly HashSet<string> Keep = new(StringComparer.OrdinalIgnoreCase)
    { "TV","TVs","USB","UART","ADB","IC","IR","APK","APKs","SPI","EEPROM","GPT","PC","OTA","ID","CR","LF","CRLF","LG","MTK","UFI","RT809H","OS","UI","AI","URL","LBA","MBR","CPU","RAM","ROM","HDMI","LED","LCD","ESC","JTAG","PCB","OEM","DFU","STM32","OK","IO","HW","SW","EN","TA","HI" };
    // brand and proper nouns we control exactly
    static readonly Dictionary<string, string> Spelled = new(StringComparer.OrdinalIgnoreCase)
    { { "EMMC", "eMMC" }, { "WEBOS", "webOS" }, { "WI-FI", "Wi-Fi" }, { "WIFI", "Wi-Fi" }, { "NETFLIX", "Netflix" }, { "MAGISK", "Magisk" }, { "JARVIS", "Jarvis" }, { "EDIO", "EDIO" } };

    /// <summary>Add an inline action button (right side of the header), returns it for further configuration. Appends after existing actions.</summary>
    public ToolButton AddAction(string text, string kind, EventHandler click, string glyph = "")
    {
        var b = new ToolButton { Text = text, Kind = kind, Icon = glyph, Height = 28, Font = Theme.BtnSm,
                                 Margin = new Padding(2, 2, 2, 0) };
        b.FitWidth(34);
        b.Click += click;
        Actions.Controls.Add(b);
        return b;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // nothing behind this card is REALLY the parent's colour when several panels are stacked --
        // the highest ancestor that actually fills (opaque, not transparent) decides the corner matte
        var g = e.Graphics;
        g.Clear(ParentBg());
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        const float r = Radius;
        // rounded border + surface fill between the corners
        using (var path = Clr.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), r))
        {
            using (var fill = new SolidBrush(Theme.Surface)) g.FillPath(fill, path);
            using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
        }
    }
}
