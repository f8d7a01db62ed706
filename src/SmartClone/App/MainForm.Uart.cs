using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using SmartClone.Protocol;

namespace SmartClone.App;

public partial class MainForm
{
    // Boot console keys on the terminal strip: label and the raw bytes sent.
    static readonly object[][] ConsoleKeys =
    {
        new object[] { "ENTER", new byte[] { 0x0d } }, new object[] { "SPACE", new byte[] { 0x20 } },
        new object[] { "ESC", new byte[] { 0x1b } }, new object[] { "CTRL+C", new byte[] { 0x03 } },
        new object[] { "TAB", new byte[] { 0x09 } },
    };

    // AUTO-CATCH arms on these boot-interrupt prompts (case-insensitive).
    static readonly string[] CatchArm = { "stop autoboot", "hit any key", "press any key", "hit esc", "press enter", "hit enter", "to abort autoboot" };

    // Terminal line colours (matched on the lower-cased line, first list wins).
    static readonly string[] ErrWords = { "error", "fail", "fatal", "panic", "abort", "bad ", "not found", "invalid", "unable", "timeout", "corrupt" };
    static readonly string[] WarnWords = { "warn", "retry", "skip", "unknown", "not ready", "ignored" };
    static readonly string[] GoodWords = { " ok", "success", "done", "passed", "complete", "written", "verified", "ready" };

    // Partition R/W: "12345 bytes read in 20 ms" after fatload, and the loader's error lines.
    static readonly Regex PtBytesRead = new(@"(\d+) bytes read");
    static readonly string[] PtLoadErrors = { "** Unable to read file", "** File not found", "Failed to mount", "** Bad device", "No storage devices", "Unable to use usb", "** Invalid partition" };

    // Partition Recovery: a line with one of these stops the flash (a bad file on the pendrive).
    static readonly string[] PartHardFail = { "burn fail", "ERR:", "file not found", "Unable to read file", "verify failed", "checksum error", "image format err" };

    /// <summary>One-click flash recipe: a board profile and its numbered steps.</summary>
    sealed class AfProfile
    {
        public string Name;
        public List<AfStep> Steps = new();
    }

    /// <summary>One flash step: the command, the line that confirms it (null = just wait) and its time limit.</summary>
    sealed class AfStep
    {
        public readonly string Label, Cmd, Done;
        public readonly int Timeout;
        public readonly bool JustDelay;
        public AfStep(string label, string cmd, string done, int timeoutMs, bool justDelay = false)
        { Label = label; Cmd = cmd; Done = done; Timeout = timeoutMs; JustDelay = justDelay; }
    }

    /// <summary>HiSilicon wipe: its loader has no store erase, so write the Android bootloader message
    /// "boot-recovery / --wipe_data" into the misc partition (found in the boot log's blkdevparts) and reset.</summary>
    private string HisiSuperWipe(UartTap tap)
    {
        _superFailReason = null;
        var m = Regex.Match(_hisiSeen.ToString(), @"blkdevparts=mmcblk0:(\S+)");
        long off = -1, at = 0;
        if (m.Success)
            foreach (var p in m.Groups[1].Value.Split(','))
            {
                var pm = Regex.Match(p, @"^(\d+)([KMG]?)\(([^)]+)\)");
                if (!pm.Success) break;
                if (pm.Groups[3].Value == "misc") { off = at; break; }
                at += long.Parse(pm.Groups[1].Value) << (pm.Groups[2].Value switch { "K" => 10, "M" => 20, "G" => 30, _ => 0 });
            }
        if (off < 0)
        {
            _superFailReason = "no misc partition in the boot log (blkdevparts) — power-cycle so the whole boot log is caught, then retry";
            return null;
        }
        var bcb = new byte[1024];
        Encoding.ASCII.GetBytes("boot-recovery").CopyTo(bcb, 0);
        Encoding.ASCII.GetBytes("recovery\n--wipe_data\n--wipe_cache\n").CopyTo(bcb, 64);
        const uint Ram = 0x1000000;
        var cmds = new List<string> { $"mw.b 0x{Ram:x} 0 0x400" };
        for (int i = 0; i < bcb.Length; i += 4)
            if (BitConverter.ToUInt32(bcb, i) is var w && w != 0) cmds.Add($"mw.l 0x{Ram + i:x} 0x{w:x8}");
        cmds.Add($"mmc write 0 0x{Ram:x} 0x{off / 512:x} 2");
        cmds.Add("reset");
        EasySay("Erasing (misc wipe)…", Theme.Error, "boot-recovery --wipe_data  →  misc @ 0x" + off.ToString("x"));
        if (EasyTrySequence(tap, cmds.ToArray())) return "misc wipe (boot-recovery --wipe_data)";
        _superFailReason = "the board refused the misc write — see the log above";
        return null;
    }

    // ---------------- Screen rotation (U-Boot env) ------------------------
    // osd_reverse / video_reverse per mode, and the mode's name.
    static readonly string[][] RotVals = { new[] { "0", "0", "Normal (0°)" }, new[] { "all,true", "1", "Rotated 180°" } };

    Panel BuildRotatePanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Visible = false };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Surface };
        flow.Controls.Add(new Label { Text = "Turn an upside-down picture round from the U-Boot console (Amlogic osd_reverse / video_reverse). Break into U-Boot first.",
            AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Dim, Font = Theme.F("Segoe UI", 8.5f), Margin = new Padding(0, 0, 0, 6) });

        var readBtn = MakeButton("1 · READ CURRENT", Theme.Info, 252); readBtn.Height = 28;
        readBtn.Click += (s, e) =>
        {
            if (!RoReadyGuard() || _rotBusy) return;
            _rotBusy = true; _uartXferBusy = true;
            RoStatus("Reading…", Theme.Info);
            Task.Run(() =>
            {
                try
                {
                    _prog.UartReadFramesFast(5);
                    var txt = RoProbe("printenv osd_reverse video_reverse");
                    string osd = Regex.Match(txt, @"osd_reverse=(\S+)").Groups[1].Value, vid = Regex.Match(txt, @"video_reverse=(\S+)").Groups[1].Value;
                    int i = Array.FindIndex(RotVals, v => v[0] == (osd.Length > 0 ? osd : "0") && v[1] == (vid.Length > 0 ? vid : "0"));
                    Ui(() =>
                    {
                        _rotCur.Text = "current:  " + (i >= 0 ? RotVals[i][2] : "osd_reverse=" + osd + "  video_reverse=" + vid);
                        if (i >= 0) _rotMode.SelectedIndex = i;
                    });
                    RoStatus("Pick a mode, then Apply to preview or Save.", Theme.Success);
                }
                catch (Exception ex) { RoStatus("Read failed: " + ex.GetBaseException().Message, Theme.Error); }
                finally { _uartXferBusy = false; _rotBusy = false; }
            });
        };
        flow.Controls.Add(readBtn);
        _rotCur = new Label { Text = "current:  not read yet", AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Accent, Font = Theme.Small, Margin = new Padding(0, 4, 0, 6) };
        flow.Controls.Add(_rotCur);

        _rotMode = new ComboBox { Width = 252, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Theme.Fg, FlatStyle = FlatStyle.Flat };
        foreach (var v in RotVals) _rotMode.Items.Add(v[2]);
        _rotMode.SelectedIndex = 0;
        flow.Controls.Add(_rotMode);

        var applyBtn = MakeButton("2 · APPLY (preview, boots)", Theme.Info, 252); applyBtn.Height = 28;
        applyBtn.Margin = new Padding(0, 8, 0, 0);
        applyBtn.Click += (s, e) =>
        {
            if (!RoReadyGuard()) return;
            var v = RotVals[Math.Max(0, _rotMode.SelectedIndex)];
            RoRun(new[] { $"setenv osd_reverse {v[0]}", $"setenv video_reverse {v[1]}", "boot" },
                  "Applying…", "Booting with " + v[2] + " (not saved) — Save to keep it.");
        };
        flow.Controls.Add(applyBtn);
        var saveBtn = MakeButton("3 · SAVE TO BOARD", Theme.Success, 252); saveBtn.Height = 32;
        saveBtn.Margin = new Padding(0, 8, 0, 0);
        saveBtn.Click += (s, e) => RoSave();
        flow.Controls.Add(saveBtn);

        _rotStatus = new Label { Text = "Break into U-Boot, then: 1 Read → 2 Apply → 3 Save.", AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Dim, Margin = new Padding(0, 10, 0, 0) };
        flow.Controls.Add(_rotStatus);
        panel.Controls.Add(flow);
        return panel;
    }

    void RoStatus(string t, Color c) => Ui(() => { if (_rotStatus != null) { _rotStatus.Text = t; _rotStatus.ForeColor = c; } });

    bool RoReadyGuard()
    {
        if (!_uartOpen) { RoStatus("Open UART first.", Theme.Warning); return false; }
        if (!_uartConsole) { RoStatus("Board must be at the U-Boot console — break in first.", Theme.Warning); return false; }
        return true;
    }

    /// <summary>Sends one console command and returns what the board answered, up to its prompt
    /// (2.5 s at most). The caller owns the link (<c>_uartXferBusy</c>).</summary>
    string RoProbe(string cmd)
    {
        _prog.UartTx(Encoding.ASCII.GetBytes(cmd + LineEnding()));
        var sb = new StringBuilder();
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 2500)
        {
            var d = _prog.UartReadFramesFast(40);
            if (d == null) break;
            if (d.Length == 0) continue;
            sb.Append(Encoding.ASCII.GetString(d));
            var s = sb.ToString().TrimEnd();
            int nl = s.LastIndexOf('\n');
            if (nl > 0 && UartDetect.IsPrompt(s.Substring(nl + 1))) break;
        }
        return sb.ToString();
    }

    /// <summary>Runs console commands in order on a background thread; stops at the first one the board rejects.</summary>
    void RoRun(string[] cmds, string busy, string done)
    {
        if (_rotBusy) return;
        _rotBusy = true; _uartXferBusy = true;
        RoStatus(busy, Theme.Info);
        Task.Run(() =>
        {
            try
            {
                _prog.UartReadFramesFast(5);
                foreach (var c in cmds)
                {
                    var r = RoProbe(c);
                    if (UartDetect.HasAny(r, UartDetect.RejectKeywords)) { RoStatus("The board refused \"" + c + "\".", Theme.Error); return; }
                }
                RoStatus(done, Theme.Success);
            }
            catch (Exception ex) { RoStatus("Failed: " + ex.GetBaseException().Message, Theme.Error); }
            finally { _uartXferBusy = false; _rotBusy = false; }
        });
    }
}
