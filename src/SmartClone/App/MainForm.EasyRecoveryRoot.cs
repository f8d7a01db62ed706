/*
 * Drives two jobs from the main form: reviving a TV through its bootloader's serial console, and
 * the Root tab, which runs adb and fastboot against a connected TV. The console helpers share one
 * pattern: send keys or a command through RecovSendKey or RecovSendCmd, then poll tap.ReadLines in
 * short slices, sort each line with the Diag keyword lists, and stop at a deadline or as soon as
 * _recovCancel is set. EasyTrySequence and EasyTryCommand both end in EasyWatchReboot, which sends
 * a final command and waits for proof of a reboot. Each Root button runs its device work in
 * Task.Run and switches back through Ui. That continuation clears the busy flag and reports
 * through RootSay. The results are remembered per model in a pipe-separated text file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SmartClone.Protocol;
using SmartClone.Security;

namespace SmartClone.App
{
    public partial class MainForm : Form
    {
        /// <summary>Drains pending output, sends a carriage return and waits up to
        /// 0.8 s for the bootloader prompt to show.</summary>
        private bool EasyConfirmConsole(UartTap tap)
        {
            // The pause lets the board finish printing. The read with a do-nothing callback then
            // throws away buffered lines, so an old prompt is not taken as the answer to the
            // carriage return sent next.
            System.Threading.Thread.Sleep(120);
            tap.ReadLines(0.05, delegate(string _) { }, 0.0, 100);
            _prog.UartTx(new byte[] { 13 });
            var sw = Stopwatch.StartNew();
            string stable = null;
            // Each pass reads only a short slice, so the 0.8 s deadline and a cancel are checked
            // often.
            while (sw.Elapsed.TotalSeconds < 0.8 && !_recovCancel)
            {
                bool prompt = false;
                tap.ReadLines(0.02,
                              delegate (string l) { EasyLog(l); if (Diag.IsPrompt(l)) prompt = true; }, 0.0, 100);
                // A prompt with no trailing newline never arrives as a line. The partial text
                // counts only when it is identical on two passes in a row: if the first pass sees
                // it and the second sees the same text, it matches, so a line still being printed
                // is not taken as a prompt.
                string ln = tap.PeekPartial(); ln = ln == null ? "" : ln.TrimEnd();
                if (ln.Length > 0 && ln == stable && UartDetect.IsPrompt(ln)) prompt = true;
                stable = ln;
                if (prompt) return true;
            }
            return false;
        }

        /// <summary>SUPER RECOVERY's data erase. Hisilicon gets its own wipe; every
        /// other chipset gets the store-erase sequence from Diag.StoreErase (a generic
        /// store erase when none is listed). Returns the label for the log, or null
        /// if the erase did not go through.</summary>
        private string SuperErase(UartTap tap, ChipProfile prof, Chip chip)
        {
            // This chip skips the command table; whatever HisiSuperWipe returns, label or null, is
            // passed straight back.
            if (chip == Chip.Hisi) return HisiSuperWipe(tap);
            // Key is the command list and Value is the log label. The fallback list ends in a
            // reset, like the listed ones, because EasyTrySequence treats the last command as the
            // reboot step.
            if (!Diag.StoreErase.TryGetValue(chip, out var srec))
                srec = new KeyValuePair<string[], string>(
                    new[] { "store erase partition data", "store erase partition cache", "reset" }, "store erase");
            // The detail line leaves out the last command, the reset, and shows only the erase
            // steps.
            EasySay("Erasing (" + srec.Value + ")…", Theme.Error,
                    string.Join("   ·   ", srec.Key.Take(srec.Key.Length - 1)));
            // Any rejection, or no reboot after the final step, turns into null, so the caller
            // cannot mistake a failed erase for a labelled one.
            return EasyTrySequence(tap, srec.Key) ? srec.Value : null;
        }

        /// <summary>SUPER RECOVERY erases the TV's persistent user data — an
        /// irreversible factory wipe — so it always asks first.</summary>
        private bool SuperConfirm() =>
            System.Windows.Forms.MessageBox.Show(
                this,
                "SUPER RECOVERY is a DESTRUCTIVE factory reset.\n\n" +
                "It erases the TV's cache and user data — the customer's " +
                "apps, accounts and settings are permanently lost. Use " +
                "it only to revive a boot-looping or stuck set.\n\n" +
                "Power the TV so it can be caught at the bootloader, then " +
                "continue.\n\nContinue?",
                "Super Recovery — erase user data?",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning,
                System.Windows.Forms.MessageBoxDefaultButton.Button2) ==
            System.Windows.Forms.DialogResult.Yes;

        /// <summary>Sends the chipset's wake keys at its interval until the console
        /// answers, for at most 12 s.</summary>
        private bool EasyWake(UartTap tap, ChipProfile prof)
        {
            var sw = Stopwatch.StartNew();
            bool seen = false;
            int ki = 0, sent = 0;
            // A negative value means no key has been sent yet, so the first pass sends one at
            // once.
            double nextKey = -1;
            string stable = null;
            while (sw.Elapsed.TotalSeconds < 12.0)
            {
                if (_recovCancel) return false;
                // A key goes out once at least IntervalMs has passed since the previous one,
                // measured on the same stopwatch as the 12 s limit.
                if (nextKey < 0 || sw.Elapsed.TotalMilliseconds - nextKey >= prof.IntervalMs)
                {
                    nextKey = sw.Elapsed.TotalMilliseconds;
                    // ki cycles through the profile's keys in turn. With three keys they are sent
                    // as the 1st, 2nd, 3rd, 1st, 2nd, and so on.
                    RecovSendKey(prof.Keys[ki++ % prof.Keys.Length]);
                    // Updates the status only on every tenth key, so the UI is not flooded. With
                    // IntervalMs 100, that is about once a second.
                    if (++sent % 10 == 0)
                        EasySay("Waking board (" + prof.Name + ")…", Theme.Accent, "sent " + sent + " keys");
                }
                // The read window equals the key interval, which paces the loop at about one key
                // per interval. IntervalMs 50 gives a 0.05 s read.
                tap.ReadLines(prof.IntervalMs / 1000.0,
                              delegate (string l) { EasyLog(l); if (Diag.IsPrompt(l)) seen = true; }, 0.0, prof.IntervalMs);
                if (!seen)
                {
                    // A prompt without a trailing newline never reaches the line reader;
                    // accept it once the partial line stays the same between reads.
                    string ln = tap.PeekPartial(); ln = ln == null ? "" : ln.TrimEnd();
                    if (ln.Length > 0 && ln == stable && UartDetect.IsPrompt(ln)) seen = true;
                    stable = ln;
                }
                if (seen) return true;
            }
            // Any sighting returns inside the loop, so this is reached only when the 12 s run out,
            // and then seen is false.
            return seen;
        }

        /// <summary>Tries the profile's recovery commands, then the master list, until
        /// one takes. Returns the command that worked, or null.</summary>
        private string EasyRecover(UartTap tap, ChipProfile prof, Chip chip)
        {
            // The profile's own commands are tried before the shared master list, in list order,
            // and the first one that takes wins.
            foreach (var seed in prof.RecoveryCmds)
            {
                if (_recovCancel) return null;
                EasySay("Sending recovery command…", Theme.Accent, seed);
                // Only the command named as the profile's SelfReboot is flagged. EasyTryCommand
                // then does not send its extra reset after it.
                bool selfReboot = !string.IsNullOrEmpty(prof.SelfReboot) && seed == prof.SelfReboot;
                if (EasyTryCommand(tap, seed, selfReboot)) return seed;
                // A short pause between attempts lets the console settle before the next command.
                System.Threading.Thread.Sleep(300);
            }
            // Master-list commands are never flagged as self-rebooting, so a command that answers
            // with a bare prompt is always followed by a reset.
            foreach (var c in Diag.MasterRecoveryCmds)
            {
                if (_recovCancel) return null;
                EasySay("Trying recovery command…", Theme.Accent, c);
                if (EasyTryCommand(tap, c, false)) return c;
                System.Threading.Thread.Sleep(250);
            }
            return null;
        }

        /// <summary>Erase-first confirmation, shown on the UI thread through Invoke.
        /// A cancel, a declined box or a disposed form all read as "don't erase".</summary>
        private bool EasyConfirmErase(ChipProfile prof, Chip chip, string[] cmds)
        {
            // Returns false without showing a dialog, so a cancelled run or a closed form never
            // leads to an erase.
            if (_recovCancel | _easyStatus.IsDisposed) return false;
            string head = chip == Chip.Generic
                ? "The chipset was NOT identified (generic)"
                : "Chipset: " + prof.Name;
            // The last command, the reset, is left out of the list shown to the user, as in
            // SuperErase.
            string msg = head + ".\n\n" +
                "The next step ERASES the board's user data and cache — the " +
                "customer's apps, accounts and settings are lost (like a " +
                "factory reset):\n\n   " +
                string.Join("\n   ", cmds.Take(cmds.Length - 1)) + "\n\n" +
                "Yes = erase, then reset.\n" +
                "No = skip the erase and send recovery commands only.";
            try
            {
                // Invoke runs the message box on the UI thread and blocks this worker until the
                // user answers. The result comes back as an object and is unboxed. The default
                // button is No, so pressing Enter does not erase.
                return (bool)_easyStatus.Invoke(() =>
                    System.Windows.Forms.MessageBox.Show(_easyStatus.FindForm(), msg,
                        "Erase user data?",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Warning,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2)
                        == System.Windows.Forms.DialogResult.Yes);
            }
            catch (ObjectDisposedException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>Runs a multi-step sequence: every step but the last must not be
        /// rejected; the last one must visibly reboot the board.</summary>
        private bool EasyTrySequence(UartTap tap, string[] cmds)
        {
            // Expects at least one command. With exactly one, this loop does nothing and only the
            // reboot step runs.
            for (int i = 0; i < cmds.Length - 1; i++)
            {
                if (_recovCancel) return false;
                EasySay("Sending…", Theme.Accent, cmds[i]);
                // Each early step gets up to 8 s and stops at the first rejection or prompt.
                // Running out of time with neither still counts as accepted.
                EasySendAndScan(tap, cmds[i], 8.0, out bool reject, out bool prompt);
                // A rejected step ends the sequence, so no later step, the reset included, is
                // sent.
                if (reject) return false;
            }
            EasySay("Sending…", Theme.Accent, cmds[cmds.Length - 1]);
            // The sequence counts as done only if a reboot or progress line shows within 7 s of
            // the last command.
            return EasyWatchReboot(tap, cmds[cmds.Length - 1], 7.0);
        }

        /// <summary>
        /// Sends one recovery command and sorts the next 2.5 s of console output into an outcome.
        /// Progress or repeated reboot lines mean it took. A rejection means it failed. A done
        /// message or a bare prompt leads to a reset. Silence means nothing there understood the
        /// command.
        /// </summary>
        private bool EasyTryCommand(UartTap tap, string cmd, bool selfReboots)
        {
            RecovSendCmd(cmd);
            // One reboot keyword can be an echo or passing text, so two separate reboot lines are
            // needed before a reboot is accepted.
            int reboot = 0;
            bool progress = false, reject = false, prompt = false, done = false;
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 2.5 && !_recovCancel)
            {
                tap.ReadLines(0.3, delegate (string l)
                {
                    EasyLog(l);
                    if (Diag.Has(l, Diag.RebootKeywords)) reboot++;
                    if (Diag.Has(l, Diag.ProgressKeywords)) progress = true;
                    if (Diag.Has(l, Diag.DoneKeywords)) done = true;
                    if (Diag.Has(l, Diag.RejectKeywords)) reject = true;
                    if (Diag.IsPrompt(l)) prompt = true;
                }, 0.0, 100);
                // A prompt alone does not end the wait early, because a real result may still
                // follow it within the 2.5 s.
                if (done | progress | reject || reboot >= 2) break;
            }
            // The order of these checks sets priority: progress or a double reboot wins even if a
            // rejection line was also seen.
            if (progress || reboot >= 2) return true;
            if (reject) return false;
            // After a done message a reset is sent and watched for 5 s, but the command counts as
            // working whatever that watch finds.
            if (done) { EasyWatchReboot(tap, "reset", 5.0); return true; }
            if (!prompt) return false;      // nobody answered: not a recovery loader
            // Commands that reboot by themselves get no extra reset.
            if (selfReboots) return true;
            // The loader answered but showed nothing decisive. A reset is sent and the command is
            // reported as working, regardless of whether a reboot is seen.
            EasyWatchReboot(tap, "reset", 5.0);
            return true;
        }

        /// <summary>Sends a command and scans for the given time, stopping at the
        /// first rejection or prompt.</summary>
        private void EasySendAndScan(UartTap tap, string cmd, double seconds,
                                     out bool reject, out bool prompt)
        {
            RecovSendCmd(cmd);
            // Locals stand in for the out parameters, because C# does not let an anonymous method
            // capture out parameters. They are copied out at the end.
            bool rj = false, pr = false;
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds && !_recovCancel)
            {
                tap.ReadLines(0.3, delegate (string l)
                {
                    EasyLog(l);
                    if (Diag.Has(l, Diag.RejectKeywords)) rj = true;
                    if (Diag.IsPrompt(l)) pr = true;
                }, 0.0, 100);
                if (rj | pr) break;
            }
            reject = rj; prompt = pr;
        }

        /// <summary>
        /// Sends cmd, usually a reset, and reports whether a reboot or progress keyword appears
        /// before the deadline. Progress counts too, since some loaders report work before
        /// restarting.
        /// </summary>
        private bool EasyWatchReboot(UartTap tap, string cmd, double seconds)
        {
            RecovSendCmd(cmd);
            bool hit = false;
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds && !_recovCancel)
            {
                tap.ReadLines(0.3, delegate (string l)
                {
                    EasyLog(l);
                    if (Diag.Has(l, Diag.RebootKeywords) || Diag.Has(l, Diag.ProgressKeywords)) hit = true;
                }, 0.0, 100);
                if (hit) break;
            }
            return hit;
        }

        // ── Root tab ────────────────────────────────────────────────────────

        // Root results remembered per model.
        private static string RootRecipeFile =>
            System.IO.Path.Combine(Settings.Dir, "root_recipes.txt");

        private Card RootCard()
        {
            var card = new Card("ROOT TOOLKIT  (all chipsets)", "⚡", Theme.Warning, 10) { Height = 394 };
            var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface,
                                   Padding = new Padding(10, 6, 10, 6) };

            // The fixed-height status label uses AutoEllipsis, so a long RootCheck report is cut
            // off here. The full text also goes to the adb log.
            _rootStatus = new Label
            {
                Dock = DockStyle.Top, Height = 132, ForeColor = Theme.Fg, Font = Theme.MonoSm,
                BackColor = Theme.Bg, Padding = new Padding(8, 6, 8, 6), AutoEllipsis = true,
                Text = "Connect a TV, then press CHECK TV.\n" +
                       "Tells you if it's rooted, and whether the bootloader can be unlocked."
            };
            var rootBtns = AdbRow(42,
                AdbBtn("CHECK TV", "primary", RootCheck, 120),
                AdbBtn("FASTBOOT TEST (USB)", "ghost", RootFastbootTest, 170),
                AdbBtn("VERIFY ROOT", "ghost", RootVerify, 130));

            var unlockRow = AdbRow(42,
                AdbBtn("OEM UNLOCK HELP", "ghost", RootOemHelp, 160),
                AdbBtn("UNLOCK (fastboot)", "warning", RootUnlock, 160),
                AdbBtn("INSTALL MAGISK", "ghost", RootInstallMagisk, 150));

            var bootRow = AdbRow(42,
                AdbBtn("FLASH PATCHED BOOT… (USB)", "error", RootFlashBoot, 230),
                AdbBtn("GUIDE", "ghost", RootGuide, 90));

            var hint = AdbHint("Universal method, any chipset: unlock bootloader → flash a Magisk-patched boot.img. " +
                               "CHECK works over Wi-Fi; unlock/flash need the USB cable. It only works where the bootloader " +
                               "unlocks - hard-locked TVs need the hardware route. Each model's result is remembered.",
                               HoldRepeatMs);

            body.Controls.Add(hint);
            body.Controls.Add(bootRow);
            body.Controls.Add(unlockRow);
            body.Controls.Add(rootBtns);
            body.Controls.Add(_rootStatus);
            card.Body.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// Touches controls directly, so every caller from a worker goes through Ui first.
        /// </summary>
        private void RootSay(string t, Color c) { _rootStatus.Text = t; _rootStatus.ForeColor = c; }

        private void RootCheck()
        {
            // Does nothing without a device, or while a root or adb job is running, so jobs never
            // overlap on the same device.
            if (!AdbCheck() || _rootBusy || _adbBusy) return;
            // The serial is captured before the worker starts, so a device change in the UI does
            // not redirect commands already queued.
            string ser = _adbSerial;
            _rootBusy = true;
            RootSay("Checking the TV…", Theme.Dim);
            Task.Run(() =>
            {
                // AdbShell output that starts with "!" is treated as failure and becomes an empty
                // string, so every property reads as "" when unavailable.
                Func<string, string> g = p => { var o = AdbShell(ser, "getprop " + p, 15000); return o.StartsWith("!") ? "" : o.Trim(); };
                string model = g("ro.product.model"), board = g("ro.board.platform");
                // When ro.board.platform is empty, ro.hardware is used as the chipset name
                // instead.
                if (board.Length == 0) board = g("ro.hardware");
                string abi = g("ro.product.cpu.abi"), rel = g("ro.build.version.release"), sdk = g("ro.build.version.sdk");
                string bootState = g("ro.boot.verifiedbootstate"), locked = g("ro.boot.flash.locked"), vbmeta = g("ro.boot.vbmeta.device_state");
                string oem = AdbShell(ser, "settings get global oem_unlock_enabled", 15000).Trim();

                bool rooted = false;
                // su is run only if "which su" returned a path. Root is then confirmed only by
                // uid=0 in the output of "su -c id".
                string suPath = AdbShell(ser, "which su", 15000);
                if (!suPath.StartsWith("!") && suPath.Length > 0)
                    rooted = AdbShell(ser, "su -c id", 15000).Contains("uid=0");

                // Any one sign counts as unlocked: a verified boot state containing "orange",
                // which Android uses for an unlocked device, flash.locked equal to "0", or a
                // vbmeta state containing "unlocked".
                bool unlocked = bootState.IndexOf("orange", StringComparison.OrdinalIgnoreCase) >= 0
                                || locked == "0" || vbmeta.IndexOf("unlocked", StringComparison.OrdinalIgnoreCase) >= 0;

                // Order decides the verdict: rooted beats unlocked, and unlocked beats locked.
                string verdict = rooted ? "ALREADY ROOTED  -  su works. You can change logo / bootanimation now."
                                 : unlocked ? "Bootloader is UNLOCKED - ready to flash a Magisk boot (connect USB)."
                                 : "Bootloader LOCKED. Rootable only if it accepts fastboot unlock - run FASTBOOT TEST over USB.\n" +
                                   "If unlock is refused, it's hard-locked - hardware route only.";

                var res = new System.Text.StringBuilder();
                res.AppendLine("Model      " + model + "   (" + abi + ")");
                res.AppendLine("Chipset    " + (board.Length > 0 ? board : "?"));
                res.AppendLine("Android    " + rel + "  (SDK " + sdk + ")");
                // When flash.locked is not exposed, the locked field falls back to the derived
                // flag: "no" when unlocked, "yes" otherwise.
                res.AppendLine("Bootloader verified=" + (bootState.Length > 0 ? bootState : "?")
                               + "  locked=" + (locked.Length > 0 ? locked : (unlocked ? "no" : "yes")));
                // Only "1" and "0" are understood. Any other reply, an error text included, is
                // shown as not exposed.
                res.AppendLine("OEM-unlock " + (oem == "1" ? "ON" : oem == "0" ? "OFF (enable in Developer options)" : "not exposed on this build"));
                res.AppendLine("Root       " + (rooted ? "YES" : "no"));
                res.AppendLine();
                res.Append("-> " + verdict);

                // The earlier record is read before this check is saved, so "Seen before" shows
                // the earlier result and not the one just written.
                string prior = RootRecipeFor(model);
                if (prior != null) res.Append("\n\nSeen before: " + prior);
                RootRecipeSave(model, board, rooted, unlocked);
                return Tuple.Create(res.ToString(), rooted, unlocked);
            }).ContinueWith(t => Ui(() => {
                _rootBusy = false;
                if (t.IsFaulted) { RootSay("Error: " + t.Exception.GetBaseException().Message, Theme.Error); return; }
                var (txt, rooted, unlocked) = t.Result;
                RootSay(txt, rooted ? Theme.Success : unlocked ? Theme.Warning : Theme.Fg);
                AdbPrint("── ROOT CHECK ──\n" + txt);
            }));
        }

        private void RootVerify()
        {
            if (!AdbCheck() || _rootBusy || _adbBusy) return;
            string ser = _adbSerial;
            RootSay("Verifying root…", Theme.Dim);
            // Runs one "su -c id". A fault's message is used as the output; it lacks uid=0, so a
            // fault shows as no root.
            Task.Run(() => AdbShell(ser, "su -c id", 15000)).ContinueWith(t => Ui(() => {
                string o = t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result ?? "";
                bool ok = o.Contains("uid=0");
                RootSay(ok ? "ROOT CONFIRMED  -  su gives uid=0. You can change logo / bootanimation now."
                           : "No root yet (su did not return uid=0).", ok ? Theme.Success : Theme.Warning);
            }));
        }

        private void RootFastbootTest()
        {
            if (!AdbCheck() || _rootBusy || _adbBusy) return;
            // Rebooting into the bootloader drops the adb connection, so the user confirms first.
            if (MessageBox.Show(this, "Reboot the TV into the bootloader to test fastboot?\n\n" +
                    "Needs the USB-A-to-A cable connected. The screen may go black; if so, hold Power ~10s to come back.",
                    "Fastboot test", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            string ser = _adbSerial;
            _rootBusy = true;
            RootSay("Rebooting to bootloader, then checking fastboot (USB)…", Theme.Dim);
            AdbPrint("── FASTBOOT TEST ──");
            Task.Run(() =>
            {
                // The reboot result is ignored. Polling fastboot below decides success.
                RunAdb("reboot bootloader", ser, out _, 15000);
                string dev = "", log = "";
                // Waits 3 s before each check, up to 14 checks, so about 42 s plus up to 8 s per
                // call before giving up.
                for (int i = 0; i < 14; i++)
                {
                    System.Threading.Thread.Sleep(3000);
                    // Any non-empty "fastboot devices" output counts as a device, and the first
                    // one found ends the wait.
                    if (RunFastboot("devices", out string o, 8000) && o.Trim().Length > 0) { dev = o.Trim(); break; }
                }
                if (dev.Length > 0)
                {
                    // Newlines are turned into spaces so each variable takes one line in the log.
                    RunFastboot("getvar unlocked", out string ul, 8000); log += "unlocked: " + ul.Replace("\n", " ").Trim() + "\n";
                    RunFastboot("getvar product", out string pr, 8000);  log += "product: " + pr.Replace("\n", " ").Trim() + "\n";
                    // Sends the board back out of the bootloader once the variables are read.
                    RunFastboot("reboot", out _, 8000);
                }
                return Tuple.Create(dev, log);
            }).ContinueWith(t => Ui(() => {
                _rootBusy = false;
                if (t.IsFaulted) { RootSay("Error: " + t.Exception.GetBaseException().Message, Theme.Error); return; }
                var (dev, log) = t.Result;
                if (dev.Length == 0) { RootSay("No fastboot device over USB.\nTry another TV USB port / cable, or this board has no fastboot (hardware route only).", Theme.Warning); return; }
                RootSay("FASTBOOT WORKS over USB:\n" + dev + "\n" + log + "\nNext: OEM UNLOCK HELP → UNLOCK (fastboot).", Theme.Success);
                AdbPrint(dev + "\n" + log);
            }));
        }

        private void RootUnlock()
        {
            if (MessageBox.Show(this, "Unlock the bootloader with fastboot?\n\nThe TV must be in the bootloader (run FASTBOOT TEST first) and connected by USB.\n\n" +
                    "THIS WIPES ALL TV DATA and can brick the TV. Continue?", "Unlock bootloader",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            _rootBusy = true;
            RootSay("Unlocking (fastboot)…", Theme.Dim);
            AdbPrint("── UNLOCK ──");
            Task.Run(() =>
            {
                string r;
                // Tries "flashing unlock" first and falls back to "oem unlock" if it failed or its
                // output never mentions "unlock". Both outputs are kept for the log.
                if (!RunFastboot("flashing unlock", out r, 60000) || r.IndexOf("unlock", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    RunFastboot("oem unlock", out string r2, 60000);
                    r = r + "\n" + r2;
                }
                return r;
            }).ContinueWith(t => Ui(() => {
                _rootBusy = false;
                string r = t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result;
                AdbPrint(r);
                // Success is judged by "OKAY" or "success", in any case, anywhere in the combined
                // output, not by exit code.
                bool ok = r.IndexOf("OKAY", StringComparison.OrdinalIgnoreCase) >= 0 || r.IndexOf("success", StringComparison.OrdinalIgnoreCase) >= 0;
                RootSay(ok ? "Unlock sent. On the TV, confirm 'Unlock the bootloader' with the remote if it asks, then INSTALL MAGISK → patch → FLASH PATCHED BOOT."
                           : "Unlock result:\n" + r.Replace("\n", " "), ok ? Theme.Success : Theme.Warning);
            }));
        }

        private void RootInstallMagisk()
        {
            // This job uses _adbBusy, the flag the adb tab checks, not _rootBusy.
            if (!AdbCheck() || _adbBusy) return;
            string ser = _adbSerial;
            _adbBusy = true;
            RootSay("Downloading Magisk…", Theme.Dim);
            AdbWork(() =>
            {
                string apk;
                try { apk = QlGetApk("https://github.com/topjohnwu/Magisk/releases/download/v30.7/Magisk-v30.7.apk", null, "e0d32d2123532860f97123d927b1bb86c4e08e6fd8a48bfc6b5bee0afae9ebd5"); }
                catch (Exception e) { return "!could not download Magisk (" + e.Message + ")"; }
                // Still on the worker, so the status update goes through Ui.
                Ui(() => RootSay("Installing Magisk on the TV…", Theme.Dim));
                // "install -r" replaces an existing install. The 600000 ms timeout allows up to
                // ten minutes.
                bool ok = RunAdb("install -r " + WinQuote(apk), ser, out string o, 600000);
                AdbPrint("── INSTALL Magisk ──\n" + o);
                // The downloaded APK is deleted whether the install worked or not, and a failed
                // delete is ignored.
                try { System.IO.File.Delete(apk); } catch { }
                // The exit status and the "Success" text in the output must both be present for a
                // good install.
                if (!ok || !o.Contains("Success")) return "!Magisk: " + AdbInstallHint(o);
                return "";
            }, "Magisk installed on the TV.", ok =>
            {
                // Clears the busy flag and refreshes the app list even on failure.
                _adbBusy = false; AdbAppsRefresh();
                if (ok) RootSay("Magisk installed.\nOn the TV: open Magisk → Install → 'Patch a File' → pick the " +
                                "stock boot.img (from the firmware or an eMMC dump) → it makes magisk_patched.img → pull " +
                                "it to the PC → FLASH PATCHED BOOT.", Theme.Success);
            });
        }

        private void RootFlashBoot()
        {
            using (var dlg = new OpenFileDialog { Filter = "Patched boot image (*.img)|*.img|All files (*.*)|*.*",
                                                  Title = "Choose the Magisk-patched boot.img" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string file = dlg.FileName;
                if (MessageBox.Show(this, "Flash\n\n" + System.IO.Path.GetFileName(file) + "\n\nto the BOOT partition with fastboot?\n\n" +
                        "The TV must be in the bootloader (USB). Flashing the wrong image can brick the TV.\n\nFlash now?",
                        "Flash boot", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                // _rootBusy is set even though no busy check was made before the dialogs.
                _rootBusy = true;
                RootSay("Flashing patched boot (fastboot)…", Theme.Dim);
                AdbPrint("── FLASH BOOT " + System.IO.Path.GetFileName(file) + " ──");
                Task.Run(() =>
                {
                    // The path is quoted with WinQuote so spaces survive. The flash may take up to
                    // five minutes.
                    bool ok = RunFastboot("flash boot " + WinQuote(file), out string o, 300000);
                    // The board reboots only after a good flash, so a failed flash leaves it
                    // waiting in the bootloader.
                    if (ok) RunFastboot("reboot", out _, 10000);
                    return Tuple.Create(ok, o);
                }).ContinueWith(t => Ui(() => {
                    _rootBusy = false;
                    if (t.IsFaulted) { RootSay("Error: " + t.Exception.GetBaseException().Message, Theme.Error); return; }
                    var (ok, o) = t.Result;
                    AdbPrint(o);
                    RootSay(ok ? "Flashed. The TV is rebooting - reconnect ADB (accept Allow on the TV), then VERIFY ROOT."
                               : "Flash failed:\n" + o.Replace("\n", " "), ok ? Theme.Success : Theme.Error);
                }));
            }
        }

        /// <summary>
        /// Only shows instructions; nothing is sent to the device.
        /// </summary>
        private void RootOemHelp()
        {
            MessageBox.Show(this,
                "Enable OEM unlocking first (required before fastboot unlock):\n\n" +
                "On the TV →  Settings → Device Preferences → Developer options → \"OEM unlocking\" → ON.\n\n" +
                "(If Developer options is hidden: Settings → About → click \"Build\" 7 times.)\n" +
                "Some Amlogic TVs don't show this toggle - that's normal; the FASTBOOT TEST tells you if unlock still works.",
                "OEM unlocking", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Only shows the step order of the root flow; nothing is sent to the device.
        /// </summary>
        private void RootGuide()
        {
            MessageBox.Show(this,
                "ROOT (any chipset) - the universal flow:\n\n" +
                "1. CHECK TV - is it rooted? can the bootloader unlock?\n" +
                "2. Connect the USB-A-to-A cable.  OEM UNLOCK HELP (turn it on).\n" +
                "3. FASTBOOT TEST - reboots to bootloader, confirms fastboot works.\n" +
                "4. UNLOCK (fastboot) - wipes data, unlocks the bootloader.\n" +
                "5. INSTALL MAGISK - on the TV, Magisk 'Patch a File' the stock boot.img\n" +
                "   (get boot.img from the firmware or an eMMC dump) -> magisk_patched.img.\n" +
                "6. FLASH PATCHED BOOT - fastboot flash boot magisk_patched.img.\n" +
                "7. VERIFY ROOT - su should give uid=0. Done - now change logo / bootanimation.\n\n" +
                "Only works where the bootloader unlocks. Hard-locked TVs = hardware route (programmer).\n" +
                "Every model's result is remembered so repeats are quick.", "Root guide", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // fastboot.exe is taken from adb's folder and must be signed by Google.
        private static bool RunFastboot(string args, out string output, int timeoutMs = 20000)
        {
            try
            {
                string adb = AdbPath();
                // fastboot.exe must sit in the same folder as adb. With no adb path, fb stays null
                // and the call fails with a message.
                string fb = adb == null ? null : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(adb), "fastboot.exe");
                // The binary must pass TrustedTool.Ok against GoogleSigner before it is started.
                // Otherwise it is not run at all.
                if (fb == null || !TrustedTool.Ok(fb, GoogleSigner)) { output = "fastboot isn't installed yet (or isn't signed by Google)."; return false; }
                using (var proc = Process.Start(new ProcessStartInfo(fb, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
                }))
                {
                    // Both streams are read asynchronously before waiting, so a full pipe on
                    // either one cannot stall the process and turn into a false timeout.
                    var so = proc.StandardOutput.ReadToEndAsync(); var se = proc.StandardError.ReadToEndAsync();
                    // On timeout the process is killed, ignoring kill errors, and the call reports
                    // failure.
                    if (!proc.WaitForExit(timeoutMs)) { try { proc.Kill(); } catch { } output = "fastboot timed out."; return false; }
                    // stdout and stderr are merged into one text, so callers see replies whichever
                    // stream fastboot used.
                    string o = (so.Result + "\n" + se.Result).Trim(); output = o;
                    // Only exit code 0 counts as success. Callers such as RootUnlock also inspect
                    // the text.
                    return proc.ExitCode == 0;
                }
            }
            catch (Win32Exception) { output = "fastboot.exe not found next to adb."; return false; }
            catch (Exception e) { output = e.Message; return false; }
        }

        /// <summary>
        /// Returns the first record whose first field matches the model, ignoring case. The line
        /// "M|a|b|c|d" becomes "a · b · c  (d)". A non-empty sixth field is added as " · e" before
        /// the parenthesis.
        /// </summary>
        private string RootRecipeFor(string model)
        {
            try
            {
                // An empty or null model, or no file yet, means no record.
                if (model == null || model.Length == 0 || !System.IO.File.Exists(RootRecipeFile)) return null;
                foreach (string line in System.IO.File.ReadAllLines(RootRecipeFile))
                {
                    var p = line.Split('|');
                    if (p.Length >= 5 && string.Equals(p[0], model, StringComparison.OrdinalIgnoreCase))
                        return p[1] + " · " + p[2] + " · " + p[3] + (p.Length > 5 && p[5].Length > 0 ? " · " + p[5] : "") + "  (" + p[4] + ")";
                }
            }
            catch { }
            // A read or parse error is swallowed and reads as no earlier result.
            return null;
        }
    }
}
