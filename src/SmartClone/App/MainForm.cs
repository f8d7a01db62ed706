/*
 * Builds and starts the main repair-hub window. Its state fields back the many tool tabs. The
 * constructor sizes the window and prepares the log, then builds every tab and hub page, the
 * navigation rail and the menu, and shows the home page. It also restores window bounds and page
 * after a rebuild, and supports a command-line screenshot mode that captures the window and exits.
 * Once shown, it begins a periodic port scan and the startup checks. A separate helper produces a
 * JavaScript snippet that pushes the active theme colours into the Ai web pages.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;
using SmartClone.Bin;
using SmartClone.Hex;
using SmartClone.Protocol;
using SmartClone.WebOs;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SmartClone.App;

public partial class MainForm : Form
{
    private List<MainForm.AdbApp> _adbAppList = new();
    private List<MainForm.AdbLauncher> _adbLauncherList = new();
    private string _bsPath = "";
    private string _bsMap = "";
    private readonly List<MainForm.BsRow> _bsRows = new();
    private int _bsHover = -1;
    private readonly Settings _settings = new();
    private readonly CdcProgrammer _prog = new();
    /// <summary>
    /// Field initializers cannot read other instance fields such as _settings, so a separate
    /// Settings instance supplies the license_enabled flag, which defaults to false.
    /// </summary>
    private readonly SmartClone.Security.SecurityManager _sec = new(
        new Settings().GetBool("license_enabled", false),
        "2.2", "https://api.brasalia.example/license", AppInfo.LicensePubKeys)
    { MinSecurityVersion = 1 };
    /// <summary>
    /// Port names are compared without regard to case, so "com3" and "COM3" count as the same
    /// entry.
    /// </summary>
    private readonly HashSet<string> _badPorts = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.Timer _scanTimer = new();
    private readonly List<NavButton> _nav = new();
    private readonly Dictionary<string, Page> _pages = new();
    // menu cue — after a moment at the rail, the mascot points at the menu button.
    private void StartMenuCue()
    {
        // Only one cue timer is ever created, and nothing starts until the rail exists.
        if (_menuCueTimer != null || _rail == null) return;
        _menuCueTimer = new System.Windows.Forms.Timer { Interval = 3500 };
        _menuCueTimer.Tick += (s, e) =>
        {
            try
            {
                // The timer keeps firing every 3.5 seconds, so the mascot repeats the cue for as
                // long as the cursor stays over a visible rail.
                if (_rail == null || !_rail.IsHandleCreated || !_rail.Visible) return;
                var p = Cursor.Position;
                // Cursor.Position is in screen coordinates, so the rail's client rectangle is
                // converted to screen space before the hit test.
                if (_rail.RectangleToScreen(_rail.ClientRectangle).Contains(p)) MascotSay("menu");
            }
            catch { }
        };
        _menuCueTimer.Start();
    }
    private SmartClone.Bin.EcFmt _ecTarget = SmartClone.Bin.EcFmt.Rt809h;
    private SmartClone.Bin.EcSet _ecSet = new();
    private readonly List<Label[]> _fwSteps = new();
    private string _fwState = "load";
    private string _fwPhase = "init";
    private readonly System.Windows.Forms.Timer _fwAnim = new() { Interval = 30 };
    private readonly List<HexDoc> _hxDocs = new();
    /// <summary>
    /// A value of -1 means no hex document is active; likewise, -1 for the hit index means no
    /// search hit is selected.
    /// </summary>
    private int _hxActive = -1;
    private List<long> _hxHits = new();
    private int _hxHitIdx = -1;
    private int _hxHitLen = 1;
    private readonly List<ToolButton> _toolTabs = new();
    private readonly StringBuilder _hisiSeen = new();
    private byte[] _buffer = Array.Empty<byte>();
    private int _pSpan = 100;
    private string _pPrefix = "";
    private readonly Stopwatch _phaseClock = new();
    private readonly Stopwatch _opClock = new();
    private readonly System.Windows.Forms.Timer _progTimer = new();
    private readonly List<MainForm.IrRec> _irRecs = new();
    private List<CertRow> _nfRows = new();
    private readonly HashSet<string> _nfTicked = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<MainForm.OpSet> _opSets = new();
    private List<Partition> _ptParts = new();
    private readonly System.Windows.Forms.Timer _ptTimer = new();
    private readonly List<string[]> _rmRows = new();
    private List<BsPart> _rpOptee = new();
    private readonly System.Windows.Forms.Timer _sdWatch = new();
    private readonly object _uartRxLock = new();
    private readonly StringBuilder _uartRx = new();
    private readonly System.Windows.Forms.Timer _uartPump = new();
    private readonly StringBuilder _uartTail = new();
    private readonly StringBuilder _uartConsTail = new();
    private readonly List<ToolButton> _uartKeyBtns = new();
    private readonly Dictionary<string, string> _usbBases = new();
    private readonly Dictionary<string, string> _usbPanels = new();
    private readonly Dictionary<string, string> _usbRemotes = new();
    private readonly Dictionary<string, ToolButton> _usbBoardTabs = new();
    private readonly Dictionary<string, ToolButton> _usbMainTabs = new();
    private string _wsMks = "";
    private string _wsUnsq = "";
    private List<BoardProfile> _wsProfiles = new();
    private JsonObject _wsPanelDoc = new();
    private readonly PictureBox[] _wsPrev = new PictureBox[2];

    /// <summary>
    /// Alpha is dropped: Color.FromArgb(128, 16, 32, 48) becomes "#102030".
    /// </summary>
    private static string AiHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// The invariant culture keeps the decimal point, so 0.14 stays "0.14" rather than "0,14" under
    /// a comma-decimal locale.
    /// </summary>
    private static string AiRgba(Color c, double a) =>
        $"rgba({c.R},{c.G},{c.B},{a.ToString(CultureInfo.InvariantCulture)})";

    // Shared Brasalia Ai page theme. The Ai UI has its own CSS-variable theme, so push
    // Hub's active colours into it.
    private static string BrasaliaAiThemeScript()
    {
        var accent = Theme.Accent;
        var mode = Theme.Light ? "light" : "dark";
        var vars = new (string Name, string Value)[]
        {
            ("--bg", AiHex(Theme.Bg)),
            ("--side", AiHex(Theme.Raised)),
            ("--panel", AiHex(Theme.Surface)),
            ("--panel-2", AiHex(Theme.Raised)),
            ("--panel-3", AiHex(Theme.Overlay)),
            ("--line", AiHex(Theme.Border)),
            ("--line-2", AiHex(Theme.BorderLite)),
            ("--text", AiHex(Theme.Fg)),
            ("--dim", AiHex(Theme.Muted)),
            ("--faint", AiHex(Theme.FgDim)),
            ("--accent", AiHex(accent)),
            ("--accent-ink", AiHex(Theme.AccentInk)),
            ("--accent-soft", AiRgba(accent, 0.14)),
            ("--accent-line", AiRgba(accent, 0.4)),
            ("--orb", AiHex(accent)),
            ("--orb-soft", AiRgba(accent, 0.14)),
            ("--orb-line", AiRgba(accent, 0.45)),
        };
        // Produces JavaScript object entries such as '--bg':'#102030', joined by commas.
        var varList = string.Join(",", vars.Select(v => $"'{v.Name}':'{v.Value}'"));
        // The script sets data-theme and colorScheme, then forces each variable with !important.
        // It writes the mode under several localStorage keys and injects one style block, checked
        // by its id, that hides theme toggles. It reapplies all of this on DOMContentLoaded, on
        // load, and at 120 to 3000 ms, so later page scripts cannot win. Every step sits in its
        // own try/catch so one failure does not stop the rest.
        return "(function(){try{var M='" + mode + "';var V={" + varList + "};"
            + "function ap(){try{var r=document.documentElement;r.setAttribute('data-theme',M);try{r.style.colorScheme=M;}catch(e){}for(var k in V){r.style.setProperty(k,V[k],'important');}}catch(e){}}"
            + "try{['theme','brasalia-theme','ui-theme','color-theme','tvrag-theme','app-theme'].forEach(function(k){try{localStorage.setItem(k,M);}catch(e){}});}catch(e){}"
            + "function hd(){try{if(document.getElementById('brasalia-hide-theme'))return;var s=document.createElement('style');s.id='brasalia-hide-theme';s.textContent='#theme-toggle,#themeToggle,.theme-toggle,.themeToggle,[data-theme-toggle],button[aria-label*=\"theme\" i],button[title*=\"theme\" i],[role=button][aria-label*=\"theme\" i]{display:none!important}';(document.head||document.documentElement).appendChild(s);}catch(e){}}"
            + "function ap2(){ap();hd();}ap2();document.addEventListener('DOMContentLoaded',ap2);window.addEventListener('load',ap2);[120,400,900,1800,3000].forEach(function(t){setTimeout(ap2,t);});}catch(e){}})();";
    }

    /// <summary>
    /// The parameterless form delegates to the main constructor with no files.
    /// </summary>
    public MainForm() : this(Array.Empty<string>()) { }

    public MainForm(string[] files)
    {
        // Layout stays suspended until ResumeLayout below, so all the tab builds are laid out
        // once.
        SuspendLayout();
        AutoScaleDimensions = Theme.AutoScaleDims;
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "BRASALIA Repair Hub";
        BackColor = Theme.Bg;
        ForeColor = Theme.Fg;
        Font = Theme.UI;
        MinimumSize = new Size(1100, 700);
        Size = new Size(1640, 860);
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        // Never let the window open taller/wider than the screen.
        Load += (s, e) => {
            // MinimumSize is clamped first because WinForms will not size a form below its
            // minimum. On a 1366x728 working area, 1100x700 stays, while 1640x860 becomes 1366x728
            // and is centred.
            var wa = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(MinimumSize.Width, wa.Width), Math.Min(MinimumSize.Height, wa.Height));
            if (Width > wa.Width || Height > wa.Height)
            {
                Size = new Size(Math.Min(Width, wa.Width), Math.Min(Height, wa.Height));
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
            }
        };
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Brand.DarkTitleBar(this);

        try
        {
            // The log file is deleted outright, not trimmed, once it passes 2,000,000 bytes. If
            // any step here fails, _logFile is set to null.
            Directory.CreateDirectory(SmartClone.App.Settings.Dir);
            _logFile = Path.Combine(SmartClone.App.Settings.Dir, "log.txt");
            if (File.Exists(_logFile) && new FileInfo(_logFile).Length > 2_000_000)
                File.Delete(_logFile);
        }
        catch { _logFile = null; }

        _log = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BackColor = Theme.LogBg,
            ForeColor = Theme.Fg, BorderStyle = BorderStyle.None,
            Font = Theme.MonoSm, DetectUrls = false, HideSelection = false,
        };

        // Tabs and hub pages are built before ApplyPremiumLocks and the navigation, and the home
        // page is shown only after the nav and menu exist.
        BuildShell();
        BuildIcTab();
        BuildHexEditorTab();
        BuildUartTab();
        BuildIrTab();
        BuildAdbLabTab();
        BuildBinLabTab();
        BuildWebOsTab();
        BuildUsbLabTab();
        BuildFwTab();
        BuildEmmcTab();
        BuildSdTab();
        BuildHubPages();
        ApplyPremiumLocks();
        BuildNav();
        // The saved collapsed state is applied without animation on first layout.
        SetNav(_settings.GetBool("nav_collapsed", false), animate: false);
        BuildMenu();
        ShowPage(SecHome);
        ResumeLayout(false);
        PerformLayout();
        _autoScaled = true;
        ThemeFix.Apply(this);

        // After a self-update: relaunch restored window bounds + page.
        if (_rebuilding)
        {
            // Manual positioning stops CenterScreen from overriding the restored bounds applied on
            // Load.
            StartPosition = FormStartPosition.Manual;
            Load += (s, e) => { Bounds = _rebuildBounds; WindowState = _rebuildState; };
            var page = _rebuildPage;
            // The restored page is shown after Shown has finished, through BeginInvokeSafe.
            if (!string.IsNullOrEmpty(page)) Shown += (s, e) => BeginInvokeSafe(() => ShowPage(page));
        }

        // --shot=<page> / --shotout=<file> screenshot the window itself via PrintWindow.
        string shot = null, shotOut = null;
        // The last occurrence of each switch wins. Substring offsets 7 and 10 are the lengths of
        // "--shot=" and "--shotout=".
        foreach (var f in files ?? Array.Empty<string>())
        {
            if (f != null && f.StartsWith("--shot=", StringComparison.Ordinal)) shot = f.Substring(7);
            else if (f != null && f.StartsWith("--shotout=", StringComparison.Ordinal)) shotOut = f.Substring(10);
        }
        if (!string.IsNullOrEmpty(shot))
        {
            // Short aliases map to page titles, so "--shot=bin" opens "BIN LAB"; any other value
            // is passed to ShowPage unchanged.
            var page = shot.ToLowerInvariant() switch
            {
                "webos" => "WEBOS STUDIO",
                "binlab" or "bin" => "BIN LAB",
                "adb" => "ADB LAB",
                "usb" => "USB LAB",
                "sim" => "SIMULATOR",
                "ic" => "IC PROGRAMMING",
                _ => shot
            };
            // Without --shotout, the image is written as shot.png in the current directory.
            var outFile = shotOut ?? "shot.png";
            Shown += (s, e) =>
            {
                // The first timer waits 2.2 s before switching pages, and the second waits 1.6 s
                // more so the page can render before capture. Each timer stops itself so it fires
                // once.
                var t = new System.Windows.Forms.Timer { Interval = 2200 };
                t.Tick += (s2, e2) =>
                {
                    t.Stop();
                    try { ShowPage(page); } catch { }
                    var t2 = new System.Windows.Forms.Timer { Interval = 1600 };
                    t2.Tick += (s3, e3) =>
                    {
                        t2.Stop();
                        try
                        {
                            using var bmp = new Bitmap(Width, Height);
                            using (var g = Graphics.FromImage(bmp))
                            {
                                var hdc = g.GetHdc();
                                // Flag 2 (PW_RENDERFULLCONTENT) asks PrintWindow to render the
                                // full window content into the bitmap's device context. The DC is
                                // always released.
                                try { PrintWindow(Handle, hdc, 2); } finally { g.ReleaseHdc(hdc); }
                            }
                            bmp.Save(outFile);
                        }
                        catch { }
                        // The process exits with code 0 even when the capture or save failed.
                        Environment.Exit(0);
                    };
                    t2.Start();
                };
                t.Start();
            };
        }

        // Port scanning repeats every 1.5 s once started in Shown, after an immediate first scan.
        _scanTimer.Interval = 1500;
        _scanTimer.Tick += (s, e) => AutoScan();

        Shown += (s, e) =>
        {
            Log("BRASALIA Repair Hub 2.2 ready", Theme.Info);
            Log($"Settings dir: {SmartClone.App.Settings.Dir}", Theme.FgDim);
            AutoScan();
            _scanTimer.Start();
            NotifStart();
            // The flag is read before it is cleared, so startup checks and the app popup run only
            // on a fresh launch, not after a rebuild. The popup timer stops and disposes itself
            // after its single tick.
            var wasRebuilding = _rebuilding;
            _rebuilding = false;
            if (!wasRebuilding) { StartupChecks(); var appPop = new System.Windows.Forms.Timer { Interval = 1500 }; appPop.Tick += (s2, e2) => { appPop.Stop(); appPop.Dispose(); AppPopup.ShowIfAny(this, OpenPopupLink); }; appPop.Start(); }
            StartWarmUp();

            // One-time background work for the session, repeated every 15 min.
            if (!_backgroundStarted)
            {
                // The flag keeps the log handler and the 15-minute timer from being added more
                // than once.
                _backgroundStarted = true;
                UartUploader.Log += msg =>
                {
                    // The target form is looked up when each message arrives instead of capturing
                    // this, so messages reach whichever MainForm is open at that moment.
                    var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    if (form != null) form.BeginInvokeSafe(() => form.LogInfo(msg));
                };
                UartUploader.Kick(null);
                // 15 * 60 * 1000 = 900,000 ms between uploader kicks.
                var uu = new System.Windows.Forms.Timer { Interval = 15 * 60 * 1000 };
                uu.Tick += (s2, e2) => UartUploader.Kick(null);
                uu.Start();
            }

            var opened = false;
            // Every argument that names an existing file opens in the hex editor; switches such as
            // --shot fail File.Exists and are skipped.
            foreach (var f in files ?? Array.Empty<string>())
                if (File.Exists(f)) { HxOpen(f); opened = true; }
            if (opened) ShowPage("HEX EDITOR");
            // The SMARTCLONE_START_PAGE environment variable chooses the start page only when no
            // file was opened.
            var enPage = Environment.GetEnvironmentVariable("SMARTCLONE_START_PAGE");
            if (!opened && !string.IsNullOrEmpty(enPage)) ShowPage(enPage);
        };
        FormClosing += OnClosing;
        // Closing ends the UI thread unless the form is being replaced for a theme change.
        FormClosed += (s, e) => { if (!_replacingForTheme) Application.ExitThread(); };
    }
}
