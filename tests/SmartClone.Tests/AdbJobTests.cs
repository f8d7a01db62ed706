using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json.Nodes;
using SmartClone.App;
using static SmartClone.Tests.AppHarness;

namespace SmartClone.Tests;

/// <summary>ADB Lab jobs on the adb/fastboot stand-in (stubs/adb), installed where ADB Lab looks (Settings.Dir/adb).</summary>
[Collection("server")]
public sealed class AdbJobTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "adbjob-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly MainForm _f;
    readonly System.Windows.Forms.Timer _answer = new() { Interval = 100 };
    string _file = "", _button = "Yes";
    readonly HashSet<string> _said = new();

    public AdbJobTests()
    {
        ThreadPool.SetMinThreads(64, 64);   // every adb call blocks a pool thread on two pipe reads
        Environment.SetEnvironmentVariable("ADB_STANDIN_STATE", Path.Combine(_dir, "tv.json"));
        var adb = Path.Combine(Settings.Dir, "adb");
        Process.Start("sh", Path.Combine(ServerStandIn.Repo, "stubs", "adb", "install.sh") + " " + adb).WaitForExit();
        Trust(Path.Combine(adb, "adb.exe")); Trust(Path.Combine(adb, "fastboot.exe"));
        _f = Open();
        Call(_f, "ShowPage", "ADB LAB");
        // file dialogs get _file, message boxes their _button
        _answer.Tick += (_, _) =>
        {
            foreach (var d in Application.OpenForms.Cast<Form>().Where(x => x != _f && x.Visible).ToArray())
            {
                var go = d.Controls.OfType<Button>().FirstOrDefault(b => b.Text is "Save" or "Open");
                if (go != null) { d.Controls.OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = _file; go.PerformClick(); }
                else if (_said.Add(d.Text) | true) (d.Controls.OfType<Button>().FirstOrDefault(b => b.Text == _button) ?? d.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "OK"))?.PerformClick();
            }
        };
        _answer.Start();
    }

    public void Dispose()
    {
        Pump(1500);                                  // late prompts are still answered
        _f.Dispose(); _answer.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>Only a test marks the stand-in trusted: TrustedTool refuses every tool on this host.</summary>
    static void Trust(string path)
    {
        var fi = new FileInfo(path);
        Get<ConcurrentDictionary<string, bool>>(typeof(SmartClone.Security.TrustedTool), "Cache")[$"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}|Google LLC"] = true;
    }

    static bool Until(Func<bool> done, int ms = 60000) => AppHarness.Until(done, ms);   // adb calls are slow on a loaded host

    JsonNode Tv => JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "tv.json")));
    string Status => Get<Label>(_f, "_adbStatus").Text;
    string Out => Get<TextBox>(_f, "_adbOut").Text;
    T Ctl<T>(string name) => Get<T>(_f, name);

    /// <summary>Clicks a handler and pumps until the status line changes from what it was.</summary>
    string Do(string method, params object[] args) => Do(() => Call(_f, method, args), method);

    string Do(Action act, string what)
    {
        var before = Status;
        Get<Label>(_f, "_adbStatus").Text = "";
        act();
        Assert.True(Until(() => Status.Length > 0 && !Status.EndsWith("…")), what + " never finished: " + Status + " / " + before);
        return Status;
    }

    void ConnectWifi()
    {
        Ctl<TextBox>("_adbIp").Text = "127.0.0.1";
        Call(_f, "AdbConnect");
        Assert.True(Until(() => Status.StartsWith("Apps: 1 user, 14 system") && Ctl<ComboBox>("_adbLaunchers").Items.Count > 0), Status);
        Assert.Equal("127.0.0.1:5555", Get<string>(_f, "_adbSerial"));
    }

    void ConnectUsb()
    {
        Call(_f, "AdbUsb");
        Assert.True(Until(() => Get<string>(_f, "_adbSerial") == "BRTV55P615" && Status.StartsWith("Apps:")), Status);
    }

    [Fact]
    public void ConnectsOverWifiAndUsbShowsDeviceInfoAndDisconnects()
    {
        ConnectWifi();
        Assert.Equal("127.0.0.1:5555", Tv["connected"]![0]!.ToString());
        Assert.True(Until(() => Ctl<Label>("_adbInfo").Text.Contains("TCL 55P615")));
        Assert.Contains("Android 11 (API 30)", Ctl<Label>("_adbInfo").Text);
        Do("AdbDisconnect");
        Assert.Empty(Tv["connected"]!.AsArray());
        Assert.Null(Get<string>(_f, "_adbSerial"));
        ConnectUsb();
    }

    /// <summary>Clicks the ADB Lab button with this text.</summary>
    void Click(string text)
    {
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        Call(All(Get<Control>(_f, "_adbPage")).OfType<Button>().First(b => b.Text == text), "OnClick", EventArgs.Empty);
    }

    JsonNode Pkg(string name) => Tv["packages"]![name]!;
    string State(string name) => Pkg(name)?["state"]?.ToString();
    bool Logged(string text) => Tv["log"]!.AsArray().Any(l => l!.ToString().Contains(text));

    /// <summary>Selects one app in the APPS list through its kind and find boxes.</summary>
    void Pick(string pkg, string kind = "All apps")
    {
        Ctl<ComboBox>("_adbAppKind").SelectedItem = kind;
        Ctl<TextBox>("_adbAppFind").Text = pkg;
        var list = Ctl<ListView>("_adbApps");
        Assert.Equal(pkg, list.Items.Cast<ListViewItem>().Single(i => i.Text == pkg).Text);
        list.Items.Cast<ListViewItem>().Single(i => i.Text == pkg).Selected = true;
    }

    [Fact]
    public void AppsListFilterInstallDisableEnableStopClearOpenInfoSaveUninstallRestore()
    {
        ConnectWifi();
        Ctl<ComboBox>("_adbAppKind").SelectedItem = "System apps";
        Ctl<TextBox>("_adbAppFind").Text = "tcl";
        Assert.Equal(4, Ctl<ListView>("_adbApps").Items.Count);

        _file = Path.Combine(_dir, "kiosk.apk");
        using (var r = typeof(MainForm).Assembly.GetManifestResourceStream("SmartClone.brasalia_kiosk.apk")) using (var w = File.Create(_file)) r!.CopyTo(w);
        Assert.StartsWith("Apps: 2 user", Do("AdbInstall"));
        Assert.Equal("enabled", State("com.signage.tvkiosk"));

        const string vlc = "org.videolan.vlc";
        Pick(vlc); Do("AdbDisableApp"); Assert.Equal("disabled", State(vlc));
        Pick(vlc, "Disabled apps"); Do("AdbEnableApp"); Assert.Equal("enabled", State(vlc));
        Pick(vlc); Do("AdbForceStop"); Do("AdbClearData"); Do("AdbOpenApp");
        Assert.True(Logged("Force stopping " + vlc) && Logged("cleared data of " + vlc) && Logged("START " + vlc + "/.StartActivity"));
        Call(_f, "AdbAppInfo");
        Assert.True(Until(() => Out.Contains("package:/data/app/org.videolan.vlc-1/base.apk")) && Out.Contains("versionName=1.0"));
        _file = Path.Combine(_dir, "vlc.apk");
        Assert.Equal("APK saved:  vlc.apk", Do("AdbSaveApk"));
        Assert.StartsWith("PK", File.ReadAllText(_file));
        Assert.Contains("AndroidManifest.xml<manifest package=\"org.videolan.vlc\">", File.ReadAllText(_file));
        Do("AdbUninstall"); Assert.Null(Pkg(vlc));

        Pick("com.tcl.bi"); Do("AdbUninstall"); Assert.Equal("removed", State("com.tcl.bi"));
        Pick("com.tcl.bi", "Removed for user"); Do("AdbRestoreApp"); Assert.Equal("enabled", State("com.tcl.bi"));
    }

    [Fact]
    public void LaunchersListSetDefaultDisableEnableGoHomeRestartAndOneTapInstall()
    {
        ConnectWifi();
        Assert.Equal("Default launcher: com.google.android.tvlauncher/.MainActivity", Ctl<Label>("_adbHome").Text);
        var box = Ctl<ComboBox>("_adbLaunchers");
        Assert.Equal(new[] { "com.google.android.tvlauncher   (default)", "com.tcl.waterfall.overseas" }, box.Items.Cast<object>().Select(x => x.ToString()));

        _button = "No";
        box.SelectedIndex = 1; Do("AdbSetLauncher");
        Assert.Equal("com.tcl.waterfall.overseas/.LauncherActivity", Tv["home"]!.ToString());
        Assert.True(Until(() => box.Items.Count == 2 && box.Items[1].ToString().EndsWith("(default)")));
        _button = "Yes";
        box.SelectedIndex = 0; Do("AdbDisableLauncher");
        Assert.Equal("disabled", State("com.google.android.tvlauncher"));
        Assert.True(Until(() => box.Items.Cast<object>().Any(x => x.ToString() == "com.google.android.tvlauncher   (disabled)")));
        box.SelectedItem = box.Items.Cast<object>().First(x => x.ToString().EndsWith("(disabled)")); Do("AdbEnableLauncher");
        Assert.Equal("enabled", State("com.google.android.tvlauncher"));

        Call(_f, "AdbKey", 3);
        Assert.True(Until(() => Logged("keyevent 3")));
        Call(_f, "QlRestart");
        Assert.True(Until(() => Logged("reboot ")));
        Do("QlInstall", "BRASALIA JARVIS", "com.brasalia.weboslauncher/.MainActivity", null, "SmartClone.brasalia_jarvis.apk");
        Assert.True(Until(() => Tv["home"]!.ToString() == "com.brasalia.weboslauncher/.MainActivity"));
    }

    [Fact]
    public void ShellScreenshotLogcatAndTvSettings()
    {
        ConnectWifi();
        Ctl<TextBox>("_adbCmd").Text = "getprop ro.board.platform";
        Call(_f, "AdbRunShell");
        Assert.True(Until(() => Out.Contains("$ getprop ro.board.platform\r\nmt5867")), Out);
        _file = Path.Combine(_dir, "screen.png");
        Assert.Equal("Screenshot saved:  screen.png", Do("AdbScreenshot"));
        using (var img = Image.FromFile(_file)) Assert.Equal(new Size(240, 135), img.Size);
        Assert.Equal("TV settings opened.  Starting: Intent { act=android.settings.SETTINGS }", Do(() => Click("TV SETTINGS"), "TV SETTINGS"));
        _file = Path.Combine(_dir, "logcat.txt");
        Assert.Equal("Log saved:  logcat.txt", Do("AdbLogcat"));
        Assert.Contains("I/ActivityManager: START -a android.settings.SETTINGS", File.ReadAllText(_file));
    }

    [Fact]
    public void CleanTvDisablesThePlanBacksUpShowsMemoryAndRestores()
    {
        ConnectWifi();
        Call(_f, "AcClean");
        var status = Ctl<Label>("_acStatus");
        Assert.True(Until(() => status.Text.StartsWith("Cleaned:"), 90000), status.Text);
        var backup = Path.Combine(Get<string>(typeof(MainForm), "TvCleanDir"), status.Text.Split(new[] { "Backup: " }, 0)[1]);
        try
        {
            var off = JsonNode.Parse(File.ReadAllText(backup))!["disabled"]!.AsArray().Select(x => x!.ToString()).ToList();
            Assert.Contains("com.tcl.bi", off);
            Assert.All(off, p => Assert.Equal("disabled", State(p)));
            Assert.Equal("enabled", State("com.netflix.ninja"));
            var mb = System.Text.RegularExpressions.Regex.Match(Ctl<Label>("_acMem").Text, @"^RAM free (\d+) MB → (\d+) MB    Storage free [\d.]+ GB → [\d.]+ GB$");
            Assert.True(mb.Success && int.Parse(mb.Groups[2].Value) > int.Parse(mb.Groups[1].Value), Ctl<Label>("_acMem").Text);

            _file = backup;
            Call(_f, "AcRestore");
            Assert.True(Until(() => status.Text == $"Restored {off.Count} of {off.Count} app(s)."), status.Text);
            Assert.All(off, p => Assert.Equal("enabled", State(p)));
        }
        finally { File.Delete(backup); }
    }

    [Fact]
    public void RotationRemoteKeysTypingRebootModesSideloadAndPowerOff()
    {
        ConnectWifi();
        Do(() => Click("90°"), "90°");
        Assert.Equal("1", Tv["settings"]!["system"]!["user_rotation"]!.ToString());
        Do(() => Click("ROTATE 90°"), "ROTATE 90°"); Do(() => Click("LOCK ROTATION"), "LOCK ROTATION");
        Assert.Equal("2", Tv["settings"]!["system"]!["user_rotation"]!.ToString());
        Assert.Equal("0", Tv["settings"]!["system"]!["accelerometer_rotation"]!.ToString());
        Assert.True(Until(() => Ctl<Label>("_adbCur").Text == "Current rotation: 180°"));

        Click("▲"); Click("VOL +");
        Ctl<TextBox>("_adbText").Text = "it's on";
        Assert.Equal("Text typed on the TV.", Do("AdbType"));
        Assert.True(Until(() => Logged("keyevent 19") && Logged("keyevent 24")) && Logged("text it's%son"));

        Do(() => Click("REBOOT"), "REBOOT"); Assert.True(Logged("ShutdownThread: reboot "));
        ConnectUsb();
        Do(() => Click("RECOVERY"), "RECOVERY"); Assert.Equal("recovery", Tv["mode"]!.ToString());
        Assert.Equal("Restart command sent (SIDELOAD mode (recovery waits for an update.zip)).", Do(() => Click("SIDELOAD MODE"), "SIDELOAD MODE"));
        Assert.Equal("sideload", Tv["mode"]!.ToString());
        _file = Path.Combine(ServerStandIn.Repo, "src", "Resources", "brasalia_learn.apk");   // any zip stands for an update.zip
        Assert.Equal("Update sent.  Follow the TV screen to finish.", Do("AdbSideload"));
        Assert.True(Logged("recovery: installed update brasalia_learn.apk") && Tv["mode"]!.ToString() == "device");
        Do("AdbPowerOff"); Assert.Equal("off", Tv["mode"]!.ToString());
    }

    [Fact]
    public void RootToolkitChecksTestsFastbootUnlocksFlashesVerifiesAndRemembers()
    {
        ConnectUsb();
        var root = Ctl<Label>("_rootStatus");
        Call(_f, "RootCheck");
        Assert.True(Until(() => root.Text.Contains("-> Bootloader LOCKED")), root.Text);
        Assert.Contains("55P615|mt5867|not rooted|bootloader locked|", File.ReadAllText(Get<string>(typeof(MainForm), "RootRecipeFile")));
        Call(_f, "RootCheck");
        Assert.True(Until(() => root.Text.Contains("Seen before: mt5867 · not rooted · bootloader locked")), root.Text);

        Call(_f, "RootFastbootTest");
        Assert.True(Until(() => root.Text.StartsWith("FASTBOOT WORKS over USB:\nBRTV55P615\tfastboot\nunlocked: unlocked: no"), 90000), root.Text);
        Ctl<TextBox>("_adbCmd").Text = "settings put global oem_unlock_enabled 1";
        Call(_f, "AdbRunShell"); Assert.True(Until(() => Logged("global oem_unlock_enabled=1")));
        Do(() => Click("BOOTLOADER"), "BOOTLOADER");
        Call(_f, "RootUnlock");
        Assert.True(Until(() => root.Text.StartsWith("Unlock sent.")), root.Text);
        Assert.True((bool)Tv["fastboot"]!["unlocked"]!);

        File.WriteAllBytes(_file = Path.Combine(_dir, "magisk_patched.img"), System.Text.Encoding.ASCII.GetBytes("ANDROID! boot MAGISK ramdisk"));
        Call(_f, "RootFlashBoot");
        Assert.True(Until(() => root.Text.StartsWith("Flashed.")), root.Text);
        Assert.Equal("device", Tv["mode"]!.ToString());
        Call(_f, "RootVerify");
        Assert.True(Until(() => root.Text.StartsWith("ROOT CONFIRMED")), root.Text);

        Call(_f, "RootGuide"); Call(_f, "RootOemHelp");
        Assert.True(Until(() => _said.Contains("Root guide") && _said.Contains("OEM unlocking")));
    }

    [Fact]
    public void WrongPortCoreAppsUnpinnedDownloadsAndAChangedAdbAreRefused()
    {
        Ctl<TextBox>("_adbIp").Text = "127.0.0.1"; Ctl<TextBox>("_adbPortBox").Text = "5556";
        Assert.StartsWith("Error: failed to connect to '127.0.0.1:5556'", Do("AdbConnect"));
        Assert.Null(Get<string>(_f, "_adbSerial"));
        Ctl<TextBox>("_adbPortBox").Text = "5555";
        ConnectWifi();
        Pick("com.android.systemui");
        Call(_f, "AdbDisableApp");
        Assert.True(Until(() => _said.Contains("ADB Lab")));
        Assert.Equal("enabled", State("com.android.systemui"));
        Assert.Equal("this download has no pinned checksum", Assert.Throws<InvalidOperationException>(() =>
            Call(_f, "QlGetApk", "https://gitlab.com/flauncher/flauncher/-/releases/0.18.0/downloads/flauncher-0.18.0.apk", null, null)).Message);

        var adb = Path.Combine(Settings.Dir, "adb", "adb.exe");
        Assert.Equal(adb, Call(typeof(MainForm), "FindAdb"));
        File.SetLastWriteTimeUtc(adb, DateTime.UtcNow.AddMinutes(1));   // a changed file is verified afresh - and refused here
        Assert.Null(Call(typeof(MainForm), "FindAdb"));
    }
}
