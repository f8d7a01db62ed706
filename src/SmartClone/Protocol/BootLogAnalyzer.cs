/*
 * Builds a diagnosis of a boot log that arrives one line at a time. Each AnalyzeLine call stores
 * the line and counts repeats of the first boot marker seen. It also runs every Diag rule against
 * the line, and may set Chipset from the most recent lines. FinalizeLog is called after the last
 * line and adds the bootloop and boot-OK conclusions. Summary and WorstFirst then read Results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartClone.Protocol;

/// <summary>Streaming boot log analyzer: chip signature scoring fed per
/// line, rule-table classification with dedupe-by-signature, the
/// repeated-marker bootloop detector, and a final conclusion.</summary>
public class BootLogAnalyzer {
    private static readonly string[] Early = {
        "AC_ON", "UART_115200", "UART_38400", "MTK_LDR", "BIST0", "ROM:",
        "BL2 Built", "[AT][MB][start ub]",
    };

    public readonly List<DiagResult> Results = new();
    public readonly List<string> Lines = new();
    public Chip Chipset = Chip.Unknown;
    public int RebootMarkers;
    public bool Bootloop;
    /// <summary>
    /// Holds the first Early marker ever matched; later lines count toward RebootMarkers only when
    /// their first matching marker is this same one.
    /// </summary>
    private string? _bootMarker;

    public int Count(Sev s) {
        return Results.Count(r => r.Severity == s);
    }

    public void AnalyzeLine(string line) {
        if (line is null) return;
        line = line.TrimEnd('\r', '\n');
        if (line.Length == 0) return;
        Lines.Add(line);

        foreach (string mk in Early) {
            if (line.IndexOf(mk, StringComparison.Ordinal) >= 0) {
                _bootMarker ??= mk;
                // The loop stops at the first marker in Early order that the line contains. A line
                // whose first match differs is not counted, even if it also contains the boot
                // marker further down the array.
                if (mk != _bootMarker) break;
                ++RebootMarkers;
                // The first sighting counts as well, so Bootloop turns on at the third line
                // carrying the boot marker.
                if (RebootMarkers >= 3) Bootloop = true;
                break;
            }
        }

        // Every matching rule adds a finding, so one line can give several: "UBOOT AUTH_OK"
        // matches both the AUTH_OK and the UBOOT AUTH_OK rules.
        foreach (object[] r in Diag.Rules) {
            string pattern = (string)r[0];
            bool hit = pattern.StartsWith("re:")
                ? Diag.RuleRegex[pattern].IsMatch(line)
                : line.IndexOf(pattern, StringComparison.Ordinal) >= 0;
            if (hit) {
                Add((Sev)r[1], (string)r[2], (string)r[3], (string)r[4], (string)r[5]);
            }
        }

        // Identify the board during analysis: while the chipset is still
        // unknown or generic, a confident signature score over the last
        // 200 lines sets it.
        if (Chipset == Chip.Unknown || Chipset == Chip.Generic) {
            int bestScore;
            // Rescores only the last 200 lines on each call. ScoreChipset returns Unknown when
            // nothing matches and never returns Generic, so once a specific chip is set it stays
            // set.
            Chip detected = Diag.ScoreChipset(Lines.Count > 200 ? Lines.GetRange(Lines.Count - 200, 200) : Lines, out bestScore);
            if (detected != Chip.Unknown && bestScore >= 6) Chipset = detected;
        }
    }

    private void Add(Sev sev, string comp, string prob, string cause, string sol) {
        foreach (var e in Results) {
            // Findings merge on component, severity and problem; a repeat only increments Hits and
            // keeps the first cause and solution.
            if (e.Component == comp && e.Severity == sev && e.Problem == prob) {
                ++e.Hits;
                return;
            }
        }
        Results.Add(new DiagResult {
            Severity = sev, Component = comp, Problem = prob, Cause = cause, Solution = sol,
        });
    }

    public void FinalizeLog() {
        if (Bootloop) {
            // Any existing CPU/RAM finding, of any severity, suppresses the generic bootloop
            // finding.
            bool hasCpu = Results.Any(r => r.Component == "CPU/RAM");
            if (!hasCpu) {
                if (Chipset is Chip.MStar or Chip.Mtk) {
                    Add(Sev.Crit, "CPU/RAM", "Board keeps rebooting",
                        "Board restarts over and over. Check the BIST result above for the exact RAM fault.",
                        "1. See BIST0/BIST1 result above\n2. Check RAM supply\n3. Reheat/replace processor");
                } else {
                    Add(Sev.Crit, "CPU/RAM", "Reboot loop — possible CPU/RAM fault",
                        "Board restarts repeatedly with no clear error. On this chip that usually means internal CPU RAM or the processor itself is failing.",
                        "1. Check RAM supply rails\n2. Reheat processor\n3. Try cold boot (unplug 5 min)\n4. REPLACE PROCESSOR\n5. REPLACE MOTHERBOARD");
                }
            }
        }

        // This step runs after the bootloop step, so a bootloop's Crit finding always prevents the
        // Boot OK result.
        if (Count(Sev.Fail) == 0 && Count(Sev.Crit) == 0) {
            bool kernel = Lines.Any(l =>
                l.Contains("Starting kernel") || Diag.Has(l, Diag.KernelMarkers));
            if (kernel) {
                Add(Sev.Ok, "Boot", "Boot OK — no faults (" + Diag.ChipNames[Chipset] + ")", "", "");
            }
        }
    }

    public string Summary() {
        return Count(Sev.Crit) + " critical, " + Count(Sev.Fail) + " fail, " + Count(Sev.Warn)
            + " warn, " + Count(Sev.Ok) + " ok";
    }

    /// <summary>
    /// OrderByDescending is stable, so findings of equal severity keep the order in which they were
    /// first found.
    /// </summary>
    public IEnumerable<DiagResult> WorstFirst() {
        return Results.OrderByDescending(r => (int)r.Severity);
    }
}
