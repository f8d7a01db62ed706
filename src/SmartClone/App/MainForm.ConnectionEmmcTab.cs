/*
 * Connects to and disconnects from the USB programmer tool, reacts to Windows device-change
 * messages, guards form closing, and builds and drives the eMMC programmer tab. Connection work
 * runs on a worker task, and its result is handed back through Ui so that all control updates
 * happen in the continuation. The flags _connecting, _disconnecting and _emBusy block re-entry
 * while a worker is running. EmDetect stores the probe result in _emInfo, DoDisconnect clears it,
 * and EmSync enables READ, WRITE and VERIFY only while _emInfo is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SmartClone.Protocol;

namespace SmartClone.App {
    public partial class MainForm : Form {

        /// <summary>
        /// A null port means pick one automatically. Silent attempts come from background scans and
        /// do not log or show dialogs.
        /// </summary>
        void DoConnect(string port, bool silent) {
            if (_connecting || _prog.Connected) return;
            _connecting = true;
            // The remembered port is read here, before Task.Run, so the worker compares against a
            // value captured on the UI thread.
            string last = _settings.Get("last_port", "");
            _btnConnect.Enabled = false;
            // In silent mode a label that already shows DISCONNECTED is left alone, so background
            // scans do not flicker the status.
            if (!silent || _connLbl.Text != "DISCONNECTED") SetConnState("CONNECTING…", Theme.Warning, "busy");
            if (!silent) LogInfo("Connecting…");
            Task.Run(() => {
                string target = port;
                if (target == null) {
                    var ports = CdcProgrammer.GetPorts();
                    // Ports are tried in this order: the remembered port, then the first STM
                    // entry, then the first port at all. For example, with COM3 (not STM), COM5
                    // (STM) and a remembered COM7 that is absent, COM5 is chosen.
                    foreach (var e in ports) if (e.Port == last) { target = e.Port; break; }      // fast: last
                    if (target == null) foreach (var e in ports) if (e.IsStm) { target = e.Port; break; }  // STM32
                    if (target == null && ports.Count > 0) target = ports[0].Port;                 // fallback
                }
                // A null err counts as success further down. A missing target becomes an error
                // without calling Connect.
                string err = target != null ? _prog.Connect(target) : "Smart Clone not found. Check the USB cable.";
                // Both values are packed into one array so the continuation gets the chosen port
                // and the outcome together.
                return new string[] { target, err };
            }).ContinueWith(t => Ui(() => {
                _connecting = false; _btnConnect.Enabled = true;
                // A faulted task has no Result, so the code falls back to the requested port,
                // which may be null.
                string target = t.IsFaulted ? port : t.Result[0];
                string err = t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result[1];
                if (err == null) {
                    _manualDisconnect = false;
                    // The working port is saved so the next automatic pick tries it first.
                    _settings.Set("last_port", target);
                    // Empty device fields get fallbacks, and the serial part is dropped when it is
                    // empty. For example, an empty name, version "1.2" and empty serial give
                    // "Device  •  fw v1.2".
                    string info = (_prog.DevName.Length > 0 ? _prog.DevName : "Device")
                        + "  •  fw v" + (_prog.DevVersion.Length > 0 ? _prog.DevVersion : "?")
                        + (_prog.DevSerial.Length > 0 ? "  •  S/N " + _prog.DevSerial : "");
                    SetConnState("CONNECTED", Theme.Success, "on"); _devLbl.Text = info; _devLbl.ForeColor = Theme.SuccessHov;
                    _btnConnect.Text = "DISCONNECT"; _btnConnect.Kind = "error";
                    LogOk("Connected: " + info);
                    Sounds.Play("connect");
                    IcOnConnectionChanged();
                    IrSyncButtons();
                    EmSync();
                    CheckLicence();
                    // Auto-detect runs only if the setting is on (default true), the IC page is
                    // showing, and that feature is not locked.
                    if (_settings.GetBool("auto_detect", true) && _tabs.SelectedTab == _icPage && !IsLocked("IC PROGRAMMING")) IcDetect();
                } else {
                    // Only silent failures on a port other than the remembered one are
                    // blacklisted, so the remembered port stays eligible for later scans.
                    if (target != null && silent && !string.Equals(target, _settings.Get("last_port", ""), StringComparison.OrdinalIgnoreCase))
                        _badPorts.Add(target);   // not the tool — don't keep retrying this port silently
                    // This follows the same rule as the CONNECTING label, so a quiet DISCONNECTED
                    // state is not overwritten by background failures.
                    if (_connLbl.Text != "DISCONNECTED") SetConnState("SEARCHING…", Theme.Warning, "err");
                    // Only a user-started attempt logs the error and shows a dialog.
                    if (!silent) { LogErr("Connect failed: " + err); MessageBox.Show(this, err, "Connection failed", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            }));
        }

        // ---------------- Connection ----------------
        void DoDisconnect(bool userAsked) {
            if (_disconnecting) return;
            // Returns when there is nothing to close: no link, no open UART and no IR capture.
            if (!_prog.Connected && !_uartOpen && !_irRunning) return;
            _disconnecting = true;
            // The UART session is closed and its recording ended before the link goes down. The
            // reason text differs depending on whether the user asked.
            if (_uartOpen) {
                _uartOpen = false; _uartHold = false;
                UartClosedUi(userAsked ? "\n[ Device UART stopped ]\n" : "\n[ Tool disconnected ]\n", Theme.Warning);
                UartEndRecording(userAsked ? "tool_disconnected" : "tool_unplugged", true);
            }
            if (_irRunning) IrStopCapture();
            // Clearing _emInfo makes the next EmSync disable the eMMC READ, WRITE and VERIFY
            // buttons.
            _emInfo = null;
            _btnConnect.Enabled = false;
            // The UI shows DISCONNECTED at once, while the actual Disconnect runs on a worker. The
            // continuation sets the same state again.
            SetConnState("DISCONNECTED", Theme.Error, "err"); _devLbl.Text = "";
            // ContinueWith runs whether or not Disconnect threw, so _disconnecting and the button
            // are always reset.
            Task.Run(() => { _prog.Disconnect(); }).ContinueWith(t => Ui(() => {
                _disconnecting = false; _btnConnect.Enabled = true;
                _btnConnect.Text = "CONNECT"; _btnConnect.Kind = "success";
                SetConnState("DISCONNECTED", Theme.Error, "err"); _devLbl.Text = "";
                if (userAsked) LogInfo("Disconnected"); else LogWarn("Tool disconnected");
                Sounds.Play("disconnect");
                IcOnConnectionChanged();
                IrSyncButtons();
                EmSync();
                // A disconnect the user did not ask for restarts the search for the tool.
                if (!userAsked) AutoScan();   // keep looking for the tool
            }));
        }

        // ---------------- Device presence: Windows USB events ----------------
        const int WM_DEVICECHANGE = 0x0219;
        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_DEVICECHANGE) {
                // Windows reports several of these per plug event — react at most once per 800 ms.
                int now = Environment.TickCount;
                // Subtracting ints keeps the interval correct when TickCount wraps. For example,
                // with _lastUsbNote 1000 and now 1500 the gap is 500, so this message is ignored.
                if (now - _lastUsbNote >= 800) {
                    _lastUsbNote = now;
                    BeginInvokeSafe(AutoScan);
                }
            }
            // The base handler always runs, so the throttling never swallows the message.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Closing has two vetoes, the busy confirmation and HxCanExit. Teardown starts only after
        /// both have passed.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e) {
            bool busy = _opRunning || _fwRunning || _emBusy || _bsBusy || _nfBusy || _ecBusy;
            if (busy) {
                if (MessageBox.Show(this, "An operation is still running. Close anyway?", "EDIO Repair Hub",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { e.Cancel = true; return; }
            }
            if (!HxCanExit()) { e.Cancel = true; return; }
            // A running operation is cancelled only once the user has confirmed closing.
            if (busy) _prog.Cancel();
            if (_uartOpen) { _uartOpen = false; _uartHold = false; }
            // The recording is ended even when no UART session is open.
            UartEndRecording("app_exit", false);
            if (_irRunning) _irRunning = false;
            _scanTimer.Stop();
            // Errors from Disconnect are ignored so they cannot stop the form from closing.
            try { _prog.Disconnect(); } catch { }
            // Skipped when _replacingForTheme is set.
            if (!_replacingForTheme) SimTracker.EndNow(5000);     // flush this session's simulation time
        }

        // ---------------- eMMC programmer ----------------

        void BuildEmmcTab() {
            // The page has a fixed 490-wide control column on the left and a log card that fills
            // the rest.
            _emPage = MakePage("EMMC");
            _tabs.Add(_emPage);

            var left = new Card("eMMC PROGRAMMER", "▤", Theme.AccentHov, 10) { Dock = DockStyle.Left, Width = 490 };
            var col = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Surface };
            left.Body.Controls.Add(col);

            col.Controls.Add(Section("CHIP"));
            _emDetect = MakeButton("DETECT / INFO", "info", 440); _emDetect.Click += (s, e) => EmDetect(); col.Controls.Add(_emDetect);
            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(4, 4, 4, 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            _emStatus = Val("not detected", Theme.Dim); _emMfg = Val("—"); _emCap = Val("—"); _emBoot = Val("—"); _emRpmb = Val("—"); _emCid = Val("—");
            string[] gl = { "Status", "Maker", "Capacity", "Boot part", "RPMB", "CID" };
            Label[] gv = { _emStatus, _emMfg, _emCap, _emBoot, _emRpmb, _emCid };
            // Captions go in column 0 and value labels in column 1 on the same row, so gl and gv
            // must keep the same length and order.
            for (int i = 0; i < gl.Length; i++) {
                grid.Controls.Add(new Label { Text = gl[i], AutoSize = true, ForeColor = Theme.Dim, Margin = new Padding(0, 3, 0, 3) }, 0, i);
                grid.Controls.Add(gv[i], 1, i);
            }
            col.Controls.Add(grid);
            _emHealth = new Label { Text = "Health: —", AutoSize = true, Font = Theme.UIBold, ForeColor = Theme.Dim, Margin = new Padding(4, 4, 4, 0) };
            col.Controls.Add(_emHealth);

            col.Controls.Add(Section("REGION"));
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            _emPart = new ComboBox { Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Overlay, ForeColor = Theme.Fg, FlatStyle = FlatStyle.Flat, Margin = new Padding(4, 6, 4, 4) };
            // The item order matters: EmPartId maps these indexes to partition numbers.
            _emPart.Items.AddRange(new object[] { "BOOT1", "BOOT2", "USER" }); _emPart.SelectedIndex = 0;
            _emPart.SelectedIndexChanged += (s, e) => EmSyncRegion();
            // The start field takes a decimal or 0x-prefixed LBA (see EmStartLba). The MB field
            // defaults to 4.
            _emStart = new TextBox { Width = 80, Text = "0", BackColor = Theme.Field, ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(4, 7, 4, 4) };
            _emMb = new TextBox { Width = 60, Text = "4", BackColor = Theme.Field, ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(4, 7, 4, 4) };
            _emWidth = new ComboBox { Width = 66, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Overlay, ForeColor = Theme.Fg, FlatStyle = FlatStyle.Flat, Margin = new Padding(4, 6, 4, 4) };
            _emWidth.Items.AddRange(new object[] { "1-bit", "4-bit" }); _emWidth.SelectedIndex = 1;
            row.Controls.AddRange(new Control[] { _emPart, new Label { Text = "start", AutoSize = true, ForeColor = Theme.Dim, Margin = new Padding(4, 11, 0, 0) }, _emStart,
                new Label { Text = "MB", AutoSize = true, ForeColor = Theme.Dim, Margin = new Padding(4, 11, 0, 0) }, _emMb, _emWidth });
            col.Controls.Add(row);
            _emFull = MakeButton("FULL CHIP (USER, whole size)", "ghost", 440); _emFull.Click += (s, e) => EmFullChip(); col.Controls.Add(_emFull);

            col.Controls.Add(Section("FILE (for WRITE / VERIFY)"));
            _emBrowse = MakeButton("BROWSE…", Theme.Border, 120); _emBrowse.Click += (s, e) => EmBrowse();
            _emFileLbl = new Label { Text = "no file", AutoSize = true, ForeColor = Theme.Dim, MaximumSize = new Size(400, 0), Margin = new Padding(4, 2, 4, 2) };
            col.Controls.Add(_emBrowse); col.Controls.Add(_emFileLbl);

            col.Controls.Add(Section("OPERATIONS"));
            var ops = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
            _emRead = MakeButton("READ → file", "success", 216); _emWrite = MakeButton("WRITE + VERIFY", "warning", 216);
            _emVerify = MakeButton("VERIFY", "info", 216); _emCancel = MakeButton("CANCEL", "ghost", 216);
            _emRead.Click += (s, e) => EmRead(); _emWrite.Click += (s, e) => EmWrite(); _emVerify.Click += (s, e) => EmVerify();
            // CANCEL only signals the programmer. _emBusy is cleared by the running operation's
            // own continuation.
            _emCancel.Click += (s, e) => { _prog.Cancel(); EmLog("Cancelling…", Theme.Warning); };
            ops.Controls.Add(_emRead, 0, 0); ops.Controls.Add(_emWrite, 1, 0); ops.Controls.Add(_emVerify, 0, 1); ops.Controls.Add(_emCancel, 1, 1);
            col.Controls.Add(ops);
            col.Controls.Add(new Label { Text = "⚠ Test on a scrap eMMC first. A wrong write can brick the board.\nBit-bang is slow: boot partitions take minutes, full USER takes hours.", AutoSize = true, ForeColor = Theme.Warning, MaximumSize = new Size(440, 0), Margin = new Padding(4, 6, 4, 4) });

            // Right side — log + progress
            var logCard = new Card("eMMC LOG", "❐", Theme.AccentHov) { Dock = DockStyle.Fill };
            _emLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Theme.LogBg, ForeColor = Theme.Fg, Font = Theme.MonoSm, BorderStyle = BorderStyle.None };
            var barWrap = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Theme.Overlay, Padding = new Padding(10, 8, 10, 0) };
            _emBar = new FlatBar { Dock = DockStyle.Top, Height = 8, Fill = Theme.Accent };
            _emBarLbl = new Label { Dock = DockStyle.Fill, Text = "Ready", ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft };
            // WinForms docks the last-added control first, so the bar takes the top strip and the
            // label fills what is left. The page at the end of this method uses the same rule.
            barWrap.Controls.Add(_emBarLbl); barWrap.Controls.Add(_emBar);
            var logHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.LogBg, Padding = new Padding(8, 4, 0, 4) };
            logHost.Controls.Add(_emLog);
            logCard.Body.Controls.Add(logHost);
            logCard.Body.Controls.Add(barWrap);

            _emPage.Controls.Add(logCard);
            _emPage.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 10, BackColor = Theme.Bg });
            _emPage.Controls.Add(left);
            // The first sync leaves READ, WRITE and VERIFY disabled until a detect succeeds.
            EmSync();
        }

        /// <summary>
        /// Colour defaults to Theme.Fg. A 300 px maximum width makes long values such as the CID
        /// wrap instead of widening the grid.
        /// </summary>
        static Label Val(string t, Color? c = null) { var l = new Label { Text = t, AutoSize = true }; l.ForeColor = c ?? Theme.Fg; l.Margin = new Padding(0, 3, 0, 3); l.MaximumSize = new Size(300, 0); return l; }

        /// <summary>
        /// The caret is moved to the end and the colour set before appending, so only the new
        /// timestamped line gets that colour.
        /// </summary>
        void EmLog(string m, Color c) {
            _emLog.SelectionStart = _emLog.TextLength; _emLog.SelectionColor = c;
            _emLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + m + "\n"); _emLog.ScrollToCaret();
        }

        void EmSync() {
            bool ok = !_emBusy && _prog.Connected && !_uartOpen && !_opRunning;
            // Operations also need _emInfo, so a connected tool without a successful detect still
            // cannot READ, WRITE or VERIFY.
            _emDetect.Enabled = ok; _emRead.Enabled = _emWrite.Enabled = _emVerify.Enabled = ok && _emInfo != null;
            // CANCEL is enabled only while an eMMC task runs.
            _emCancel.Enabled = _emBusy;
        }

        /// <summary>
        /// Checks run in order and log only the first failing reason.
        /// </summary>
        bool EmGuard() {
            if (!_prog.Connected) { EmLog("Not connected", Theme.Warning); return false; }
            if (_emBusy) { EmLog("eMMC busy — wait or press CANCEL", Theme.Warning); return false; }
            if (_uartOpen || _opRunning) { EmLog("Close UART / wait for the running operation first", Theme.Warning); return false; }
            return true;
        }

        /// <summary>
        /// Maps BOOT1 (index 0) to 1, BOOT2 (index 1) to 2 and USER (index 2) to 0. Any other
        /// index, including -1, gives 1.
        /// </summary>
        int EmPartId() => _emPart.SelectedIndex == 2 ? 0 : (_emPart.SelectedIndex == 1 ? 2 : 1);
        /// <summary>
        /// Falls back to "BOOT1" when nothing is selected.
        /// </summary>
        string EmPartName() => (_emPart.SelectedItem as string) ?? "BOOT1";

        /// <summary>
        /// A 0x prefix is parsed as hex, so "0x800" gives 2048. Any parse failure quietly gives LBA
        /// 0.
        /// </summary>
        long EmStartLba() {
            string t = _emStart.Text.Trim();
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) { try { return Convert.ToInt64(t.Substring(2), 16); } catch { return 0; } }
            return long.TryParse(t, out long v) ? v : 0;
        }

        long EmBlocks() {
            // The MB value may be fractional and is parsed with the current culture's decimal
            // separator. It is converted to 512-byte blocks and truncated, so "4" gives 8192 and
            // "0.3" gives 614. Unparsable text gives 0.
            if (!double.TryParse(_emMb.Text.Trim(), out double mb)) return 0;
            return (long)(mb * 1024.0 * 1024.0 / 512.0);
        }

        /// <summary>
        /// Nothing happens before a detect. If the chosen partition has a zero size, the fields are
        /// left as they are.
        /// </summary>
        void EmSyncRegion() {
            if (_emInfo == null) return;
            string n = EmPartName();
            if ((n == "BOOT1" || n == "BOOT2") && _emInfo.BootKb > 0) {
                // Adding 1023 before dividing by 1024 turns a partial megabyte into a whole one.
                // For example, 1500 KB gives 2 MB.
                _emStart.Text = "0"; _emMb.Text = ((_emInfo.BootKb + 1023) / 1024).ToString();
            } else if (n == "USER" && _emInfo.SizeBytes > 0) {
                // The USER size is truncated to whole MB.
                _emStart.Text = "0"; _emMb.Text = (_emInfo.SizeBytes / (1024 * 1024)).ToString();
            }
        }

        void EmFullChip() {
            if (_emInfo == null || _emInfo.SizeBytes == 0) { EmLog("Press DETECT / INFO first", Theme.Warning); return; }
            // Setting the index fires SelectedIndexChanged only if it changes. The explicit
            // EmSyncRegion covers the case where USER was already selected.
            _emPart.SelectedIndex = 2; EmSyncRegion();
            EmLog("Full-chip selected: USER, " + ChipDb.FmtSize(_emInfo.SizeBytes) + " (" + _emInfo.Sectors.ToString("N0") + " sectors). Press READ to dump.", Theme.Info);
        }

        /// <summary>
        /// _emFile changes only when the dialog returns OK. The size shown is read once, at
        /// selection time.
        /// </summary>
        void EmBrowse() {
            using (var d = new OpenFileDialog()) {
                d.Title = "Choose file for WRITE / VERIFY"; d.Filter = "Binary (*.bin)|*.bin|All files (*.*)|*.*"; d.InitialDirectory = _settings.SaveDir;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                _emFile = d.FileName;
                long len = new FileInfo(_emFile).Length;
                _emFileLbl.Text = Path.GetFileName(_emFile) + "  (" + ChipDb.FmtSize(len) + ")"; _emFileLbl.ForeColor = Theme.Fg;
                EmLog("File selected: " + Path.GetFileName(_emFile) + " (" + ChipDb.FmtSize(len) + ")", Theme.Info);
            }
        }

        void EmDetect() {
            if (!EmGuard()) return;
            _emBusy = true; EmSync(); _emBarLbl.Text = "Reading eMMC info…";
            EmLog("DETECT: probing eMMC on SPI3…", Theme.Info);
            // The full info is read only when the probe reports support and a present card. The
            // two results travel back in one object array.
            Task.Run(() => { var p = _prog.EmmcProbeCard(); CdcProgrammer.EmmcInfo i = null; if (p.Supported == true && p.Present) i = _prog.EmmcGetInfo(); return new object[] { p, i }; }).ContinueWith(t => Ui(() => {
                _emBusy = false; _emBarLbl.Text = "Ready";
                // A dead link is checked before the fault result, so a pulled cable goes to
                // DropIfLinkDead instead of an error label.
                if (!_prog.LinkAlive) { DropIfLinkDead(); EmSync(); return; }     // cable/power pulled mid-detect
                if (t.IsFaulted) { _emStatus.Text = "Error: " + t.Exception.GetBaseException().Message; _emStatus.ForeColor = Theme.Error; }
                else {
                    var (p, info) = ((CdcProgrammer.EmmcProbe)t.Result[0], (CdcProgrammer.EmmcInfo)t.Result[1]);
                    // Supported has three states: null means no reply, false means the firmware
                    // lacks the commands, and true goes on to the presence check.
                    if (p.Supported == null) { _emStatus.Text = "Tool not answering"; _emStatus.ForeColor = Theme.Error; EmLog("No reply — put the tool in CDC / PC-link mode.", Theme.Warning); }
                    else if (p.Supported == false) { _emStatus.Text = "Firmware has no eMMC support"; _emStatus.ForeColor = Theme.Error; EmLog("Firmware lacks eMMC commands — flash the new firmware.", Theme.Error); }
                    else if (!p.Present || info == null) { _emStatus.Text = "No eMMC / read failed"; _emStatus.ForeColor = Theme.Error; EmLog("No eMMC answered — check wiring, 10k pull-up, VCCQ 1.8V.", Theme.Warning); }
                    else {
                        // _emInfo is assigned only here, so a failed detect leaves any earlier
                        // value in place.
                        _emInfo = info;
                        _emStatus.Text = "eMMC detected"; _emStatus.ForeColor = Theme.Success;
                        _emMfg.Text = info.Mfg + " (0x" + info.Mid.ToString("X2") + ")";
                        _emCap.Text = ChipDb.FmtSize(info.SizeBytes);
                        _emBoot.Text = info.BootKb > 0 ? ChipDb.FmtSize(info.BootKb * 1024) : "none";
                        _emRpmb.Text = info.RpmbKb > 0 ? ChipDb.FmtSize(info.RpmbKb * 1024) + " (key)" : "none";
                        _emCid.Text = info.CidHex;
                        // JEDEC life estimation: 0x01=0–10% … 0x0A=90–100%, 0x0B=over. PRE_EOL 3=urgent.
                        int dev = Math.Max(info.LifeA, info.LifeB);
                        // A value of 9 or more means at least 80–90% of life used, and PreEol 3
                        // forces WORN regardless of the estimates.
                        if (info.PreEol == 3 || dev >= 9) { _emHealth.Text = "Health: ⚠ WORN — replace soon"; _emHealth.ForeColor = Theme.Error; }
                        else if (info.PreEol == 2 || dev >= 6) { _emHealth.Text = "Health: ◑ Aging"; _emHealth.ForeColor = Theme.Warning; }
                        else if (dev == 0) { _emHealth.Text = "Health: not reported"; _emHealth.ForeColor = Theme.Dim; }
                        else { _emHealth.Text = "Health: ✔ Good"; _emHealth.ForeColor = Theme.Success; }
                        EmLog("eMMC " + ChipDb.FmtSize(info.SizeBytes) + " · " + info.Mfg + " · life " + LifeText(dev) + " · EOL " + EolText(info.PreEol), Theme.Success);
                        // Fills start and size for the partition currently selected, using the new
                        // info.
                        EmSyncRegion();
                    }
                }
                // Runs on every path after the link check, so the buttons come back after both
                // success and failure.
                EmSync();
            }));
        }

        /// <summary>
        /// For example, 4 gives "30-40% used", 11 gives "EXCEEDED (&gt;100%)" and 0 gives "n/a".
        /// </summary>
        static string LifeText(int v) => v == 11 ? "EXCEEDED (>100%)" : (v == 0 ? "n/a" : ((v - 1) * 10) + "-" + (v * 10) + "% used");
        /// <summary>
        /// Any value other than 1, 2 or 3, including 0, gives "unknown".
        /// </summary>
        static string EolText(int v) => v == 3 ? "URGENT (90%)" : (v == 2 ? "WARNING (80%)" : (v == 1 ? "Normal" : "unknown"));
    }
}
