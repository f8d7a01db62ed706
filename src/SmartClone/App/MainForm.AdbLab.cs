using System.Net.Http;
using System.Text.RegularExpressions;

namespace SmartClone.App;

/// <summary>ADB LAB: the app / launcher / memory records and the fixed lists the ADB tools check against.</summary>
public partial class MainForm
{
    internal sealed class AdbApp
    {
        public string Pkg = "";
        public bool System, Disabled, Removed;
    }

    internal sealed class AdbLauncher
    {
        public string Comp, Pkg = "";
        public bool Current, Disabled;
        public override string ToString() => Pkg + (Current ? "   (default)" : "") + (Disabled ? "   (disabled)" : "");
    }

    internal sealed class MemSnap
    {
        public bool Ok;
        public long RamTotalKb, RamAvailKb, RomTotalKb, RomFreeKb;
    }

    // An Android package name / an activity component "pkg/.Activity" as pm and cmd print them.
    static readonly Regex PkgRx = new(@"^[A-Za-z][A-Za-z0-9_]*(\.[A-Za-z0-9_]+)*$");
    static readonly Regex AdbCompRe = new(@"^[A-Za-z][A-Za-z0-9_]*(\.[A-Za-z0-9_]+)*/[A-Za-z0-9_.$]+$");

    // Platform-Tools files ADB Lab takes from Google's zip (each must be Google-signed).
    static readonly string[] AdbFiles = { "adb.exe", "fastboot.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll" };

    // Core packages ADB Lab never removes, disables or clears.
    static readonly HashSet<string> AdbCritical = new(StringComparer.Ordinal)
    {
        "android", "com.android.systemui", "com.android.settings", "com.android.tv.settings", "com.android.shell",
        "com.android.phone", "com.android.providers.settings", "com.android.packageinstaller",
        "com.google.android.packageinstaller", "com.android.permissioncontroller", "com.google.android.permissioncontroller",
        "com.android.bluetooth", "com.android.inputdevices",
    };

    // Packages that answer the HOME intent only while Android boots or sets up - never a launcher.
    static readonly HashSet<string> AdbFallbackHome = new(StringComparer.Ordinal)
    {
        "com.android.settings", "com.android.tv.settings", "com.android.provision", "com.google.android.tungsten.setupwraith",
    };

    // SHA-256 of each launcher APK downloaded by URL; a download without a pin is refused.
    static readonly Dictionary<string, string> ApkPins = new(StringComparer.Ordinal);

    static readonly HttpClient QlHttp = new() { Timeout = TimeSpan.FromMinutes(5) };

    static readonly int[] TvDegrees = { 0, 90, 180, 270 };

    // Remember a root check per model: model|board|root|bootloader|date (RootRecipeFor reads it back).
    private void RootRecipeSave(string model, string board, bool rooted, bool unlocked)
    {
        if (string.IsNullOrEmpty(model)) return;
        try
        {
            var lines = File.Exists(RootRecipeFile) ? File.ReadAllLines(RootRecipeFile).ToList() : new List<string>();
            lines.RemoveAll(l => string.Equals(l.Split('|')[0], model, StringComparison.OrdinalIgnoreCase));
            lines.Add(string.Join("|", model.Replace('|', '/'), (board ?? "").Replace('|', '/'), rooted ? "rooted" : "not rooted",
                                  unlocked ? "bootloader unlocked" : "bootloader locked", DateTime.Now.ToString("yyyy-MM-dd")));
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllLines(RootRecipeFile, lines);
        }
        catch { }
    }
}
