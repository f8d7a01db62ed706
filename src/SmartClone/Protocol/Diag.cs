/*
 * Holds the static tables that boot-log analysis works from, plus the helpers that read them. Each
 * Rules entry pairs a pattern with a severity and report texts. Patterns prefixed "re:" are
 * compiled once into RuleRegex when the class initialises; all other patterns are ordinal
 * substrings. Chip identity has two independent scorers. ScoreChipset counts Signatures hits over
 * one joined window of lines. DetectStep adds ChipKeywords weights line by line into a score array
 * owned by the caller, which DetectChipset drives and then resolves. Has, IsPrompt and
 * IsAlreadyBooted are plain single-line or all-lines checks against the keyword tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SmartClone.Protocol;

/// <summary>Boot log diagnostic tables: chip identity, severity-graded
/// rule table, console prompt and boot-stage markers, chipset detection.</summary>
public static class Diag {
    /// <summary>
    /// This is the running score DetectStep needs before it names a chip. The final fallback in
    /// DetectChipset uses a lower bar of 6, and so does the analyzer's use of ScoreChipset.
    /// </summary>
    public const int ChipMinConfidence = 8;

    /// <summary>
    /// Holds display names per Chip; FinalizeLog in the analyzer looks up the current Chipset here
    /// when it builds the Boot OK text.
    /// </summary>
    public static readonly Dictionary<Chip, string> ChipNames = new() {
        [Chip.Unknown] = "Unknown", [Chip.MStar] = "MStar", [Chip.Mtk] = "MediaTek",
        [Chip.Amlogic] = "Amlogic", [Chip.Realtek] = "Realtek", [Chip.Hisi] = "HiSilicon",
        [Chip.Broadcom] = "Broadcom", [Chip.Generic] = "Linux",
    };

    // Interrupt keys, as the raw bytes sent to the console.
    public static readonly Dictionary<string, byte[]> KeyBytes = new() {
        ["ENTER"] = new byte[] { 0x0d }, ["ESC"] = new byte[] { 0x1b },
        ["CTRL+C"] = new byte[] { 0x03 }, ["SPACE"] = new byte[] { 0x20 },
    };
    /// <summary>
    /// Uses the same key names as KeyBytes, so one key name reaches both the bytes to send and the
    /// short label.
    /// </summary>
    public static readonly Dictionary<string, string> KeyShort = new() {
        ["ENTER"] = "CR", ["ESC"] = "ESC", ["CTRL+C"] = "^C", ["SPACE"] = "SP",
    };

    // Per-chip profile: which interrupt keys to sweep, the recovery
    // boot commands and command dialect for that SoC family.
    // The Generic fallback is the union, so when detection is wrong
    // it still tries everything.
    public static readonly Dictionary<Chip, ChipProfile> Profiles = new() {
        [Chip.Unknown] = new ChipProfile(new[] { "ENTER", "ESC", "CTRL+C" }, 50,
            new[] { "recovery", "boot recovery", "boot_fastboot", "rescue" }, "Generic", "wdt_enable 0", null),
        [Chip.MStar] = new ChipProfile(new[] { "ENTER", "CTRL+C" }, 30,
            new[] { "recovery", "cnstar", "boot_fastboot" }, "MStar", "wdt_enable 0", null),
        [Chip.Mtk] = new ChipProfile(new[] { "ENTER", "ESC" }, 35,
            new[] { "recovery", "boot recovery", "eboot recovery", "eboot_recovery", "reboot recovery" }, "MediaTek", null, null),
        [Chip.Amlogic] = new ChipProfile(new[] { "ENTER" }, 30,
            new[] { "run update", "reboot recovery", "reboot factory_reset", "recovery" }, "Amlogic", null, null),
        [Chip.Realtek] = new ChipProfile(new[] { "ESC" }, 20,
            new[] { "boot_fastboot", "recover", "erecover", "e recover", "cusboot", "recovery",
                    "go r", "boot_recovery", "bootr" }, "Realtek", "wdt 0", "boot_fastboot"),
        [Chip.Hisi] = new ChipProfile(new[] { "CTRL+C" }, 20,
            new[] { "rec", "recovery yes", "recovery" }, "HiSilicon", null, null),
        [Chip.Broadcom] = new ChipProfile(new[] { "CTRL+C", "ENTER" }, 40,
            new[] { "reboot", "boot recovery", "recovery" }, "Broadcom", null, null),
        [Chip.Generic] = new ChipProfile(new[] { "ENTER", "ESC", "CTRL+C" }, 50,
            new[] { "recovery", "boot recovery", "boot_fastboot", "run update", "rescue" }, "Linux", "wdt_enable 0", null),
    };

    // Recovery commands and per-chip partition-erase sequences.
    public static readonly string[] MasterRecoveryCmds = {
        "cusboot","cus boot","recovery","recover","e recover","boot recovery","eboot recovery",
        "reboot recovery","rec","run update","aml recovery","rescue","cust_boot recovery",
        "mstar_recovery","run recovery_boot","run bootcmd_recovery","sys_recovery","start_recovery",
        "run recovery_cmd","boot_android recovery","boot-recovery",
    };
    /// <summary>
    /// Each entry pairs an ordered command sequence, ending in "reset", with a label. Only MStar,
    /// Mtk, Amlogic and Generic have entries, so indexing with any other chip throws
    /// KeyNotFoundException; TryGetValue avoids that.
    /// </summary>
    public static readonly Dictionary<Chip, KeyValuePair<string[], string>> StoreErase = new() {
        [Chip.MStar] = new(new[] { "recovery_wipe_partition cache", "recovery_wipe_partition data", "reset" }, "recovery wipe"),
        [Chip.Mtk] = new(new[] { "recovery_wipe_partition cache", "recovery_wipe_partition data", "reset" }, "recovery wipe"),
        [Chip.Amlogic] = new(new[] { "store erase partition data", "store erase partition cache", "reset" }, "store erase"),
        [Chip.Generic] = new(new[] { "store erase partition data", "store erase partition cache", "reset" }, "store erase"),
    };

    // ---- Candidate signal tables ----
    public static readonly string[] RebootKeywords = {
        "U-Boot","BIST0","BIST1","BIST2","BIST_0","AC_ON","DRAM:","BL2 Built","BL2 Aarch",
        "BL30","BL31","ROM:","Starting kernel","Booting kernel","Booting Linux on","ddr_init",
        "MBoot","[AT][MB][","Hello U-Boot","Hello world,","TXHD2:BL:","UART_115200","UART_38400",
    };
    /// <summary>
    /// Has matches ordinally and case-sensitively, so each capitalisation meant to match is listed
    /// on its own, here and in the two tables below.
    /// </summary>
    public static readonly string[] ProgressKeywords = {
        "loading","Loading","erasing","Erasing","writing","Writing","flashing","Flashing",
        "verifying","Verifying","programming","Programming","partition","image.img","update.img",
        "progress","Progress","percent","recovery mode","Recovery mode","entering recovery",
        "Entering recovery","starting recovery","Starting recovery","restoring","Restoring",
    };
    /// <summary>
    /// Matching is by substring, so short entries such as "syntax" or "invalid" also hit any longer
    /// word or message that contains them.
    /// </summary>
    public static readonly string[] RejectKeywords = {
        "unknown","Unknown","not found","Not found","invalid","Invalid","syntax","Syntax",
        "no such","No such","command not","Command not","bad command","Bad command","error:",
    };
    /// <summary>
    /// Spacing variants such as "erase: OK" and "erase:OK" need separate entries because a
    /// substring match does not ignore whitespace.
    /// </summary>
    public static readonly string[] DoneKeywords = {
        "written ok","written OK","block written","blocks written","write ok","Write ok",
        "write OK","bytes written","sector written","blocks erase","block erase","erase: OK",
        "erase:OK","erase ok","Erase ok","erased ok","erase OK","done ok","Done ok",
    };

    // ---- Heuristic engine ---------------------------------------------
    public static readonly string[] KernelMarkers = {
        "Booting Linux on physical CPU", "Kernel command line:", "init.bigfish.rc",
        "androidboot.", "Welcome to", "Freeing unused kernel", "systemd[1]:",
        "OF: fdt:Machine model:", "login:",
    };
    /// <summary>
    /// IsAlreadyBooted reads this table: one of these anywhere in the lines means the bootloader
    /// stage is present in the capture.
    /// </summary>
    public static readonly string[] BootloaderMarkers = {
        "U-Boot", "BIST0", "BIST_0", "AC_ON", "BL2 Built", "BL2 Aarch",
        "TXHD2:BL:", "Hello world,", "[AT][MB][", "[Mboot]",
    };
    /// <summary>
    /// The discard arm maps Crit, and any other value not listed, to CRITICAL.
    /// </summary>
    public static string SevLabel(Sev s) => s switch { Sev.Info => "INFO", Sev.Ok => "OK",
        Sev.Warn => "WARNING", Sev.Fail => "FAILURE", _ => "CRITICAL" };

    // Rule table: pattern ("re:" prefix = regex, else substring), severity,
    // component, problem, cause, solution.
    internal static readonly object[][] Rules = {
        new object[] { "re:BIST0[-_ ]?(FAIL|ERR|NG)", Sev.Crit, "RAM (BIST0)", "Internal RAM self-test FAILED",
            "The processor's internal RAM (BIST0) failed its power-on self-test. This is a hardware fault in the SoC's on-die memory.",
            "1. Reheat/reball the processor\n2. Check RAM supply rails\n3. REPLACE PROCESSOR\n4. REPLACE MOTHERBOARD" },
        new object[] { "re:BIST1[-_ ]?(FAIL|ERR|NG)", Sev.Crit, "RAM (BIST1)", "Internal RAM bank 1 self-test FAILED",
            "Second internal RAM bank (BIST1) failed self-test.",
            "1. Reheat processor\n2. Check RAM supply\n3. REPLACE PROCESSOR" },
        new object[] { "MIU0_DQS-FAIL", Sev.Crit, "DDR (MIU0)", "DDR memory training FAILED",
            "The DDR memory interface (MIU0) failed DQS training — the board cannot reliably talk to its DRAM.",
            "1. Check DDR power rails (VDDQ)\n2. Reflow/replace DRAM chips\n3. Check DDR clock\n4. REPLACE MOTHERBOARD" },
        new object[] { "re:DRAM:?\\s*0\\s*(MiB|MB)?", Sev.Fail, "DRAM", "No DRAM detected (0 MB)",
            "U-Boot reports 0 MB of DRAM. The memory is not being detected at all.",
            "1. Check DRAM solder joints\n2. Check DDR supply rails\n3. Replace DRAM\n4. Replace mainboard" },
        new object[] { "re:eMMC.*(error|fail|timeout)", Sev.Fail, "eMMC", "eMMC storage error",
            "The eMMC flash storage reported an error during init or read.",
            "1. Reflash eMMC\n2. Check eMMC supply\n3. Reball/replace eMMC\n4. Replace mainboard" },
        new object[] { "mmc: no card", Sev.Fail, "eMMC", "eMMC not found",
            "No eMMC device responded — storage chip is dead or disconnected.",
            "1. Check eMMC solder joints\n2. Replace eMMC\n3. Reflash with programmer" },
        new object[] { "re:(?i)partition table.*(error|fail|invalid|corrupt|bad|not found|mismatch)|(error|fail|invalid|corrupt|bad).*partition table",
            Sev.Warn, "Partitions", "Partition table issue",
            "A problem was reported reading the partition table; the firmware image may be corrupt.",
            "1. Reflash full firmware\n2. Rebuild partition table" },
        new object[] { "re:(AUTH|Auth).*(FAIL|fail|NG)", Sev.Fail, "Secure Boot", "Firmware authentication FAILED",
            "The bootloader failed to authenticate (verify the signature of) the next stage. The flashed firmware is wrong, corrupt, or not signed for this board.",
            "1. Flash the CORRECT signed firmware for this exact model\n2. Do not mix firmware between models\n3. Check eMMC integrity" },
        new object[] { "Decrypt reeloader...FAIL", Sev.Fail, "Secure Boot", "Loader decrypt failed",
            "The secure loader could not be decrypted — wrong keys or corrupt image.",
            "1. Flash correct firmware for this board\n2. Verify eMMC contents" },
        new object[] { "re:(power|PWR).*(fail|FAIL|fault)", Sev.Fail, "Power", "Power fault reported",
            "The boot log reports a power/supply fault.",
            "1. Check all supply rails with a meter\n2. Check for shorts\n3. Check PMIC" },
        new object[] { "re:VFS: (Cannot open|Unable to mount) root", Sev.Fail, "Root filesystem", "Root filesystem could not be mounted",
            "The kernel started but could not mount the system (root) partition — the partition is corrupt or missing, the partition table is wrong, or the eMMC is failing.",
            "1. Reflash the full firmware for this exact model\n2. Check the partition table\n3. Check eMMC health / reflash eMMC with programmer\n4. Replace eMMC" },
        new object[] { "Kernel panic", Sev.Crit, "Kernel", "Linux kernel crashed (kernel panic)",
            "The Linux kernel stopped with a panic. The line just before it usually names the cause (root filesystem, driver, memory).",
            "1. Read the lines just above the panic\n2. Reflash the firmware for this exact model\n3. If it panics at different places each boot, suspect RAM or eMMC" },
        new object[] { "re:(panel|LVDS|EDID).*(fail|FAIL|error)", Sev.Warn, "Panel", "Panel/display init issue",
            "A problem initializing the panel or reading EDID was reported.",
            "1. Check LVDS/eDP cable\n2. Check panel power\n3. Check T-CON board" },
        new object[] { "re:BIST0[-_ ]?OK", Sev.Ok, "RAM (BIST0)", "Internal RAM self-test passed", "", "" },
        new object[] { "AUTH_OK", Sev.Ok, "Secure Boot", "Firmware authentication OK", "", "" },
        new object[] { "UBOOT AUTH_OK", Sev.Ok, "Secure Boot", "U-Boot authenticated OK", "", "" },
        new object[] { "Starting kernel", Sev.Ok, "Boot", "Kernel started", "", "" },
        new object[] { "re:Hit any key to stop autoboot", Sev.Info, "Bootloader", "Reached bootloader autoboot prompt", "", "" },
    };

    /// <summary>
    /// Static field initialisers run in textual order, so Rules must stay declared above this
    /// field. Otherwise BuildRegex would read a null Rules and type initialisation would fail.
    /// </summary>
    internal static readonly Dictionary<string, Regex> RuleRegex = BuildRegex();
    private static Dictionary<string, Regex> BuildRegex() {
        var d = new Dictionary<string, Regex>();
        foreach (var r in Rules) {
            // Keys keep the "re:" prefix, because AnalyzeLine looks patterns up with the raw rule
            // string.
            string pat = (string)r[0];
            // pat[3..] strips the prefix before compiling. Only the partition-table pattern
            // carries an inline (?i), so it alone ignores case. A pattern that is not valid regex
            // would throw here during type initialisation, which would leave every Diag member
            // unusable.
            if (pat.StartsWith("re:")) d[pat] = new Regex(pat[3..], RegexOptions.CultureInvariant);
        }
        return d;
    }
    public static bool Has(string line, string[] kw) {
        // Null or empty lines return false before any keyword is tried.
        if (string.IsNullOrEmpty(line)) return false;
        // Returns on the first keyword found, so keyword order changes only how much work is done,
        // not the result.
        foreach (var k in kw) if (line.IndexOf(k, StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    // What a console prompt looks like: "#"/"$"/">"/"=>" endings or a console line.
    public static bool IsPrompt(string line) {
        if (line is null) return false;
        // Trimming lets trailing spaces or a stray CR still count: "mstar# " becomes "mstar#" and
        // is taken as a prompt.
        string s = line.Trim();
        if (s.Length == 0) return false;
        // "=>" always ends in ">", so the separate check never changes the result. A line such as
        // "Serial Console ready" passes on the lowercased "console" test alone, while "Hit any key
        // to stop autoboot: 3" fails every test.
        return s.EndsWith("#") || s.EndsWith("$") || s.EndsWith(">") || s.EndsWith("=>")
            || s.ToLowerInvariant().Contains("console");
    }

    // Signature match: a chipset must show its OWN distinctive strings,
    // not generic words.
    private static readonly Dictionary<Chip, string[]> Signatures = new() {
        [Chip.MStar] = new[] { "MStar", "[Mboot]", "[AT][MB][", "MIU", "Utopia", "MTK_LDR",
                               "CusConfig", "BIST0", "St168", "optee teeloader" },
        [Chip.Mtk] = new[] { "MediaTek", "MTK", "mt5", "preloader", "BROM", "EMI", "[PART]" },
        [Chip.Amlogic] = new[] { "Amlogic", "aml_", "TXHD2:BL:", "store ", "GXBB", "G12",
                                 "bl30", "bl31", "Hello world, uboot" },
        [Chip.Realtek] = new[] { "Realtek", "RTD", "rtk", "BI$", "go atf", "Rescue",
                                 "Hello world, BSP" },
        [Chip.Hisi] = new[] { "HiSilicon", "Hi37", "bigfish", "TXHD", "hi_", "himci", "init.bigfish.rc" },
        [Chip.Broadcom] = new[] { "Broadcom", "BCM", "brcm", "bolt", "BSEAV" },
    };

    // Vendor boot-log keywords — only the boot log's own formats.
    // weight = how decisive; generic U-Boot/Linux words weigh little.
    public struct ChipKw {
        public readonly string Kw;
        public readonly Chip Chip;
        /// <summary>
        /// This weight is added to the chip's running score in DetectStep once for each line that
        /// contains Kw.
        /// </summary>
        public readonly int W;
        public ChipKw(string kw, Chip chip, int w) {
            Kw = kw;
            Chip = chip;
            W = w;
        }
    }
    /// <summary>
    /// Entries overlap as substrings, so one line can score several of them at once. A line with
    /// "&lt;&lt;mstar" also contains "mstar" and adds 12 + 3 = 15 to MStar. "[CALDR_Entry]"
    /// likewise adds both of its entries, 6 + 6. The integer value of each Chip named here indexes
    /// the score array in DetectStep.
    /// </summary>
    public static readonly ChipKw[] ChipKeywords = {
        new ChipKw("CALDR_Entry", Chip.MStar, 6), new ChipKw("CPU : Monet", Chip.MStar, 12),
        new ChipKw("Board: BD_MST", Chip.MStar, 10), new ChipKw("MDrv_MIU", Chip.MStar, 6),
        new ChipKw("<<mstar", Chip.MStar, 12), new ChipKw("MStar", Chip.MStar, 10),
        new ChipKw("mstar#", Chip.MStar, 10), new ChipKw("MBoot", Chip.MStar, 8),
        new ChipKw("BIST0", Chip.MStar, 5), new ChipKw("BIST1", Chip.MStar, 5),
        new ChipKw("BIST_0", Chip.MStar, 5), new ChipKw("BIST_1", Chip.MStar, 5),
        new ChipKw("MIU0_DQS", Chip.MStar, 6), new ChipKw("MIU1_DQS", Chip.MStar, 6),
        new ChipKw("MSD", Chip.MStar, 4),
        new ChipKw("mstar", Chip.MStar, 3), new ChipKw("[AT][MB][", Chip.MStar, 12),
        new ChipKw("[Mboot]", Chip.MStar, 10), new ChipKw("MBOT-", Chip.MStar, 8),
        new ChipKw("mstar_send_magic", Chip.MStar, 12), new ChipKw("Utopia][MIU]", Chip.MStar, 10),
        new ChipKw("Utopia][SYS]", Chip.MStar, 8), new ChipKw("msIR_Initialize", Chip.MStar, 8),
        new ChipKw("[LDR_SysInit]", Chip.MStar, 8), new ChipKw("[CALDR_Entry]", Chip.MStar, 6),
        new ChipKw("MTKLoader v", Chip.MStar, 8), new ChipKw("BD_MST", Chip.MStar, 10),
        new ChipKw("Macaw", Chip.MStar, 8), new ChipKw("Monet", Chip.MStar, 5),
        new ChipKw("optee teeloader", Chip.MStar, 6), new ChipKw("eMMC_RPMB_Check", Chip.MStar, 5),
        new ChipKw("reeloader", Chip.MStar, 5),
        new ChipKw("MediaTek", Chip.Mtk, 10), new ChipKw("MT58", Chip.Mtk, 8),
        new ChipKw("MT59", Chip.Mtk, 8), new ChipKw("mt5", Chip.Mtk, 5),
        new ChipKw("mt8", Chip.Mtk, 5), new ChipKw("MTK", Chip.Mtk, 3),
        new ChipKw("Amlogic", Chip.Amlogic, 12), new ChipKw("BL2 Built", Chip.Amlogic, 10),
        new ChipKw("BL30 Built", Chip.Amlogic, 10), new ChipKw("BL31 Built", Chip.Amlogic, 10),
        new ChipKw("BL33 Built", Chip.Amlogic, 10), new ChipKw("S905", Chip.Amlogic, 8),
        new ChipKw("S912", Chip.Amlogic, 8), new ChipKw("S922", Chip.Amlogic, 8),
        new ChipKw("T962", Chip.Amlogic, 8), new ChipKw("aml_log", Chip.Amlogic, 6),
        new ChipKw("TXHD2", Chip.Amlogic, 12), new ChipKw("TXHD", Chip.Amlogic, 6),
        new ChipKw("BL2 Aarch32", Chip.Amlogic, 12), new ChipKw("BL2 Aarch64", Chip.Amlogic, 12),
        new ChipKw("BL31: Built", Chip.Amlogic, 10), new ChipKw("BL31: v", Chip.Amlogic, 8),
        new ChipKw("BL31:", Chip.Amlogic, 5), new ChipKw("BL3-2: Chip:", Chip.Amlogic, 8),
        new ChipKw("BL30 [", Chip.Amlogic, 6), new ChipKw("AML_LP", Chip.Amlogic, 10),
        new ChipKw("AML_", Chip.Amlogic, 5), new ChipKw("walle02-sh", Chip.Amlogic, 10),
        new ChipKw("u-tv-dev", Chip.Amlogic, 6), new ChipKw("openlinux/tv", Chip.Amlogic, 6),
        new ChipKw("tsensor calibration", Chip.Amlogic, 5), new ChipKw("T963", Chip.Amlogic, 8),
        new ChipKw("T965", Chip.Amlogic, 8), new ChipKw("T982", Chip.Amlogic, 8),
        new ChipKw("Hello world, 285o", Chip.Realtek, 15), new ChipKw("285o!{uni}", Chip.Realtek, 12),
        new ChipKw("Hit Esc or Tab", Chip.Realtek, 15), new ChipKw("Realtek", Chip.Realtek, 10),
        new ChipKw("REALTEK", Chip.Realtek, 10), new ChipKw("Kboot", Chip.Realtek, 8),
        new ChipKw("kboot", Chip.Realtek, 7), new ChipKw("RTL8168", Chip.Realtek, 8),
        new ChipKw("RTD", Chip.Realtek, 5), new ChipKw("RTK", Chip.Realtek, 4),
        new ChipKw("[WEI][arm64]", Chip.Realtek, 15), new ChipKw("[WEI]", Chip.Realtek, 8),
        new ChipKw("[go atf]", Chip.Realtek, 12), new ChipKw("UMRR(build:", Chip.Realtek, 10),
        new ChipKw("SB2_CTRL_REG", Chip.Realtek, 8), new ChipKw("SB2_CPU_FLASH", Chip.Realtek, 8),
        new ChipKw("EMCU final", Chip.Realtek, 6), new ChipKw("[RPMB]Auth Key", Chip.Realtek, 8),
        new ChipKw("Hello world,", Chip.Realtek, 6), new ChipKw("Keypad_match", Chip.Realtek, 5),
        new ChipKw("HI3798", Chip.Hisi, 10), new ChipKw("Hi3798", Chip.Hisi, 10),
        new ChipKw("HiSilicon", Chip.Hisi, 12), new ChipKw("Hisilicon", Chip.Hisi, 12),
        new ChipKw("hisi", Chip.Hisi, 8), new ChipKw("Hi35", Chip.Hisi, 8),
        new ChipKw("Hi36", Chip.Hisi, 8), new ChipKw("Hi37", Chip.Hisi, 8),
        new ChipKw("Hi38", Chip.Hisi, 8), new ChipKw("bigfish", Chip.Hisi, 6),
        new ChipKw("fastboot #", Chip.Hisi, 5), new ChipKw("fastboot#", Chip.Hisi, 8),
        new ChipKw("Hi3751v", Chip.Hisi, 10), new ChipKw("Hi3751", Chip.Hisi, 10),
        new ChipKw("Machine model: Hi", Chip.Hisi, 8), new ChipKw("androidboot.hardware=bigfish", Chip.Hisi, 10),
        new ChipKw("init.bigfish.rc", Chip.Hisi, 8), new ChipKw("hisi-dma", Chip.Hisi, 6),
        new ChipKw("hisi-sdhci", Chip.Hisi, 6), new ChipKw("hisi-sndcard", Chip.Hisi, 6),
        new ChipKw("hisi_iommu", Chip.Hisi, 6), new ChipKw("Cvt_Pm_State_Init", Chip.Hisi, 6),
        new ChipKw("Slave boot startup", Chip.Hisi, 8), new ChipKw("LSADC channel", Chip.Hisi, 6),
        new ChipKw("Broadcom", Chip.Broadcom, 12), new ChipKw("BROADCOM", Chip.Broadcom, 12),
        new ChipKw("BCM7", Chip.Broadcom, 10), new ChipKw("BCM3", Chip.Broadcom, 8),
        new ChipKw("CFE>", Chip.Broadcom, 10), new ChipKw("CFE version", Chip.Broadcom, 10),
        new ChipKw("U-Boot", Chip.Generic, 2), new ChipKw("Linux", Chip.Generic, 1),
        new ChipKw("Booting Linux", Chip.Generic, 2),
    };

    /// <summary>Structural chipset scoring: count each chip's distinctive
    /// signatures (up to 4 hits each, longer signatures weigh more) and
    /// return the highest-scoring chip with its score, so the caller can
    /// decide how sure it is.</summary>
    public static Chip ScoreChipset(IList<string> lines, out int bestScore) {
        // Joining lets one Count call per signature cover the whole window instead of a pass per
        // line.
        string text = string.Join("\n", lines);
        var best = Chip.Unknown;
        bestScore = 0;
        foreach (var kv in Signatures) {
            int score = 0;
            foreach (var sig in kv.Value) {
                // Each signature counts at most 4 times, and a signature longer than five
                // characters weighs 3 instead of 2. For example, "[Mboot]" seen 6 times gives
                // min(6,4) × 3 = 12, and "MStar" seen once gives 1 × 2 = 2.
                int c = Count(text, sig);
                if (c > 0) score += Math.Min(c, 4) * (sig.Length > 5 ? 3 : 2);
            }
            // The comparison is strict, so a chip must beat the current best; a tie does not
            // replace the chip already held.
            if (score > bestScore) { best = kv.Key; bestScore = score; }
        }
        // With no hits at all, the result is Unknown with bestScore 0. Generic is never returned,
        // because Signatures has no Generic entry.
        return best;
    }

    /// <summary>
    /// Counts non-overlapping occurrences by jumping past each match: "aaaa" holds "aa" twice, not
    /// three times.
    /// </summary>
    private static int Count(string hay, string needle) {
        int c = 0, i = 0;
        while ((i = hay.IndexOf(needle, i, StringComparison.Ordinal)) >= 0) { c++; i += needle.Length; }
        return c;
    }

    public static bool IsAlreadyBooted(IList<string> lines) {
        bool kernel = lines.Any(l => Has(l, KernelMarkers));
        bool boot = lines.Any(l => Has(l, BootloaderMarkers));
        // True only when some line shows kernel output and no line shows a bootloader marker, for
        // example a capture that begins after the bootloader stage.
        return kernel && !boot;
    }

    /// <summary>
    /// Passes every line through DetectStep with one shared score array, then picks a result. A
    /// chip locked by DetectStep wins; otherwise the top running score wins if it reaches 6;
    /// otherwise the result is Generic, which also covers an empty sequence.
    /// </summary>
    public static Chip DetectChipset(IEnumerable<string> lines, out int topScore) {
        var score = new int[8];
        Chip detected = Chip.Unknown;
        foreach (var line in lines) DetectStep(line, score, ref detected);
        int t = 0; Chip topChip = Chip.Unknown;
        // Index 0 is never considered, and the strict comparison sends ties to the lower index.
        for (int c = 1; c < 8; c++) if (score[c] > t) { t = score[c]; topChip = (Chip)c; }
        // topScore reports the final top score even when DetectStep locked a different chip
        // earlier and no later chip led by enough to replace it.
        topScore = t;
        if (detected != Chip.Unknown) return detected;
        if (t >= 6) return topChip;
        return Chip.Generic;
    }

    /// <summary>One line into the running scores. When MStar scores at
    /// least as much as MediaTek, the MediaTek score is dropped. The top
    /// chip becomes the detected one once it reaches ChipMinConfidence
    /// and leads the runner-up by at least 4.</summary>
    public static void DetectStep(string line, int[] score, ref Chip detected) {
        // score needs a slot for every Chip integer value that ChipKeywords uses; DetectChipset
        // supplies 8 slots.
        if (string.IsNullOrEmpty(line)) return;
        bool any = false;
        foreach (var kw in ChipKeywords)
            if (line.IndexOf(kw.Kw, StringComparison.Ordinal) >= 0) {
                // A keyword adds its weight at most once per line, however often it appears in
                // that line.
                score[(int)kw.Chip] += kw.W;
                any = true;
            }
        // Lines that hit no keyword leave both the scores and detected unchanged.
        if (!any) return;
        // MStar keywords can contain Mtk ones. A "MTKLoader v" line adds 8 to MStar and, through
        // "MTK", 3 to Mtk; since 8 ≥ 3, Mtk resets to 0. The reset runs on every scoring line, so
        // Mtk keeps points only while it leads MStar.
        if (score[(int)Chip.MStar] > 0 && score[(int)Chip.Mtk] > 0 && score[(int)Chip.MStar] >= score[(int)Chip.Mtk])
            score[(int)Chip.Mtk] = 0;
        // One pass tracks the highest and second-highest scores. A score equal to the top becomes
        // the second, so an exact tie can never pass the lead-of-4 test below.
        int top = 0, second = 0, topChip = (int)Chip.Unknown;
        for (int c = 1; c < 8; c++)
            if (score[c] > top) { second = top; top = score[c]; topChip = c; }
            else if (score[c] > second) second = score[c];
        // Continuing the example, top 8 and second 0 give 8 ≥ ChipMinConfidence and 8 ≥ 0 + 4, so
        // detected becomes MStar. Another chip can take over later only by passing both tests
        // itself; detected is never set back to Unknown.
        if (top >= ChipMinConfidence && top >= second + 4 && topChip != (int)detected)
            detected = (Chip)topChip;
    }
}
