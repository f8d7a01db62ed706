/*
 * Classifies serial console lines. Both prompt checks first trim trailing spaces and tabs and
 * reject empty lines or lines over 80 characters. They then try fixed bootloader markers before
 * falling back to shape rules on the last character. IsPrompt accepts shell and bootloader prompts
 * alike, while IsBootloaderPrompt first rules out shell-like features. HasAny does an ordinal,
 * case-sensitive substring search over a keyword array, so the public arrays spell out each
 * capitalization they need.
 */
using System;

namespace SmartClone.Protocol;

/// <summary>
/// Detects shell and bootloader prompts on the serial console and classifies
/// console lines by keyword.
/// </summary>
public static class UartDetect
{
    /// <summary>
    /// Detect a shell prompt in the most recent line. Lines longer than 80
    /// characters are never treated as a prompt.
    /// </summary>
    public static bool IsPrompt(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;
        int len = line.Length;
        // The 80-character limit is checked before trimming, so trailing whitespace counts toward
        // it.
        if (len > 80) return false;

        while (len > 0 && (line[len - 1] == ' ' || line[len - 1] == '\t')) len--;
        if (len == 0) return false;

        string t = line.Substring(0, len);
        char last = t[len - 1];

        if (t.Contains("MBoot>") || t.Contains("mboot>") || t.Contains("CFE>") || t.Contains("fastboot>") || t.Contains("fastboot#") || t.Contains("shell>") || t.Contains("cli>") || t.Contains("CMD>") || t.Contains("uboot>")) return true;

        // Catches lines ending in "=>", such as a bare "=>".
        if (len >= 2 && t[len - 2] == '=' && last == '>') return true;

        // Matches a bracketed name form like "<<x>>#", which needs a leading "<<", a ">>" anywhere
        // and a trailing '#'.
        if (t[0] == '<' && len >= 2 && t[1] == '<' && last == '#' && t.Contains(">>")) return true;

        if (t.Contains("console:/")) return true;

        // Example: "# " trims to "#", which has length 1 and is accepted by the three-character
        // shortcut below.
        if (last == '#' || last == '$' || last == '>')
        {
            if (len > 40) return false;
            if (len <= 3) return true;
            // Punctuation before the final character marks log text rather than a prompt, so
            // "Error (5)>" is rejected here.
            for (int i = 0; i < len - 1; i++)
            {
                char c = t[i];
                if (c == '.' || c == '!' || c == '?' || c == ',' || c == '"' || c == '\'' || c == '[' || c == '(')
                    return false;
            }

            // Path-like or user@host shapes are accepted before the first-character and space
            // rules can reject them.
            if (t[0] == '/') return true;
            if (t.Contains("~ ")) return true;
            if (t.Contains("root@")) return true;
            if (t.Contains("@") && t.Contains(":")) return true;
            if (t.Contains(" /")) return true;
            char first = t[0];
            // The first character must be a letter, a digit or '<'.
            if (!(first >= 'a' && first <= 'z') && !(first >= 'A' && first <= 'Z') && !(first >= '0' && first <= '9') && first != '<' && first != '/')
                return false;
            // More than one space means sentence text: "host #" passes, but "a b c#" fails on its
            // second space.
            int spaces = 0;
            for (int i = 0; i < len; i++)
            {
                if (t[i] == ' ') spaces++;
                if (spaces > 1) return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Tighter prompt check. Matches only bootloader prompts
    /// (MBoot/fastboot/cli/U-Boot and similar) — NOT Linux shell prompts.
    /// </summary>
    public static bool IsBootloaderPrompt(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;
        int len = line.Length;
        if (len > 80) return false;

        while (len > 0 && (line[len - 1] == ' ' || line[len - 1] == '\t')) len--;
        if (len == 0) return false;

        string t = line.Substring(0, len);
        char last = t[len - 1];

        // These exclusions run before the marker checks, so "root@box:/ #" is rejected even though
        // it ends in '#'.
        if (t.Contains("console:/")) return false;
        if (t.Contains("@")) return false;
        if (t.Contains(":/")) return false;
        if (t.Contains("~")) return false;
        if (t[0] == '/') return false;
        // '>' and '#' still qualify below, but '$' never does.
        if (last == '$') return false;

        if (t.Contains("MBoot>") || t.Contains("mboot>") || t.Contains("CFE>") || t.Contains("fastboot>") || t.Contains("fastboot#") || t.Contains("cli>") || t.Contains("CMD>") || t.Contains("uboot>") || t.Contains("U-Boot>")) return true;

        if (len >= 2 && t[len - 2] == '=' && last == '>') return true;
        if (last == '#' || last == '>')
        {
            if (len > 40) return false;
            // Unlike IsPrompt, this check has no three-character shortcut and allows '[' and '(',
            // so "sys[0]#" is accepted.
            for (int i = 0; i < len - 1; i++)
            {
                char c = t[i];
                if (c == '.' || c == '!' || c == '?' || c == ',' || c == '"' || c == '\'')
                    return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// A null or empty line returns false. The search stops at the first keyword found, and a null
    /// keywords array throws on iteration.
    /// </summary>
    public static bool HasAny(string line, string[] keywords)
    {
        if (string.IsNullOrEmpty(line)) return false;
        foreach (string k in keywords)
            if (line.IndexOf(k, StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    public static readonly string[] RebootKeywords =
    {
        "U-Boot", "BIST0", "BIST1", "BIST2", "BIST_0", "AC_ON", "DRAM:", "BL2 Built", "BL2 Aarch", "BL30", "BL31", "ROM:", "Starting kernel", "Booting kernel", "Booting Linux on", "ddr_init", "MBoot", "[AT][MB][", "Hello U-Boot", "Hello world,", "TXHD2:BL:", "UART_115200", "UART_38400",
    };

    public static readonly string[] ProgressKeywords =
    {
        "loading", "Loading", "erasing", "Erasing", "writing", "Writing", "flashing", "Flashing", "verifying", "Verifying", "programming", "Programming", "partition", "image.img", "update.img", "progress", "Progress", "percent", "recovery mode", "Recovery mode", "entering recovery", "Entering recovery", "starting recovery", "Starting recovery", "restoring", "Restoring",
    };

    public static readonly string[] DoneKeywords =
    {
        "written ok", "written OK", "block written", "blocks written", "write ok", "Write ok", "write OK", "bytes written", "sector written", "blocks erase", "block erase", "erase: OK", "erase:OK", "erase ok", "Erase ok", "erased ok", "erase OK", "done ok", "Done ok",
    };

    /// <summary>
    /// The only error marker here is lowercase "error:", so a line containing only "Error:" does
    /// not match.
    /// </summary>
    public static readonly string[] RejectKeywords =
    {
        "unknown", "Unknown", "not found", "Not found", "invalid", "Invalid", "syntax", "Syntax", "no such", "No such", "command not", "Command not", "bad command", "Bad command", "error:",
    };
}
