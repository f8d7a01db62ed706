/*
 * Adds the ADB LAB page and runs its TV clean and restore jobs. Cleaning reads memory, model,
 * brand and package lists on a background task, lets TvClean.Build pick packages, asks for
 * confirmation, saves a JSON backup, disables each package and compares memory before and after.
 * Restore reads one of those backups and re-enables the packages it lists. Both jobs keep the
 * shared _acBusy flag set while they run and, together with _adbBusy, refuse to start while
 * another job is running. The layout helpers stack Top-docked cards and rows in reverse order so
 * the first one given ends up on top.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SmartClone.Hex;

namespace SmartClone.App
{
    /// <summary>
    /// The SmartClone window. This part builds the ADB LAB page and its TV tools:
    /// connect, clean / restore, rotation, reboot & recovery and the remote control.
    /// </summary>
    public partial class MainForm : Form
    {
        // ---------------- clean the TV ----------------

        /// <summary>
        /// Read the TV first, build the plan, ask, disable the apps,
        /// then compare the memory before and after.
        /// </summary>
        private void AcClean()
        {
            // A busy TV gets a warning, but a failed AdbCheck returns here with no message of its
            // own.
            if (!AdbCheck() || _acBusy || _adbBusy)
            {
                if (_acBusy || _adbBusy)
                    AcSay("Wait - the TV is busy.", Theme.Warning);
                return;
            }
            // The serial and the clean data are read on the UI thread before any task starts, so
            // both tasks use this serial even if _adbSerial changes meanwhile.
            var ser = _adbSerial;
            var data = AcData();

            // Every exit from the two continuations below clears this flag again: fault, nothing
            // to do, cancel, or the end of the second task.
            _acBusy = true;
            AcSay("Reading the TV…", Theme.Dim);

            Task.Run(() =>
            {
                // Memory is read before anything changes, so it is the baseline for the comparison
                // shown at the end.
                var before = AcReadMem(ser);
                var model = AdbShell(ser, "getprop ro.product.model", 15000).Trim();
                var brand = AdbShell(ser, "getprop ro.product.brand", 15000).Trim();
                // An empty or failed brand reply (shell replies starting with "!" count as
                // failures) falls back to the manufacturer property.
                if (brand.Length == 0 || brand.StartsWith("!"))
                    brand = AdbShell(ser, "getprop ro.product.manufacturer", 15000).Trim();

                // The empty flag lists all packages and " -d" lists only disabled ones; a failing
                // list throws, which faults the task and shows as an error.
                var installed = PmList(ser, "");
                var alreadyOff = new HashSet<string>(PmList(ser, " -d"), StringComparer.Ordinal);
                return Tuple.Create(TvClean.Build(data, brand, model, installed), alreadyOff, before);
            })
            .ContinueWith(t => Ui(() =>
            {
                if (t.IsFaulted)
                {
                    _acBusy = false;
                    AcSay("Error: " + t.Exception.GetBaseException().Message, Theme.Error);
                    return;
                }
                // Deconstructs the tuple returned by the first task: the plan, the
                // already-disabled set and the baseline memory.
                var (plan, alreadyOff, before) = t.Result;
                if (before.Ok) _acMem.Text = MemLine(before) + "   (before)";

                // Packages that are already disabled are skipped, so the count, the backup and the
                // loop cover only new changes; for example 12 auto packages with 3 already off
                // leave 9 to do.
                var todo = plan.Auto.Where(p => !alreadyOff.Contains(p)).ToList();
                if (todo.Count == 0)
                {
                    _acBusy = false;
                    // A known brand or a model with nothing left to do gets the "already clean"
                    // message; otherwise no bloat matched at all.
                    AcSay(plan.BrandMatched || plan.Model.Length > 0
                            ? "Nothing to clean on " + (plan.Model.Length > 0 ? plan.Model : plan.Brand)
                              + " - it is already clean, or this brand is not in the list."
                            : "No known bloat matched this TV.",
                        Theme.Warning);
                    return;
                }

                // The prompt names the model and the number of apps, notes when only the common
                // set is used because the brand was not matched, and notes any media apps that are
                // kept.
                var body = "Clean " + (plan.Model.Length > 0 ? plan.Model : "this TV") + "?\n\nDisable "
                    + todo.Count + " ad / bloat app(s)."
                    + (plan.BrandMatched ? "" : "\n(Brand \"" + plan.Brand + "\" not in the list - using the common set only.)")
                    + (plan.Media.Count > 0 ? "\n" + plan.Media.Count + " media / store app(s) are left alone." : "")
                    + "\n\nA backup is saved first - RESTORE undoes it. Nothing is uninstalled.\n\nClean now?";
                if (MessageBox.Show(this, body, "Clean TV", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                {
                    _acBusy = false;
                    AcSay("Cancelled.", Theme.Muted);
                    return;
                }

                AcSay("Cleaning " + todo.Count + " app(s)…", Theme.Dim);
                AdbPrint("── CLEAN TV: " + (plan.Model.Length > 0 ? plan.Model : plan.Brand) + " ──");

                Task.Run(() =>
                {
                    var backup = AcSaveBackup(plan, todo);

                    int done = 0;
                    var failed = new List<string>();
                    foreach (var pkg in todo)
                    {
                        // Each package is disabled for user 0 with a 15-second timeout; a failed
                        // reply is counted and the loop goes on to the next package.
                        var r = AdbShell(ser, "pm disable-user --user 0 " + pkg, 15000);
                        if (r.StartsWith("!")) failed.Add(pkg); else done++;
                        AdbPrint((r.StartsWith("!") ? "  FAILED " : "  disabled ") + pkg);
                    }

                    Thread.Sleep(2500);                                  // give Android a moment to let go
                    var after = AcReadMem(ser);
                    return Tuple.Create(done, failed.Count, backup, after);
                })
                .ContinueWith(t2 => Ui(() =>
                {
                    _acBusy = false;
                    if (t2.IsFaulted)
                    {
                        AcSay("Error: " + t2.Exception.GetBaseException().Message, Theme.Error);
                        return;
                    }
                    // done and failed are counts, backup is the saved file path and after is the
                    // second memory reading.
                    var (done, failed, backup, after) = t2.Result;
                    // The memory comparison needs both readings to be valid; freed is the increase
                    // in available RAM, for example 400000 KB before and 520000 KB after gives
                    // +120000 KB, formatted by MbF.
                    if (before.Ok && after.Ok)
                    {
                        _acMem.Text = MemCompare(before, after);
                        var freed = after.RamAvailKb - before.RamAvailKb;
                        AdbPrint("Memory  " + MemCompare(before, after)
                                 + (freed > 0 ? "   (+" + MbF(freed) + " RAM free; more after a reboot)" : ""));
                    }
                    AcSay("Cleaned: " + done + " app(s) disabled" + (failed > 0 ? ", " + failed + " could not" : "")
                          + ". Backup: " + Path.GetFileName(backup), Theme.Success);
                    AdbPrint("Backup saved: " + backup);
                    // Refreshes the apps list so it shows the new disabled state.
                    AdbAppsRefresh();
                }));
            }));
        }

        /// <summary>Re-enable the apps a CLEAN TV backup disabled. Enables only - never uninstalls.</summary>
        private void AcRestore()
        {
            // Unlike AcClean, a busy TV returns here without any message.
            if (!AdbCheck() || _acBusy || _adbBusy) return;
            // Creating the folder lets the dialog open there; any error is ignored, and a folder
            // that is still missing leaves InitialDirectory null.
            try { Directory.CreateDirectory(TvCleanDir); } catch { }

            string file;
            using (var fd = new OpenFileDialog
            {
                Filter = "Clean TV backup (*.json)|*.json",
                Title = "Choose the backup to restore",
                InitialDirectory = Directory.Exists(TvCleanDir) ? TvCleanDir : null
            })
            {
                if (fd.ShowDialog(this) != DialogResult.OK) return;
                file = fd.FileName;
            }

            List<string> pkgs;
            try
            {
                // The file must be a JSON object whose "disabled" key holds an array; any other
                // shape gives an empty list rather than an exception.
                var obj = MiniJson.Parse(File.ReadAllText(file)) as Dictionary<string, object>;
                var list = obj != null ? obj.GetValueOrDefault("disabled") as List<object> : null;
                // Null or empty entries are dropped, and names must contain only letters, digits,
                // underscore and dot because each one is joined into a shell command;
                // "com.foo.bar" passes and "com.x; reboot" does not.
                pkgs = (list ?? new List<object>()).Select(x => x == null ? null : x.ToString())
                                                   .Where(x => !string.IsNullOrEmpty(x)
                                                               && Regex.IsMatch(x, @"^[A-Za-z0-9_.]+$")).ToList();
            }
            catch (Exception ex)
            {
                AcSay("Could not read the backup: " + ex.Message, Theme.Error);
                return;
            }
            // An empty or unusable list stops here, before the confirmation prompt.
            if (pkgs.Count == 0)
            {
                AcSay("That backup has no apps to restore.", Theme.Warning);
                return;
            }
            if (MessageBox.Show(this, "Re-enable " + pkgs.Count + " app(s) on this TV from\n" + Path.GetFileName(file)
                                      + "?", "Restore TV", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;

            // As in AcClean, the serial is captured here so the task keeps it even if the field
            // changes.
            var ser = _adbSerial;
            _acBusy = true;
            AcSay("Restoring " + pkgs.Count + " app(s)…", Theme.Dim);
            AdbPrint("── RESTORE from " + Path.GetFileName(file) + " ──");

            Task.Run(() =>
            {
                int ok = 0;
                // Packages are enabled one at a time; a failure is logged and the loop goes on, so
                // ok may end up lower than pkgs.Count.
                foreach (var pkg in pkgs)
                {
                    var r = AdbShell(ser, "pm enable " + pkg, 15000);
                    if (!r.StartsWith("!")) ok++;
                    AdbPrint((r.StartsWith("!") ? "  FAILED " : "  enabled ") + pkg);
                }
                return ok;
            })
            .ContinueWith(t => Ui(() =>
            {
                _acBusy = false;
                if (t.IsFaulted)
                {
                    AcSay("Error: " + t.Exception.GetBaseException().Message, Theme.Error);
                    return;
                }
                // Reports how many succeeded out of the total, for example 7 of 9 when two replies
                // failed.
                AcSay("Restored " + t.Result + " of " + pkgs.Count + " app(s).", Theme.Success);
                AdbAppsRefresh();
            }));
        }

        /// <summary>
        /// Runs "pm list packages" plus an optional flag with a 60-second timeout and returns the
        /// names after the "package:" prefix. Other output lines are ignored, and a reply starting
        /// with "!" throws with the "!" removed.
        /// </summary>
        private static List<string> PmList(string ser, string flag)
        {
            var text = AdbShell(ser, "pm list packages" + flag, 60000);
            if (text.StartsWith("!")) throw new InvalidOperationException(text.Substring(1));
            // Carriage returns are removed first, so both CRLF and LF output split cleanly into
            // lines.
            return text.Replace("\r", "").Split('\n')
                       .Select(l => l.Trim())
                       .Where(l => l.StartsWith("package:"))
                       .Select(l => l.Substring("package:".Length)).ToList();
        }

        /// <summary>
        /// Writes the JSON backup that AcRestore reads; the "disabled" array is the only field that
        /// restore uses, and the other fields describe the backup. The file is named after the
        /// model with each non-alphanumeric character turned into '_' ("Smart TV 4K" becomes
        /// "Smart_TV_4K_"), or "tv" when there is no model, followed by a local timestamp.
        /// </summary>
        private string AcSaveBackup(TvClean.Plan plan, List<string> disabled)
        {
            Directory.CreateDirectory(TvCleanDir);
            var safe = new string((plan.Model.Length > 0 ? plan.Model : "tv")
                                  .Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            var file = Path.Combine(TvCleanDir, safe + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"model\":").Append(MiniJson.Str(plan.Model))
              .Append(",\"brand\":").Append(MiniJson.Str(plan.Brand))
              .Append(",\"time\":").Append(MiniJson.Str(DateTime.Now.ToString("u")))
              .Append(",\"note\":").Append(MiniJson.Str("Apps disabled by BRASALIA Repair Hub Clean TV. Restore re-enables them."))
              .Append(",\"disabled\":[").Append(string.Join(",", disabled.Select(MiniJson.Str))).Append("]}");
            // Newlines are written as CRLF before the text goes to disk.
            File.WriteAllText(file, sb.ToString().Replace("\n", "\r\n"));
            return file;
        }

        /// <summary>
        /// Builds the ADB LAB page: a scrolling body with title, subtitle, status line and a
        /// two-column grid of cards.
        /// </summary>
        private void BuildAdbLabTab()
        {
            _adbPage = MakePage("ADB LAB");
            _tabs.Add(_adbPage);

            var body = new ScrollPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Bg,
                AutoScroll = true,
                Padding = new Padding(12, 8, 12, 12)
            };

            var title = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Text = "ADB LAB",
                Font = Theme.F("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Theme.Fg,
                Padding = new Padding(0, 8, 0, 0)
            };
            var sub = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Text = "Android TV service over ADB (Wi-Fi or USB): apps, launcher, recovery, rotation, remote keys and shell.",
                ForeColor = Theme.Muted
            };

            _adbStatus = new Label
            {
                Dock = DockStyle.Top, Height = 30, Text = "Not connected.", ForeColor = Theme.Muted,
                Font = Theme.UIBold, Padding = new Padding(0, 4, 0, 0), AutoEllipsis = true
            };

            // Two columns of cards.
            var left = AdbColumn(AdbConnectCard(), RootCard(), AdbCleanCard(),
                                 AdbRotateCard(), AdbRebootCard(), AdbRemoteCard());
            var right = AdbColumn(AdbAppsCard(), AdbLauncherCard(), AdbShellCard());
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Theme.Bg,
                Height = Math.Max(left.Height, right.Height)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.Dock = DockStyle.Fill; left.Margin = new Padding(0, 0, 6, 0);
            right.Dock = DockStyle.Fill; right.Margin = new Padding(6, 0, 0, 0);
            grid.Controls.Add(left, 0, 0);
            grid.Controls.Add(right, 1, 0);

            // Top-docked controls added later end up higher, so the grid is added first and the
            // title last, which puts the title on top.
            body.Controls.Add(grid);
            body.Controls.Add(_adbStatus);
            body.Controls.Add(sub);
            body.Controls.Add(title);
            // The scroll area is at least 1000 wide and as tall as all the stacked parts plus
            // OutcomeMinLines, so a small window scrolls instead of squeezing the cards.
            body.AutoScrollMinSize = new Size(1000, title.Height + sub.Height + _adbStatus.Height + grid.Height
                                                    + OutcomeMinLines);
            _adbPage.Controls.Add(body);
        }

        /// <summary>A single column of cards laid out top-down without a TableLayoutPanel.</summary>
        private static Panel AdbColumn(params Card[] cards)
        {
            // Cards are added in reverse, with a 10-pixel spacer between each pair, so cards[0]
            // ends up on top; the height is the sum, for example cards of 230, 158 and 188 plus
            // two spacers give 596.
            var col = new Panel { BackColor = Theme.Bg };
            int y = 0;
            for (int i = cards.Length - 1; i >= 0; i--)
            {
                cards[i].Dock = DockStyle.Top;
                col.Controls.Add(cards[i]);
                y += cards[i].Height;
                if (i > 0)
                {
                    col.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Bg });
                    y += 10;
                }
            }
            col.Height = y;
            return col;
        }

        /// <summary>Stack controls into a card body top-down (head is already docked Top).</summary>
        private static void AdbStack(Control body, params Control[] topDown)
        {
            // A Top-docked control lands at the TOP, so add the last sibling first.
            for (int i = topDown.Length - 1; i >= 0; i--) body.Controls.Add(topDown[i]);
        }

        /// <summary>
        /// FitWidth(84) sets the button width, and each click runs the given action.
        /// </summary>
        private static ToolButton AdbBtn(string text, string kind, Action act, int width = 0)
        {
            var b = new ToolButton { Text = text, Kind = kind, Height = 34, Font = Theme.BtnSm, Margin = new Padding(0, 0, 6, 8) };
            b.FitWidth(84);
            b.Click += (s, e) => act();
            return b;
        }

        /// <summary>A horizontally-wrapping row of buttons (a card's actions cannot scroll).</summary>
        private static FlowLayoutPanel AdbRow(int height, params Control[] items)
        {
            // Items flow left to right and wrap to new lines within the fixed height given by the
            // caller.
            var r = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = height,
                WrapContents = true,
                BackColor = Theme.Surface,
                Margin = new Padding(0)
            };
            r.Controls.AddRange(items);
            return r;
        }

        private static Label AdbHint(string text, int height = 36)
        {
            return new Label
            {
                Dock = DockStyle.Top,
                Height = height,
                Text = text,
                ForeColor = Theme.Muted,
                Font = Theme.Small,
                BackColor = Theme.Surface
            };
        }

        private Card AdbConnectCard()
        {
            // The IP box starts with the saved "tv_ip" setting and the port box starts with 5555.
            var card = new Card("CONNECT TO TV", "◉", Theme.AccentHov, 10) { Height = 230 };
            var b = card.Body;

            var ipRow = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Theme.Surface };
            _adbIp = Themed.Entry(300, _settings.Get("tv_ip", "192.168.1."));
            _adbPortBox = Themed.Entry(64, "5555");
            ipRow.Controls.Add(new Label { Text = "TV IP", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UIBold, Location = new Point(0, 7) });
            _adbIp.Location = new Point(48, 4);
            var portLbl = new Label { Text = "Port", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UIBold };
            ipRow.Controls.AddRange(new Control[] { _adbIp, portLbl, _adbPortBox });
            // On resize the port box is pinned to the right edge, its label sits just left of it,
            // and the IP box fills the gap but is never narrower than Px(120).
            ipRow.Resize += (s, e) =>
            {
                _adbPortBox.Location = new Point(ipRow.Width - _adbPortBox.Width - Px(6), Px(4));
                portLbl.Location = new Point(_adbPortBox.Left - portLbl.Width - Px(4), Px(7));
                _adbIp.Width = Math.Max(Px(120), portLbl.Left - _adbIp.Left - Px(16));
            };
            // Enter in the IP box connects; SuppressKeyPress keeps the key from reaching the text
            // box.
            _adbIp.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AdbConnect(); } };

            var actions = AdbRow(84,
                AdbBtn("CONNECT (Wi-Fi)", "primary", AdbConnect),
                AdbBtn("USB DEVICE", "ghost", AdbUsb),
                AdbBtn("DISCONNECT", "ghost", AdbDisconnect),
                AdbBtn("DEVICE INFO", "ghost", () => AdbInfoRefresh(true)));

            _adbInfo = new Label
            {
                Dock = DockStyle.Top,
                Height = 44,
                ForeColor = Theme.Muted, Font = Theme.Small, BackColor = Theme.Surface,
                Text = "On the TV: Developer options → USB / Network debugging ON,\nthen accept \"Allow debugging?\" on the TV screen."
            };

            AdbStack(b, ipRow, actions, _adbInfo);
            return card;
        }

        private Card AdbRotateCard()
        {
            var card = new Card("ROTATION", "◉", Theme.AccentHov, 10) { Height = 158 };
            var b = card.Body;

            var degs = AdbRow(40);
            // Each button in the row calls TvSetRot with its own value from TvDegrees.
            foreach (var deg in TvDegrees)
            {
                var d = deg;
                degs.Controls.Add(AdbBtn(d + "°", "info", () => TvSetRot(d), 66));
            }
            var more = AdbRow(40,
                AdbBtn("ROTATE 90°", "accent", TvRotateStep),
                AdbBtn("LOCK ROTATION", "success", TvLock));
            _adbCur = new Label { Dock = DockStyle.Top, Height = 22, Text = "Current rotation: —", ForeColor = Theme.Fg, BackColor = Theme.Surface };

            AdbStack(b, degs, more, _adbCur);
            return card;
        }

        private Card AdbRebootCard()
        {
            var card = new Card("REBOOT & RECOVERY", "◉", Theme.Warning, 10) { Height = 188 };
            var b = card.Body;

            // Each reboot button passes a target string, empty for a normal start, and a text that
            // describes the target mode.
            var top = AdbRow(40,
                AdbBtn("REBOOT", "accent", () => AdbReboot("", "normal start")),
                AdbBtn("RECOVERY", "warning", () => AdbReboot("recovery", "RECOVERY mode")),
                AdbBtn("BOOTLOADER", "warning", () => AdbReboot("bootloader", "BOOTLOADER / fastboot mode")),
                AdbBtn("POWER OFF", "ghost", AdbPowerOff));
            var sideload = AdbRow(40,
                AdbBtn("SIDELOAD MODE", "ghost", () => AdbReboot("sideload", "SIDELOAD mode (recovery waits for an update.zip)")),
                AdbBtn("SIDELOAD update.zip…", "error", AdbSideload));
            var hint = AdbHint("Sideload needs the USB cable and the TV in recovery → \"Apply update from ADB\" (or SIDELOAD MODE). " +
                               "Use only the update.zip made for this exact model.", 48);

            AdbStack(b, top, sideload, hint);
            return card;
        }

        private Card AdbRemoteCard()
        {
            var card = new Card("REMOTE CONTROL", "◉", Theme.AccentHov, 10) { Height = 290 };
            var b = card.Body;

            // D-pad as a fixed 3x3 grid: up / left OK right / down
            var pad = new TableLayoutPanel
            {
                Dock = DockStyle.Left, Width = 188,
                ColumnCount = 3, RowCount = 3, BackColor = Theme.Surface, Margin = new Padding(0)
            };
            // Three equal rows and columns make the D-pad a fixed 3x3 grid.
            for (int i = 0; i < 3; i++)
            {
                pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
                pad.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34f));
            }
            // Places one button at a grid cell; clicking it sends the given Android key code
            // through AdbKey.
            Action<string, int, int, int, string> place = (text, col, row, code, kind) =>
            {
                var b2 = AdbBtn(text, kind, () => AdbKey(code));
                b2.Dock = DockStyle.Fill;
                b2.Margin = new Padding(3);
                pad.Controls.Add(b2, col, row);
            };
            // The arrows and OK take the middle cross of the grid; the corner cells stay empty.
            place("▲", 1, 0, 19, "ghost");
            place("◀", 0, 1, 21, "ghost");
            place("OK", 1, 1, 23, "primary");
            place("▶", 2, 1, 22, "ghost");
            place("▼", 1, 2, 20, "ghost");

            var keys = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2, RowCount = 5, BackColor = Theme.Surface, Margin = new Padding(10, 0, 0, 0)
            };
            for (int i = 0; i < 2; i++) keys.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int i = 0; i < 5; i++) keys.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            Action<string, int, int, int, string> key = (text, col, row, code, kind) =>
            {
                var b2 = AdbBtn(text, kind, () => AdbKey(code));
                b2.Dock = DockStyle.Fill;
                b2.Margin = new Padding(3);
                keys.Controls.Add(b2, col, row);
            };
            // Each key is given its label, its cell and its code; SecHome is used as the label for
            // the home key.
            key("BACK", 0, 0, 4, "ghost");
            key(SecHome, 1, 0, 3, "ghost");
            key("MENU", 0, 1, 82, "ghost");
            key("SETTINGS", 1, 1, 176, "ghost");
            key("VOL +", 0, 2, 24, "ghost");
            key("VOL −", 1, 2, 25, "ghost");
            key("MUTE", 0, 3, 164, "ghost");
            key("INPUT", 1, 3, 178, "ghost");
            // POWER spans both columns of the last row and uses the "error" style.
            var power = AdbBtn("POWER", "error", () => AdbKey(26));
            power.Dock = DockStyle.Fill;
            power.Margin = new Padding(3);
            keys.Controls.Add(power, 0, 4);
            keys.SetColumnSpan(power, 2);

            // D-pad and keys side by side in one row.
            var remoteRow = new Panel { Dock = DockStyle.Top, Height = 204, BackColor = Theme.Surface };
            // The Fill-docked keys panel is added before the Left-docked pad, so the pad takes its
            // 188 pixels first and the keys get the rest.
            remoteRow.Controls.Add(keys);
            remoteRow.Controls.Add(pad);

            // The text box and TYPE ON TV get their own row under the remote.
            var textRow = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Theme.Surface, Padding = new Padding(0, 6, 0, 0) };
            // Enter in this box calls AdbType, the same action as the TYPE ON TV button.
            _adbText = Themed.Entry(200, "");
            _adbText.Dock = DockStyle.Fill;
            _adbText.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AdbType(); } };
            var sendBtn = AdbBtn("TYPE ON TV", "accent", AdbType);
            sendBtn.Dock = DockStyle.Right;        // fixed width, then the text box fills the row
            sendBtn.Margin = new Padding(8, 0, 0, 0);
            // Same order rule as the remote row: the Fill text box is added before the
            // Right-docked button, so the button keeps its width.
            textRow.Controls.Add(_adbText);
            textRow.Controls.Add(sendBtn);

            AdbStack(b, remoteRow, textRow);
            return card;
        }
    }
}
