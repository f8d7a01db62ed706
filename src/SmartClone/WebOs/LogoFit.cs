using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SmartClone.WebOs;

/// <summary>An image as straight RGBA bytes, row by row.</summary>
public class Rgba
{
    public int W, H;
    public byte[] Px;

    public static Rgba Load(string path)
    {
        using var bmp = new Bitmap(path);
        return From(bmp);
    }

    public static Size ReadSize(string path)
    {
        using var s = File.OpenRead(path);
        using var img = Image.FromStream(s, false, false);
        return img.Size;
    }

    internal static Rgba From(Bitmap bmp)
    {
        var r = new Rgba { W = bmp.Width, H = bmp.Height, Px = new byte[bmp.Width * bmp.Height * 4] };
        var d = bmp.LockBits(new Rectangle(0, 0, r.W, r.H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < r.H; y++) Marshal.Copy(d.Scan0 + y * d.Stride, r.Px, y * r.W * 4, r.W * 4);
        bmp.UnlockBits(d);
        for (int i = 0; i < r.Px.Length; i += 4) (r.Px[i], r.Px[i + 2]) = (r.Px[i + 2], r.Px[i]); // BGRA → RGBA
        return r;
    }

    internal Bitmap ToBitmap()
    {
        var px = (byte[])Px.Clone();
        for (int i = 0; i < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
        var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
        var d = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < H; y++) Marshal.Copy(px, y * W * 4, d.Scan0 + y * d.Stride, W * 4);
        bmp.UnlockBits(d);
        return bmp;
    }
}

/// <summary>Fits a picture into a firmware logo: transparent canvas of the logo's size, picture centred.</summary>
public static class LogoFit
{
    /// <summary>The image scaled to fit w × h, aspect kept.</summary>
    public static Bitmap Preview(Rgba img, int w, int h)
    {
        double k = Math.Min((double)w / img.W, (double)h / img.H);
        using var src = img.ToBitmap();
        return Draw(src, Math.Max(1, (int)(img.W * k)), Math.Max(1, (int)(img.H * k)), new Rectangle(0, 0, img.W, img.H), 0);
    }

    /// <summary>Writes img as a w × h PNG logo to dst: optional background removal (the corner colour
    /// and everything close to it), trimmed to its content, centred with a margin of marginFrac per side.</summary>
    public static void ToLogo(Rgba img, int w, int h, string dst, bool removeBg, double marginFrac)
    {
        var px = (byte[])img.Px.Clone();
        if (removeBg)
            for (int i = 0; i < px.Length; i += 4)
                if (Math.Abs(px[i] - img.Px[0]) + Math.Abs(px[i + 1] - img.Px[1]) + Math.Abs(px[i + 2] - img.Px[2]) < 48) px[i + 3] = 0;
        int x0 = img.W, y0 = img.H, x1 = -1, y1 = -1;
        for (int y = 0; y < img.H; y++)
            for (int x = 0; x < img.W; x++)
                if (px[(y * img.W + x) * 4 + 3] != 0) { x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y); }
        if (x1 < 0) (x0, y0, x1, y1) = (0, 0, img.W - 1, img.H - 1); // nothing visible: keep the whole picture
        using var src = new Rgba { W = img.W, H = img.H, Px = px }.ToBitmap();
        using var logo = Draw(src, w, h, Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1), marginFrac);
        logo.Save(dst, ImageFormat.Png);
    }

    /// <summary>The built-in BRASALIA logo (embedded SmartClone.logo.png).</summary>
    public static Rgba BrasaliaPreset()
    {
        using var s = typeof(LogoFit).Assembly.GetManifestResourceStream("SmartClone.logo.png");
        using var bmp = new Bitmap(s);
        return Rgba.From(bmp);
    }

    static Bitmap Draw(Bitmap src, int w, int h, Rectangle part, double marginFrac)
    {
        double k = Math.Min(w * (1 - 2 * marginFrac) / part.Width, h * (1 - 2 * marginFrac) / part.Height);
        int dw = Math.Max(1, (int)Math.Round(part.Width * k)), dh = Math.Max(1, (int)Math.Round(part.Height * k));
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.DrawImage(src, new Rectangle((w - dw) / 2, (h - dh) / 2, dw, dh), part, GraphicsUnit.Pixel);
        return bmp;
    }
}
