using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.Json.Nodes;
using SmartClone.Firmware;
using SmartClone.WebOs;

namespace SmartClone.Tests;

public class WebOsTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "webostest_" + Guid.NewGuid().ToString("N"))).FullName;
    static readonly string Mks = PakImage.TryFindTool("mksquashfs", ""), Unsq = PakImage.TryFindTool("unsquashfs", "");

    public void Dispose() => Directory.Delete(_dir, true);

    // A .pak laid out as PakImage documents it: magic, model info, squashfs image, CRC-32.
    string MakePak()
    {
        string src = Path.Combine(_dir, "src", "conf");
        Directory.CreateDirectory(src);
        File.WriteAllText(Path.Combine(src, "ui_homemenu_style.json"), "{\"logoUrl\": \"/usr/palm/conf/homemenu_logo.png\"}");
        File.WriteAllText(Path.Combine(src, "panel_panelOutput.json"), "{\"vx1OutputLevel\": 3, \"divisionOption\": 2}");
        File.WriteAllText(Path.Combine(src, "TVModelInfo.json"), "{\"TVBrandName\": \"LG\"}");
        using (var bmp = new Bitmap(60, 30)) { using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Red); bmp.Save(Path.Combine(src, "homemenu_logo.png")); }
        string img = Path.Combine(_dir, "fs.sqfs");
        Process.Start(new ProcessStartInfo(Mks, $"\"{Path.GetDirectoryName(src)}\" \"{img}\" -noappend -quiet") { UseShellExecute = false }).WaitForExit();
        var info = Encoding.UTF8.GetBytes("{\"modelName\": \"43UK6200\"}");
        var pak = Encoding.ASCII.GetBytes("WEBOSPAK").Concat(BitConverter.GetBytes(info.Length)).Concat(info).Concat(File.ReadAllBytes(img)).ToArray();
        string path = Path.Combine(_dir, "fw.pak");
        File.WriteAllBytes(path, pak.Concat(BitConverter.GetBytes(FwLock.Crc32(pak, 0, pak.Length))).ToArray());
        return path;
    }

    [Fact]
    public void OpenEditLogoAndPanelRepackAndReopen()
    {
        var pak = PakImage.Open(MakePak());
        Assert.Equal("43UK6200", PyJson.PyStr(pak.ModelInfo["modelName"]));
        string root = pak.Extract(Path.Combine(_dir, "w1"), Unsq, _ => { });
        var board = BoardProfiles.Load(_ => { }).First(b => b.Kind == "uhd");

        string logoUrl = PyJson.Read(PakFiles.Find(root, "conf/ui_homemenu_style.json"))["logoUrl"].PyStr();
        string logo = PakFiles.Find(root, "conf/" + Path.GetFileName(logoUrl));
        var size = Rgba.ReadSize(logo);
        string custom = Path.Combine(_dir, "custom.png");
        using (var bmp = new Bitmap(100, 100))
        {
            using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.FillRectangle(Brushes.Blue, 40, 40, 20, 20); }
            bmp.Save(custom);
        }
        LogoFit.ToLogo(Rgba.Load(custom), size.Width, size.Height, logo, true, 0.08);

        string panel = PakFiles.Find(root, board.PanelFile);
        var doc = PyJson.Read(panel);
        doc["divisionOption"] = 4;
        PyJson.Write(panel, doc, 4);

        var r = pak.Repack(root, Path.Combine(_dir, "out.pak"), Mks, Unsq, _ => { });
        Assert.True(r.CrcOk);
        Assert.True(r.Mounts);

        var again = PakImage.Open(Path.Combine(_dir, "out.pak"));
        string root2 = again.Extract(Path.Combine(_dir, "w2"), Unsq, _ => { });
        Assert.Equal("43UK6200", again.ModelInfo["modelName"].PyStr());
        Assert.Equal("4", PyJson.Read(PakFiles.Find(root2, "conf/panel_panelOutput.json"))["divisionOption"].PyStr());
        var px = Rgba.Load(PakFiles.Find(root2, "conf/homemenu_logo.png"));
        Assert.Equal((60, 30), (px.W, px.H));
        Assert.Equal(0, px.Px[3]);                                 // background removed: corner transparent
        int c = (15 * 60 + 30) * 4;
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, px.Px.Skip(c).Take(4)); // blue square fills the middle
    }

    [Fact]
    public void DamagedPakIsRefused()
    {
        string path = MakePak();
        var b = File.ReadAllBytes(path);
        b[b.Length / 2] ^= 0x40;
        File.WriteAllBytes(path, b);
        Assert.Contains("CRC", Assert.Throws<PakException>(() => PakImage.Open(path)).Message);
        File.WriteAllBytes(path, b.Take(10).ToArray());
        Assert.Throws<PakException>(() => PakImage.Open(path));
    }

    [Fact]
    public void DumpsLikePythonJson()
    {
        File.WriteAllText(Path.Combine(_dir, "a.json"), "{\"a\": 0.1, \"b\": 1e16, \"c\": 1e-5, \"d\": 2.0, \"e\": -0.0, \"f\": \"\\u00e9\\n\", \"g\": [], " +
            "\"h\": {}, \"i\": 12345678901234567890, \"j\": true, \"k\": null, \"l\": [1, 2.50, 123456789.125]}");
        var o = PyJson.Read(Path.Combine(_dir, "a.json"));
        Assert.Equal("{\n    \"a\": 0.1,\n    \"b\": 1e+16,\n    \"c\": 1e-05,\n    \"d\": 2.0,\n    \"e\": -0.0,\n    \"f\": \"\\u00e9\\n\",\n    \"g\": [],\n" +
            "    \"h\": {},\n    \"i\": 12345678901234567890,\n    \"j\": true,\n    \"k\": null,\n    \"l\": [\n        1,\n        2.5,\n        123456789.125\n    ]\n}",
            PyJson.Dumps(o));
        Assert.Equal("True [1, 2.5, 123456789.125] None", o["j"].PyStr() + " " + o["l"].PyStr() + " " + o["k"].PyStr());
    }
}
