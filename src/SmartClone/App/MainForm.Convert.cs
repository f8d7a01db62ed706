/*
 * Drives the eMMC dump conversion screen. EcShow renders the loaded dump set (_ecSet) with chip
 * details read from its EXT_CSD and the findings of EmmcConvert.Check, then EcShowNames previews
 * the output names for the chosen target format. EcConvert validates the input, has EmmcConvert
 * plan copy, rename or generated-text jobs, stops when Refuse objects, confirms overwrites and
 * renames, logs the plan, and runs the jobs on a background task. Progress and completion are
 * marshalled back through Ui, and the running jobs poll _ecCancel as their stop signal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SmartClone.Bin;

namespace SmartClone.App;

public partial class MainForm
{
    private void EcShow()
    {
        var s = _ecSet;
        // Only the first user-area piece is shown by name. A multi-piece dump adds a count, e.g.
        // three pieces show the first path followed by "(+ 2 more pieces)".
        _ecUser.Text = s.User.Count == 0 ? "" : s.User[0] + (s.User.Count > 1 ? $"   (+ {s.User.Count - 1} more pieces)" : "");
        _ecBoot1.Text = s.Boot1 ?? "";
        _ecBoot2.Text = s.Boot2 ?? "";
        _ecExt.Text = s.ExtCsd ?? "";
        _ecRpmb.Text = s.Rpmb ?? "";

        // A null chip is treated as having no usable EXT_CSD. The caption then prompts for files
        // when nothing is loaded, or reports an unknown chip.
        var chip = SmartClone.Bin.EmmcConvert.ReadChip(s.ExtCsd);
        _ecChip.Text = chip != null
            ? $"Chip: {(chip.Product.Length > 0 ? chip.Maker + " " + chip.Product + "   ·   " : "")}user area {SmartClone.Bin.Bs.Human(chip.UserBytes)}"
            + $"   ·   boot {SmartClone.Bin.Bs.Human(chip.BootBytes)} ×2   ·   RPMB {SmartClone.Bin.Bs.Human(chip.RpmbBytes)}"
            : s.User.Count == 0 ? "Pick the dump folder, or browse for the files." : "Chip: unknown (no EXT_CSD).";

        // Checks run only when something is loaded. A returned line starting with "!" is a
        // warning: it gets a warning sign, and any one of them turns the whole list the warning
        // colour.
        var lines = s.User.Count == 0 && s.ExtCsd == null ? new List<string>() : SmartClone.Bin.EmmcConvert.Check(s, chip);
        _ecChecks.Text = string.Join("\n", lines.Select(l => l.StartsWith("!") ? "⚠  " + l[1..] : "✓  " + l));
        _ecChecks.ForeColor = lines.Any(l => l.StartsWith("!")) ? Theme.Warning : Theme.Success;
        EcShowNames();
    }

    private void EcShowNames()
    {
        if (_ecTarget == SmartClone.Bin.EcFmt.Rt809h)
        {
            var b = SmartClone.Bin.EmmcConvert.SafeName(_ecName.Text);
            // With splitting on and a user area larger than 4152360960 bytes, the preview lists
            // the extra parts. (UserBytes-1)/4152360960 gives the last part number, e.g.
            // 10,000,000,000 bytes gives .part1 … .part2.
            _ecNameNote.Text = $"→  {b}.BIN" + (_ecSplit.Checked && _ecSet.UserBytes > 4152360960L ? $" + .part1 … .part{(_ecSet.UserBytes - 1) / 4152360960L}" : "") + ",  .BIN.BOOT1,  .BIN.BOOT2,  .BIN.EXT_CSD";
        }
        else if (_ecTarget == SmartClone.Bin.EcFmt.EasyJtag)
        {
            var chip = SmartClone.Bin.EmmcConvert.ReadChip(_ecSet.ExtCsd);
            // Prefers the chip's product name over the typed name. Only letters and digits are
            // kept, upper-cased, with EMMC as the fallback when nothing remains.
            var n = chip != null && chip.Product.Length > 0 ? chip.Product : _ecName.Text;
            var b = new string((n ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (b.Length == 0) b = "EMMC";
            _ecNameNote.Text = $"→  EMMC_{b}_ROM1_….bin,  _ROM2,  _ROM3,  {b}_….extcsd,  info.txt";
        }
        else _ecNameNote.Text = "→  userarea.bin,  boot1.bin,  boot2.bin,  ext_csd.bin";
    }

    private void EcConvert()
    {
        // A second click while a conversion runs does nothing.
        if (_ecBusy) return;
        var s = _ecSet;
        if (s.User.Count == 0 && s.Boot1 == null && s.Boot2 == null && s.ExtCsd == null)
        { EcSay("Pick the dump first.", Theme.Warning); return; }
        var outDir = _ecOut.Text.Trim();
        if (outDir.Length == 0) { EcSay("Choose the folder to save into.", Theme.Warning); return; }
        // Unticking Keep turns copies into renames, which the plan marks with Move.
        var move = !_ecKeep.Checked;
        var chip = SmartClone.Bin.EmmcConvert.ReadChip(s.ExtCsd);
        // Splitting is requested only for the RT809H target, whatever the checkbox shows for other
        // formats.
        var jobs = SmartClone.Bin.EmmcConvert.Plan(s, _ecTarget, outDir, _ecName.Text, move,
            _ecTarget == SmartClone.Bin.EcFmt.Rt809h && _ecSplit.Checked, chip, 4152360960L);
        // Without user-area pieces, jobs that have neither source files nor generated text have
        // nothing to write, so they are dropped.
        if (s.User.Count == 0) jobs.RemoveAll(j => j.From.Count == 0 && j.Text == null);

        // Free space is queried per drive root, and a root that can't be queried reports -1. A
        // non-null result is the reason to stop.
        var refuse = SmartClone.Bin.EmmcConvert.Refuse(jobs, root =>
        {
            try { return new DriveInfo(root).AvailableFreeSpace; } catch { return -1; }
        });
        if (refuse != null) { EcSay(refuse, Theme.Error); return; }

        var existing = jobs.Where(j => File.Exists(j.To)).Select(j => Path.GetFileName(j.To)).ToList();
        if (existing.Count > 0 && MessageBox.Show(this,
            "These files are already in the output folder and will be replaced:\n\n" + string.Join("\n", existing),
            "eMMC Converter", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        if (jobs.Any(j => j.Move) && MessageBox.Show(this,
            "Rename the original files (they keep their data but get the new names)?\n\nUntick \"Keep the original files\" only when you do not need the old names any more.",
            "eMMC Converter", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

        var warn = SmartClone.Bin.EmmcConvert.Check(s, chip).Where(l => l.StartsWith("!")).ToList();
        string[] fmtName = { "UFI / JTAG", "RT809H", "Easy JTAG" };
        // Source and target formats are named by their enum index into fmtName.
        EcLog($"── {fmtName[(int)s.SourceFmt]} → {fmtName[(int)_ecTarget]}  {DateTime.Now:HH:mm:ss} ──");
        foreach (var w in warn) EcLog("⚠ " + w[1..]);
        // A source slice gets its offset and length appended when it starts past 0 or is shorter
        // than the whole file.
        foreach (var j in jobs)
            EcLog((j.Text != null ? "write   " : j.Move ? "rename  " : "copy    ")
                + (j.Text != null ? "(generated)" : string.Join(" + ", j.From.Select(x => Path.GetFileName(x.Path)
                    + (x.Offset > 0 || x.Length < SmartClone.Bin.EmmcConvert.Size(x.Path) ? $" [{SmartClone.Bin.Bs.Human(x.Offset)} +{SmartClone.Bin.Bs.Human(x.Length)}]" : ""))))
                  + "  →  " + Path.GetFileName(j.To));

        _ecCancel = false; EcSetBusy(true); _ecBar.Value = 0;
        var started = DateTime.Now;
        Task.Run(() => SmartClone.Bin.EmmcConvert.Run(jobs, (done, total, name) =>
            Ui(() => { _ecBar.Value = (int)((done * 1000) / Math.Max(1, total));
                if (name.Length > 0) EcSay($"Writing {name}…   {SmartClone.Bin.Bs.Human(done)} / {SmartClone.Bin.Bs.Human(total)}   (Stop to cancel)", Theme.Dim); }),
            () => _ecCancel))
        .ContinueWith(t => Ui(() =>
        {
            EcSetBusy(false);
            // A Stop surfaces as an OperationCanceledException from the task, and anything else is
            // reported as an error.
            if (t.IsFaulted)
            {
                var e = t.Exception!.GetBaseException();
                bool stopped = e is OperationCanceledException;
                EcSay(stopped ? "Stopped. The file being written was removed; files already finished are kept." : "Error: " + e.Message, stopped ? Theme.Warning : Theme.Error);
                EcLog(stopped ? "stopped" : "ERROR: " + e.Message);
                return;
            }
            _ecBar.Value = 1000;
            // Only non-move jobs count toward the copied total in the summary.
            var copied = jobs.Where(j => !j.Move).Sum(j => j.Bytes);
            EcSay($"Done: {jobs.Count} file(s) in {outDir}" + (copied > 0 ? $"  ({SmartClone.Bin.Bs.Human(copied)} copied in {(int)(DateTime.Now - started).TotalSeconds} s)" : "") + ".", Theme.Success);
            EcLog("done → " + outDir);
            // After renaming, the loaded paths no longer hold the files, so the set is cleared and
            // the screen redrawn.
            if (move) { _ecSet = new SmartClone.Bin.EcSet(); EcShow(); }
        }));
    }
}
