namespace SmartClone.App;

/// <summary>webOS Studio page: logo targets and the image types the Files tab previews.</summary>
public partial class MainForm
{
    // One firmware logo to fill: its path inside the unpacked firmware and its pixel size.
    internal sealed class WsTarget
    {
        public string Rel = "";
        public int W, H;
    }

    static readonly HashSet<string> WsImageExt = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };
}
