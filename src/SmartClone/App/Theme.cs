using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SmartClone.App;

/// <summary>
/// Professional dark theme + a cached font palette. Drawing a control with a per-paint
/// `new Font()` is slow and leaks GDI handles, so the few fonts we use are created once.
/// </summary>
public static class Theme
{
    // ---- palette --------------------------------------------------------------------------
    // Every colour below is assigned by Apply for the active skin (dark or light), so
    // toggling the theme at runtime retints the whole app. New UI should reach for these
    // shared colours instead of hardcoding hex.

    // Base surfaces.
    public static Color Bg;          // app background
    public static Color Surface;     // cards, panels, menus
    public static Color Raised;      // a surface one step up from Surface
    public static Color Overlay;     // a surface one step up from Raised
    public static Color Hover;       // hover background
    public static Color Border;      // hairline separator
    public static Color BorderLite;  // raised-control top bevel
    public static Color DividerC;    // faint separator

    // Text on those surfaces.
    public static Color Fg;     // primary text
    public static Color Muted;  // secondary / icon labels
    public static Color FgDim;  // disabled

    // Header icon/text colour.
    public static Color IconIdle;

    // Terminal/log surfaces.
    public static Color Well;
    public static Color WellAlt;
    public static Color WellHead;
    public static Color WellHover;

    // Brand accent.
    public static Color Accent;
    public static Color AccentHov;   // hover: brightness step, never a new hue
    public static Color AccentBg;
    public static Color AccentInk;   // text on an accent fill

    // Semantic — the shared signal language.
    public static Color Success;
    public static Color SuccessHov;
    public static Color SuccessBg;

    public static Color Warning;
    public static Color WarningHov;
    public static Color WarningBg;

    public static Color Error;
    public static Color ErrorHov;
    public static Color ErrorBg;

    public static Color Info;
    public static Color InfoHov;
    public static Color InfoBg;

    // Hex viewer.
    public static Color HexBg;
    public static Color HexAddr;     // byte offsets / gutter
    public static Color HexData;     // hex byte values
    public static Color HexAscii;    // ASCII column
    public static Color HexHilite;   // search/cursor highlight
    public static Color HexDiff;     // mismatched chip-vs-file bytes

    // Terminal-style log panels.
    public static Color LogBg;

    // ----- brand --------------------------------------------------------------------------
    public static Color Brand;
    public static Color BrandDeep;
    public static Color BrandBg;
    public static Color BrandInk;
    public static Color BrandNavy;
    public static Color OnBright;   // foreground on a bright accent fill

    // Windows' own text scale, then the app's text size. `F()` consults TextScale; the
    // WebView reads WebTextScale for its page zoom; and AutoScaleDims below keeps a form's
    // controls growing lockstep with the text.
    public static readonly float WindowsTextScale = ReadWindowsTextScale();
    /// <summary>
    /// This must stay below WindowsTextScale. Initialisers run in textual order, and reading it any
    /// earlier would see 0, which is then clamped to 1.
    /// </summary>
    public static readonly float TextScale = ReadTextScale();

    /// <summary>
    /// Fonts are built once from TextScale, so a text size change takes effect only on the next
    /// start. Apply swaps colours but never fonts.
    /// </summary>
    public static readonly Font UI = F("Segoe UI", 10f);
    public static readonly Font Small = F("Segoe UI", 9f);
    public static readonly Font UIBold = F("Segoe UI Semibold", 10f);
    public static readonly Font Btn = F("Segoe UI Semibold", 9.75f);
    public static readonly Font BtnSm = F("Segoe UI Semibold", 9.25f);
    public static readonly Font NavFont = F("Segoe UI Semibold", 8.25f);
    public static readonly Font H3 = F("Segoe UI Semibold", 11f);
    public static readonly Font Big = F("Segoe UI Semibold", 12f);
    public static readonly Font Title = F("Segoe UI Semibold", 14f);
    public static readonly Font Mono = F("Consolas", 10f);
    public static readonly Font MonoSm = F("Consolas", 9f);
    public static readonly Font MonoBold = F("Consolas", 11f, FontStyle.Bold);

    /// <summary>Parse a #RRGGBB literal.</summary>
    private static Color H(string s) => ColorTranslator.FromHtml(s);

    /// <summary>A palette slot is exactly two shades — dark and light. Read whichever one
    /// the active skin wants.</summary>
    public static Color P(string dark, string light) => H(Light ? light : dark);

    /// <summary>
    /// Only Apply sets this. The static constructor runs Apply before any palette member can be
    /// read, so no slot is ever left as the default empty Color.
    /// </summary>
    public static bool Light { get; private set; }

    // The static field initialisers above (scales, then fonts) run before this body.
    static Theme() => Apply(ReadLight());

    private static bool ReadLight()
    {
        // Missing or unreadable settings fall back to the dark skin.
        try { return new Settings().Get("theme", "dark") == "light"; }
        catch { return false; }
    }

    /// <summary>Activate a skin and assign every palette colour for it.</summary>
    public static void Apply(bool light)
    {
        // This is set first because every P call below reads Light to pick its shade.
        Light = light;

        // Neutrals.
        Bg = P("#0B1217", "#F7F9FA");
        Surface = P("#111A21", "#FFFFFF");
        Raised = P("#141F27", "#FFFFFF");
        Overlay = P("#1A2731", "#EEF1F3");
        Hover = P("#1D2B35", "#F0F4F6");
        Border = P("#223039", "#D3DBE1");
        BorderLite = P("#2D3E4A", "#D5DDE1");
        DividerC = P("#18242C", "#EEF1F3");
        Fg = P("#E7EEF2", "#0F1F2A");
        Muted = P("#8E9DA8", "#6B7780");
        FgDim = P("#5F6F7B", "#98A3AA");
        // In dark this matches FgDim, but in light it is much darker than FgDim so header icons
        // stay legible.
        IconIdle = P("#5F6F7B", "#243139");

        // Terminal/log surfaces.
        Well = P("#0E161C", "#EEF2F6");
        WellAlt = P("#121C24", "#F6F9FB");
        WellHead = P("#16222B", "#E7ECF1");
        WellHover = P("#17242D", "#E2EAF0");

        // Brand accent.
        Accent = P("#1FB8D3", "#12394F");
        AccentHov = P("#4CCBE1", "#1B4D69");
        AccentBg = P("#123039", "#E0F3F7");
        AccentInk = P("#06232D", "#FFFFFF");

        // Semantic.
        Success = P("#3FBF8E", "#1F8A5B");
        SuccessHov = P("#5ACC9F", "#26A06B");
        SuccessBg = P("#10302A", "#E3F3EA");
        Warning = P("#E3A64B", "#B86E1C");
        WarningHov = P("#ECB866", "#CC7E25");
        WarningBg = P("#332818", "#FBEEDB");
        Error = P("#EE6B5F", "#C8453A");
        ErrorHov = P("#F28479", "#D9584D");
        ErrorBg = P("#3A1E1C", "#FBE8E5");
        Info = P("#5CB2E9", "#157F93");
        InfoHov = P("#7AC1EE", "#1A93AA");
        InfoBg = P("#132C3D", "#E0F3F7");

        // Hex viewer.
        HexBg = P("#0E161C", "#F2F5F6");
        HexAddr = P("#6FAAC8", "#157F93");
        HexData = P("#D3DEE5", "#0F1F2A");
        HexAscii = P("#5CC9A0", "#1F8A5B");
        HexHilite = P("#E3A64B", "#B86E1C");
        HexDiff = P("#EE6B5F", "#C8453A");

        LogBg = P("#0E161C", "#F2F5F6");

        // ----- brand -----
        Brand = P("#1FB8D3", "#1FB8D3");
        BrandDeep = P("#169AB2", "#157F93");
        BrandBg = P("#123039", "#E0F3F7");
        BrandInk = P("#0B2A3A", "#0B2A3A");
        BrandNavy = P("#12394F", "#12394F");
        OnBright = P("#06232D", "#FFFFFF");
    }

    // Aliases used across the codebase.
    public static Color Field => HexBg;
    public static Color Dim => Muted;

    private static float ReadWindowsTextScale()
    {
        int v = 100;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility");
            if (k?.GetValue("TextScaleFactor") is int i) v = i;
        }
#pragma warning disable ERP022 // registry accessibility scale is an optional display heuristic
        catch { }
#pragma warning restore ERP022
        // The registry percent is clamped to 100–225, e.g. 125 gives 1.25. A missing or non-DWORD
        // value keeps 100.
        return Math.Max(100, Math.Min(225, v)) / 100f;
    }

    /// <summary>Persisted app text scale as a percentage (e.g. 100, 115, 130);
    /// 0/absent means follow the Windows text scale. TextScale multiplies every explicit
    /// Font, which AutoScaleDims grows right along.</summary>
    private static float ReadTextScale()
    {
        int v = 0;
        // An empty or non-numeric setting leaves v at 0, which means follow Windows.
        try { int.TryParse(new Settings().Get("text_scale", ""), out v); }
#pragma warning disable ERP022 // settings corruption → fall through to the Windows scale
        catch { }
#pragma warning restore ERP022
        float s = v > 0 ? v / 100f : WindowsTextScale;
        // The result is capped at 1.0–1.6 whatever the source. A setting of 130 gives 1.3, and a
        // Windows scale of 175% with no setting gives 1.6. WebTextScale then divides by the
        // Windows scale: 1.3 / 1.25 = 1.04, while a Windows scale of 2.0 capped to 1.6 gives 0.8,
        // shrinking the pages.
        return Math.Max(1f, Math.Min(1.6f, s));
    }

    /// <summary>Zoom for the WebView2 pages ONLY: the portion of TextScale that the
    /// Windows text scale does not already cover, so the pages land on TextScale — one
    /// consistent size everywhere.</summary>
    public static float WebTextScale => TextScale / WindowsTextScale;

    /// <summary>Build a UI font scaled by TextScale. Replaces `new Font(x, n)` at call sites
    /// so the app-wide size override actually takes effect.</summary>
    public static Font F(string family, float points, FontStyle style = FontStyle.Regular)
        => new(family, points * TextScale, style);

    /// <summary>The DPI `AutoScaleDims` a form's auto-scaling baseline should be, derived from
    /// TextScale so a scaled form grows lockstep with its scaled fonts.</summary>
    public static SizeF AutoScaleDims => new(96f / TextScale, 96f / TextScale);
}
