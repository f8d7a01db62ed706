/*
 * Writes ticked data sets to a LoadData folder, drives a partition read/write panel over UART, and
 * overlays lock cards on premium pages. OpWrite copies each set's folder on a worker thread and
 * can rewrite its Customer_1.ini through OpApplyMirror on the way. PtScan parses the partition
 * table out of the terminal text and builds a READ and a WRITE button for each partition. PtAction
 * stores a command sequence in the shared _ptSeq fields and PtSendNext sends it one step at a
 * time. _ptTimer then calls PtWaitTick every 250 ms, which reads the terminal output since the
 * last command and moves to the next step when the board confirms or the step times out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using SmartClone.Protocol;

namespace SmartClone.App
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The ticked sets, the mirror mode and the target folder are read on the UI thread, and
        /// the copying then runs on a worker. Everything it shows goes through Ui, OpStatus or OpL.
        /// Mode 0 copies sets as they are, and any higher mode rewrites the copied Customer_1.ini.
        /// </summary>
        private void OpWrite()
        {
            var ticked = new List<OpSet>();
            foreach (object item in _opList.CheckedItems)
                if (((ListViewItem)item).Tag is OpSet set) ticked.Add(set);
            // An empty selection returns before the folder dialog is shown.
            if (ticked.Count == 0) { OpStatus("Tick at least one data set first.", Theme.Warning); return; }
            int mode = _opMirror.SelectedIndex;
            string root;
            using (var dlg = new FolderBrowserDialog { Description = "Choose the USB drive (or any folder). A 'LoadData' folder will be written at its top level." })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                root = dlg.SelectedPath;
            }
            string outRoot = Path.Combine(root, "LoadData");
            // Kept disabled while the worker runs, and turned back on in both the success path and
            // the catch path.
            _opWriteBtn.Enabled = false;
            Ui(() => _opLog.Clear());
            OpStatus("Writing " + ticked.Count + " set(s)…", Theme.Info);
            Task.Run(() =>
            {
                int done = 0, skipped = 0;
                try
                {
                    Directory.CreateDirectory(outRoot);
                    foreach (var set in ticked)
                    {
                        string ini = Path.Combine(set.Dir, "panel", "Customer_1.ini");
                        List<string>? mirrored = null;
                        // The ini is mirrored in memory from the source folder. When OpApplyMirror
                        // refuses a set, the whole set is skipped and nothing of it is copied. A
                        // missing ini throws here and ends the remaining sets through the catch.
                        if (mode > 0)
                        {
                            var lines = new List<string>(File.ReadAllLines(ini));
                            if (!OpApplyMirror(lines, mode, out string why))
                            {
                                OpL("SKIP  " + set.Name + "  (" + why + ")");
                                skipped++;
                                continue;
                            }
                            mirrored = lines;
                        }
                        string dest = Path.Combine(outRoot, set.Name);
                        // The folder is copied first and the copied ini is then overwritten, so
                        // the source set is never changed. UTF8Encoding(false) writes the file
                        // without a byte-order mark.
                        OpCopyDir(set.Dir, dest);
                        if (mirrored != null)
                            File.WriteAllLines(Path.Combine(dest, "panel", "Customer_1.ini"), mirrored, new UTF8Encoding(false));
                        OpL("OK    " + set.Name + (mode > 0 ? "   mirror=" + OpMirrorModes[mode] : "   (verbatim)"));
                        done++;
                    }
                    string msg = "Done — " + done + " set(s) written to  " + outRoot + (skipped > 0 ? "  (" + skipped + " skipped)" : "");
                    Ui(() =>
                    {
                        OpStatus(msg, skipped > 0 ? Theme.Warning : Theme.Success);
                        _opWriteBtn.Enabled = true;
                    });
                    LogOk("OnePlus: wrote " + done + " LoadData set(s) to " + outRoot);
                    // The offer to open the folder is made only when at least one set was written.
                    if (done > 0)
                    {
                        Ui(() =>
                        {
                            if (MessageBox.Show(this, done + " set(s) written to LoadData.\n\nOpen the folder?", "OnePlus",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                                ShellOpen(outRoot);
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception stops the sets not yet processed, and sets already copied stay
                    // on disk. GetBaseException shows the innermost message.
                    Ui(() =>
                    {
                        OpStatus("Write failed: " + ex.GetBaseException().Message, Theme.Error);
                        _opWriteBtn.Enabled = true;
                    });
                }
            });
        }

        /// <summary>
        /// Recursive copy that overwrites existing files, and creates empty subfolders too.
        /// </summary>
        private void OpCopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(src))
                OpCopyDir(dir, Path.Combine(dst, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Builds a cheap comparison key from the lowercased file name and length of every file
        /// under dir, sorted ordinally and joined with "|", such as "a.wav:1200|b.wav:40". Folder
        /// paths and contents are not part of it. A missing folder gives "none" and any IO error
        /// gives "err".
        /// </summary>
        private static string OpSoundFingerprint(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return "none";
                var entries = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetFileName(f).ToLowerInvariant() + ":" + new FileInfo(f).Length)
                    .OrderBy(x => x, StringComparer.Ordinal);
                return string.Join("|", entries);
            }
            catch
            {
                return "err";
            }
        }

        /// <summary>
        /// Goes through Ui, so the worker in OpWrite can call it.
        /// </summary>
        private void OpStatus(string t, Color c)
        {
            Ui(() =>
            {
                _opStatus.Text = t;
                _opStatus.ForeColor = c;
            });
        }

        private void OpL(string line)
        {
            Ui(() =>
            {
                // The log box may already be disposed while the form closes, so the append is
                // skipped then.
                if (_opLog.IsDisposed) return;
                _opLog.AppendText(line + "\n");
                // Puts the caret at the end and scrolls, so the newest line stays in view.
                _opLog.SelectionStart = _opLog.TextLength;
                _opLog.ScrollToCaret();
            });
        }

        /// <summary>
        /// A SelectedIndex of -1 is clamped to 0, so the first vendor is used when nothing is
        /// selected.
        /// </summary>
        private VendorProfile PtProfile => PartitionEngine.Vendors[Math.Max(0, _ptVendor.SelectedIndex)];

        /// <summary>
        /// Creates the _pt controls that every other Pt method uses, so it must run before any of
        /// them.
        /// </summary>
        private Panel BuildPartitionPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Visible = false };
            var leftCol = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = Theme.Surface };

            _ptVendor = new ComboBox { Width = 250, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Theme.Fg, FlatStyle = FlatStyle.Flat };
            foreach (var v in PartitionEngine.Vendors) _ptVendor.Items.Add(v.Name);
            // The selection is set before the SelectedIndexChanged handler is attached, so that
            // handler does not fire here. That is why the note and the RAM text are filled in at
            // the end of this method.
            _ptVendor.SelectedIndex = 0;
            _ptNote = new Label { AutoSize = true, MaximumSize = new Size(250, 0), ForeColor = Theme.Dim, Font = Theme.F("Segoe UI", 8.0f) };
            _ptVendor.SelectedIndexChanged += (_, _) => { _ptNote.Text = PtProfile.Note; _ptRam.Text = PtProfile.Ram; };

            var portRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            _ptPort = new ComboBox { Width = 70, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Theme.Fg, FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 6, 4, 0) };
            // "(none)" sends a bare "usb start" with no port argument.
            _ptPort.Items.AddRange(new object[] { "1", "0", "(none)" });
            _ptPort.SelectedIndex = 0;
            var usbBtn = MakeButton("USB START", Theme.Info, 100);
            usbBtn.Height = 28;
            usbBtn.Click += (_, _) => PtUsbStartManual();
            portRow.Controls.AddRange(new Control[] { new Label { Text = "USB port", AutoSize = true, ForeColor = Theme.Dim,
                Margin = new Padding(0, 10, 4, 0) }, _ptPort, usbBtn });

            var ramRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            _ptRam = new TextBox { Width = 110, BackColor = Theme.Field, ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 7, 4, 0), Font = Theme.Mono };
            var ramBtn = MakeButton("AUTO RAM", Theme.Border, RailW);
            ramBtn.Height = 28;
            ramBtn.Click += (_, _) => PtAutoRam();
            ramRow.Controls.AddRange(new Control[] { new Label { Text = "RAM", AutoSize = true, ForeColor = Theme.Dim,
                Margin = new Padding(0, 10, 4, 0) }, _ptRam, ramBtn });

            var bigBtn = MakeButton("⚡ AUTO-DETECT PARTITIONS", Theme.Success, 250);
            bigBtn.Click += (_, _) => PtAuto();
            var scanBtn = MakeButton("⟲ Re-scan terminal only", Theme.Border, 250);
            scanBtn.Height = 28;
            scanBtn.Click += (_, _) => PtDetectOnly();

            _ptStatus = new Label { AutoSize = true, MaximumSize = new Size(250, 0), ForeColor = Theme.Dim,
                Margin = new Padding(0, 6, 0, 0), Text = "Put the board in console mode, pick the vendor, then press AUTO-DETECT." };
            _ptCount = new Label { AutoSize = true, ForeColor = Theme.Accent, Font = Theme.UIBold, Margin = new Padding(0, 8, 0, 2) };

            leftCol.Controls.AddRange(new Control[] { _ptVendor, _ptNote, portRow, ramRow, bigBtn, scanBtn, _ptStatus, _ptCount });

            _ptList = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                BackColor = Theme.Field, Margin = new Padding(0) };
            leftCol.Controls.Add(_ptList);

            panel.Controls.Add(leftCol);
            _ptNote.Text = PtProfile.Note;
            _ptRam.Text = PtProfile.Ram;
            // PtWaitTick counts elapsed time by adding this interval on each tick.
            _ptTimer.Interval = 250;
            _ptTimer.Tick += (_, _) => PtWaitTick();
            return panel;
        }

        private void PtStatus(string t, Color c)
        {
            _ptStatus.Text = t;
            _ptStatus.ForeColor = c;
        }

        /// <summary>
        /// Returns false when fewer than ms milliseconds have passed since the last accepted call,
        /// and a last value of 0 means no call yet. Unchecked subtraction keeps the test right when
        /// TickCount wraps. Example: last=10000, now=11000, ms=2500 gives 1000 &lt; 2500, so false,
        /// and last stays unchanged.
        /// </summary>
        private bool PtDebounce(ref int last, int ms)
        {
            int now = Environment.TickCount;
            if (last != 0 && unchecked(now - last) < ms) return false;
            last = now;
            return true;
        }

        private void PtSend(string cmd)
        {
            // Every panel command is sent with a carriage return as its terminator.
            UartSendCommandRaw(cmd, "\r");
        }

        private void PtUsbStartManual()
        {
            if (!_uartOpen) { PtStatus("Open UART first.", Theme.Warning); return; }
            // Shares _ptLastUsb with PtAuto, so a manual and an automatic USB start cannot both go
            // out within 2.5 s.
            if (!PtDebounce(ref _ptLastUsb, 2500)) return;
            string? port = _ptPort.SelectedItem as string;
            string cmd = port == "(none)" ? "usb start" : "usb start " + port;
            PtSend(cmd);
            PtStatus("Sent '" + cmd + "' — watch for 'Storage Device(s) found'.", Theme.Info);
        }

        private void PtAutoRam()
        {
            // Searches the terminal text for a RAM address. When none is found (null), the
            // vendor's default is used.
            string? guess = PartitionEngine.GuessRam(_term.Text);
            if (guess != null) { _ptRam.Text = guess; PtStatus("RAM address set to " + guess + " (found in the board log).", Theme.Success); return; }
            _ptRam.Text = PtProfile.Ram;
            PtStatus("Couldn't find a RAM address in the log — using the default " + PtProfile.Ram + ". If a read/write fails, try a different RAM address.", Theme.Warning);
        }

        /// <summary>
        /// Runs a timed chain: it sends the list command, sends usb start 700 ms later, then scans
        /// the terminal 1400 ms after that. The port is read at click time. When the port is
        /// "(none)" or the USB start is debounced, the chain skips sending it but still scans.
        /// </summary>
        private void PtAuto()
        {
            if (!_uartOpen) { PtStatus("Open UART first.", Theme.Warning); return; }
            if (!PtDebounce(ref _ptLastAuto, 3000)) return;
            PtStatus("Sending partition command…  (watch the terminal)", Theme.Info);
            PtSend(PtProfile.List);
            string? port = _ptPort.SelectedItem as string;
            After(700, () =>
            {
                if (port == "(none)") { After(300, PtFinishAuto); return; }
                if (!PtDebounce(ref _ptLastUsb, 2500)) { After(1400, PtFinishAuto); return; }
                string cmd = "usb start " + port;
                PtStatus("Starting USB (" + cmd + ")…", Theme.Info);
                PtSend(cmd);
                After(1400, PtFinishAuto);
            });
        }

        /// <summary>
        /// One-shot WinForms timer, so the action runs on the UI thread. It stops and disposes
        /// itself before the action runs, so it fires once.
        /// </summary>
        private void After(int ms, Action a)
        {
            var t = new System.Windows.Forms.Timer { Interval = ms };
            t.Tick += (_, _) => { t.Stop(); t.Dispose(); a(); };
            t.Start();
        }

        private void PtFinishAuto()
        {
            var parts = PtScan();
            if (parts.Count > 0) PtStatus("✓ " + parts.Count + " partitions ready. Click READ to back up or WRITE to restore — commands are auto-generated.", Theme.Success);
            else PtStatus("No partition table seen yet. Make sure the board printed it, then press 'Re-scan terminal only'.", Theme.Warning);
        }

        private void PtDetectOnly()
        {
            var parts = PtScan();
            if (parts.Count > 0) PtStatus("✓ " + parts.Count + " partitions found in the terminal.", Theme.Success);
            else PtStatus("No 'mmc part' table in the terminal yet — send the partition command first.", Theme.Warning);
        }

        /// <summary>
        /// Replaces _ptParts and rebuilds every card. The tooltips show the commands built from the
        /// vendor and RAM at scan time, while PtAction builds fresh commands when a button is
        /// clicked.
        /// </summary>
        private List<Partition> PtScan()
        {
            _ptParts = PartitionEngine.ParseMmcPart(_term.Text);

            _ptList.SuspendLayout();
            _ptList.Controls.Clear();
            foreach (var part in _ptParts)
            {
                var card = new Panel { Width = 240, Height = 58, BackColor = Theme.Surface, Margin = new Padding(2, 2, 2, 2) };
                card.Controls.Add(new Label { Text = part.Index + ". " + part.Name, Left = 6, Top = 4, Width = 150,
                    ForeColor = Theme.Fg, Font = Theme.UIBold, AutoEllipsis = true });
                card.Controls.Add(new Label { Text = part.SizeLabel(), Left = 150, Top = 4, Width = 84, ForeColor = Theme.Dim, TextAlign = ContentAlignment.TopRight });

                var p = part;
                var readBtn = MakeButton("READ", Theme.Success, 108);
                readBtn.Height = 26; readBtn.Left = 6; readBtn.Top = 26;
                var writeBtn = MakeButton("WRITE", Theme.Warning, 108);
                writeBtn.Height = 26; writeBtn.Left = 122; writeBtn.Top = 26;
                readBtn.Click += (_, _) => PtAction(p, true);
                writeBtn.Click += (_, _) => PtAction(p, false);
                var tip = new ToolTip();
                tip.SetToolTip(readBtn, string.Join("\n", PartitionEngine.BuildCmds(p, PtProfile, _ptRam.Text.Trim(), true)));
                tip.SetToolTip(writeBtn, string.Join("\n", PartitionEngine.BuildCmds(p, PtProfile, _ptRam.Text.Trim(), false)));

                card.Controls.Add(readBtn);
                card.Controls.Add(writeBtn);
                _ptList.Controls.Add(card);
            }
            _ptList.ResumeLayout();
            // Lays out the parent first, then scrolls it so the count label sits near the top and
            // the new cards come into view.
            if (_ptParts.Count > 0 && _ptList.Parent is ScrollableControl sc)
            {
                sc.PerformLayout();
                sc.AutoScrollPosition = new Point(0, Math.Max(0, _ptCount.Top - 4));
            }
            _ptCount.Text = _ptParts.Count > 0 ? "▼ " + _ptParts.Count + " partitions" + (_ptParts.Count > 2 ? " — scroll down" : "") : "";
            return _ptParts;
        }

        /// <summary>Send one partition's command(s), waiting for the board to confirm
        /// each step before the next one goes out.</summary>
        private void PtAction(Partition part, bool read)
        {
            // A new sequence is refused while _ptTimer is still waiting on a step. A WRITE asks
            // first, with No as the default button.
            if (!_uartOpen) { PtStatus("Open UART first.", Theme.Warning); return; }
            if (_ptTimer.Enabled) { PtStatus("Still sending the previous partition command — wait.", Theme.Warning); return; }
            if (!PtDebounce(ref _ptLastAction, 1500)) return;
            if (!read && MessageBox.Show(this,
                    "WRITE will overwrite the '" + part.Name + "' partition (" + part.SizeLabel() + ") on the board with " + part.Name + ".bin from the USB stick.\n\n" +
                    "What is on that partition now will be lost. Continue?",
                    "Write partition", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // Snapshots the profile and RAM, so edits in the panel during a sequence don't change
            // it. PtWaitLoad later rebuilds a step from these same values.
            _ptSeqProfile = PtProfile;
            _ptSeqRam = _ptRam.Text.Trim();
            _ptSeq = PartitionEngine.BuildCmds(part, _ptSeqProfile, _ptSeqRam, read);
            _ptSeqRead = read;
            _ptSeqPart = part;
            PtSendNext(0);
        }

        private void PtSendNext(int idx)
        {
            // Once past the last step, it only reports that the commands were sent. The board's
            // final result is left for the user to read in the terminal.
            if (idx >= _ptSeq.Length)
            {
                string verb = _ptSeqRead ? "READ" : "WRITE";
                PtStatus(verb + " " + _ptSeqPart!.Name + " sent. Watch the terminal for 'blocks " + (_ptSeqRead ? "read" : "written") + ": OK'.", _ptSeqRead ? Theme.Success : Theme.Warning);
                LogInfo("Partition " + verb + " " + _ptSeqPart.Name + " sent");
                return;
            }
            PtSend(_ptSeq[idx]);
            // Only terminal text after this mark is checked for confirmation of the step just
            // sent.
            _ptWaitMark = _term.TextLength;
            _ptSeqIdx = idx;
            // Only steps before the last one wait for confirmation. The last command goes out, and
            // the "sent" report follows 400 ms later without waiting.
            if (idx < _ptSeq.Length - 1)
            {
                // Timeout is 1800 ms per MiB, at least 4000, capped at 90 s for reads and 600 s
                // for writes. Example: 64 MiB gives 115200 ms, so a read is capped at 90000 and a
                // write waits 115200. Anything under 1 MiB counts as 1, and 1800 is raised to
                // 4000.
                double mb = Math.Max(1, _ptSeqPart!.SizeBytes / (1024.0 * 1024));
                int cap = _ptSeqRead ? 90000 : 600000;
                _ptTimeout = (int)Math.Min(cap, Math.Max(4000, mb * 1800));
                _ptWaited = 0;
                PtStatus("Transferring " + _ptSeqPart.SizeLabel() + "… waiting for the board (don't touch it).", Theme.Info);
                _ptTimer.Start();
            }
            else After(400, () => PtSendNext(idx + 1));
        }

        private void PtWaitTick()
        {
            _ptWaited += _ptTimer.Interval;
            // Clamped so a terminal that was cleared or shortened since the mark does not make
            // Substring throw.
            int cOff = Math.Min(_ptWaitMark, _term.TextLength);
            string seg = _term.Text.Substring(cOff);
            string low = seg.ToLowerInvariant();
            string cmd = _ptSeq[_ptSeqIdx];
            // A returned prompt counts as confirmation for every command type, even without its
            // success phrase.
            bool prompted = PtPromptReturned(seg);
            bool confirmed;

            // Step 0 of WRITE is the load-check: wait for `bytes read` on the
            // .bin file, not the command it echoes back.
            if (!_ptSeqRead && _ptSeqIdx == 0) { PtWaitLoad(low.Replace(cmd.ToLowerInvariant(), ""), prompted); return; }

            // The expected success phrase is chosen by the command's leading word.
            string c = cmd.ToLowerInvariant();
            if (c.StartsWith("fatload")) confirmed = low.Contains("bytes read") || prompted;
            else if (c.StartsWith("fatwrite")) confirmed = low.Contains("bytes written") || prompted;
            else if (c.StartsWith("mmc read")) confirmed = low.Contains("read: ok") || low.Contains("blocks read") || prompted;
            else if (c.StartsWith("mmc write")) confirmed = low.Contains("write: ok") || low.Contains("blocks written") || prompted;
            else confirmed = prompted;

            // After 1.5 s, the status is refreshed on the tick where _ptWaited % 1000 < 250, about
            // once a second. Example: 1500 % 1000 = 500 is skipped, and 2000 % 1000 = 0 updates
            // and shows "2s".
            if (!confirmed && _ptWaited >= 1500 && _ptWaited % 1000 < _ptTimer.Interval)
                PtStatus("Transferring " + _ptSeqPart!.SizeLabel() + "… " + (_ptWaited / 1000) + "s (don't touch the board).", Theme.Info);

            // A timeout also moves on to the next step, after 200 ms instead of the 300 ms used
            // when the step is confirmed.
            if (confirmed || _ptWaited >= _ptTimeout)
            {
                _ptTimer.Stop();
                int next = _ptSeqIdx + 1;
                After(confirmed ? 300 : 200, () => PtSendNext(next));
            }
        }

        /// <summary>Did the board put its prompt line back after the last echoed command?</summary>
        private bool PtPromptReturned(string sinceCmd)
        {
            // Only the last non-blank line is tested, so earlier prompts in the segment are
            // ignored.
            if (string.IsNullOrEmpty(sinceCmd)) return false;
            var lines = sinceCmd.Replace("\r", "").Split('\n');
            for (int k = lines.Length - 1; k >= 0; k--)
                if (lines[k].Trim().Length > 0) return SmartClone.Protocol.UartDetect.IsPrompt(lines[k]);
            return false;
        }

        /// <summary>Step 0 of a partition WRITE — wait for the board to confirm it
        /// loaded the .bin file, and check its size before anything is written to the
        /// partition. A smaller file is written only over its own length, after asking.</summary>
        private void PtWaitLoad(string txt, bool promptBack)
        {
            // Called every tick with lowercased text from which the echoed command has been
            // removed. Until success, an error, a bare prompt or the timeout, it returns with the
            // timer still running.
            string file = _ptSeqPart!.Name + ".bin";
            var m = PtBytesRead.Match(txt);
            if (!m.Success)
            {
                string? stop = null;
                foreach (var bad in PtLoadErrors)
                    if (txt.Contains(bad)) { stop = "the board reported an error loading " + file + " from USB"; break; }
                if (stop == null && promptBack) stop = "the board didn't confirm loading " + file + " (no 'bytes read' line)";
                if (stop == null && _ptWaited >= _ptTimeout) stop = "timed out waiting for " + file + " to load";
                if (stop == null) return;
                _ptTimer.Stop();
                PtWriteStopped(stop + ".");
                return;
            }
            _ptTimer.Stop();
            long got, want = _ptSeqPart!.SizeBytes;
            // NumberStyles.None accepts digits only. An unparsable count or 0 stops the write as
            // an empty file.
            if (!long.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out got) || got <= 0)
            { PtWriteStopped(file + " is empty."); return; }
            // A file larger than the partition stops the write before anything is written.
            if (got > want) { PtWriteStopped(file + " is " + got.ToString("N0") + " bytes but the partition is only " + want.ToString("N0") + " bytes — wrong file?"); return; }
            if (got < want)
            {
                if (MessageBox.Show(this,
                        file + " is smaller than the '" + _ptSeqPart!.Name + "' partition (" + got.ToString("N0") + " of " + want.ToString("N0") + " bytes).\n\n" +
                        "Only the file's data will be written — the rest of the partition is left as it is. Continue?",
                        "Write partition", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { PtWriteStopped("cancelled."); return; }
                // Length is in 512-byte blocks, rounded up. Example: got=1000 gives (1000+511)/512
                // = 2 blocks. Only step 1 of the sequence is replaced, rebuilt for this shortened
                // copy at the same Base.
                var head = new Partition { Index = _ptSeqPart.Index, Name = _ptSeqPart.Name, Base = _ptSeqPart.Base, Length = (got + 511) / 512 };
                _ptSeq[1] = PartitionEngine.BuildCmds(head, _ptSeqProfile!, _ptSeqRam, false)[1];
            }
            // Reached when the sizes match or after the user accepts the shorter write.
            int next = _ptSeqIdx + 1;
            After(400, () => PtSendNext(next));
        }

        private void PtWriteStopped(string why)
        {
            // Every caller runs before step 1 is sent, which is why the message says nothing was
            // written.
            PtStatus("WRITE " + _ptSeqPart!.Name + " stopped: " + why + " Nothing was written to the board.", Theme.Error);
            LogWarn("Partition WRITE " + _ptSeqPart.Name + " stopped: " + why);
        }

        // ------------------------------ premium gating ------------------------------

        private static bool IsPremiumPage(string key)
        {
            // Each PremiumPages entry holds the page key in [0] and, in [1], the text handed to
            // BuildLockCard.
            foreach (var p in PremiumPages) if (p[0] == key) return true;
            return false;
        }

        private static bool IsLocked(string key) => !Register.IsPremium && IsPremiumPage(key);

        private bool OpenTool(string key)
        {
            // The page is shown even when it is locked. The return value tells the caller whether
            // the tool may be used.
            ShowPage(key);
            return !IsLocked(key);
        }

        private void ApplyPremiumLocks()
        {
            // Does nothing once registered as premium. Pages missing from _pages are skipped.
            if (Register.IsPremium) return;
            foreach (var p in PremiumPages)
            {
                if (!_pages.TryGetValue(p[0], out var pg)) continue;
                var cover = BuildLockCard(p[1]);
                cover.Bounds = new Rectangle(Point.Empty, pg.ClientSize);
                // Keeps the cover the same size as the page, and BringToFront keeps it above the
                // page's own controls.
                pg.Resize += (_, _) => cover.Size = pg.ClientSize;
                pg.Controls.Add(cover);
                cover.BringToFront();
            }
        }
    }
}
