/*
 * Runs two sections of the main form. The vbmeta rescue panel drives a board sitting at its U-Boot
 * console over UART: VbmReadVersion fetches and decodes the boot_a header, VbmChoose records a
 * file and checks its magic, and VbmFlash uploads that file with loady, writes it with store
 * write, sets the active slot and resets. Both long operations set _vbmBusy and _uartXferBusy
 * before starting a background task and clear them in its finally block, and they route every
 * label update through Ui. The WebOS studio tab builds its toolbar, tab strip, four pages and log,
 * resolves the squashfs tool paths, loads board profiles and fills the logo gallery.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SmartClone.Protocol;

namespace SmartClone.App
{
    public partial class MainForm : Form
    {
        // ---------------- vbmeta rescue ------------------------
        Panel BuildVbmetaPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Visible = false };

            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = Theme.Surface };
            // Every child in this column is capped at 252 pixels wide, matching the button widths,
            // so long texts wrap inside the panel.
            flow.Controls.Add(new Label { Text = "Revive a boot-looping TV whose vbmeta was wiped. Break into U-Boot first. The vbmeta must match the board's firmware version.",
                AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Dim, Font = Theme.F("Segoe UI", 8.5f), Margin = new Padding(0, 0, 0, 6) });

            var readBtn = MakeButton("1 · READ BOARD VERSION", Theme.Info, 252); readBtn.Height = 28;
            readBtn.Click += (s, e) => VbmReadVersion();
            flow.Controls.Add(readBtn);
            // VbmReadVersion later rewrites this label's text. The board version is only shown
            // here; VbmFlash never compares it with the chosen file.
            _vbmVer = new Label { Text = "board version:  not read yet", AutoSize = true, MaximumSize = new Size(252, 0),
                ForeColor = Theme.Accent, Font = Theme.Small, Margin = new Padding(0, 4, 0, 2) };
            flow.Controls.Add(_vbmVer);

            var chooseBtn = MakeButton("2 · CHOOSE vbmeta FILE…", Theme.Info, 252); chooseBtn.Height = 28;
            chooseBtn.Margin = new Padding(0, 6, 0, 0);
            chooseBtn.Click += (s, e) => VbmChoose();
            flow.Controls.Add(chooseBtn);
            _vbmFile = new Label { Text = "file:  none selected", AutoSize = true, MaximumSize = new Size(252, 0),
                ForeColor = Theme.Dim, Font = Theme.Small, Margin = new Padding(0, 4, 0, 2) };
            flow.Controls.Add(_vbmFile);

            // slot pickers
            var slotRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
            slotRow.Controls.Add(new Label { Text = "Slot", AutoSize = true, ForeColor = Theme.Dim, Font = Theme.Small, Margin = new Padding(0, 6, 6, 0) });
            _vbmSlot = new ComboBox { Width = 70, DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Theme.Field, ForeColor = Theme.Fg, FlatStyle = FlatStyle.Flat };
            // The list holds only "a" and "b", and index 0 is preselected, so VbmFlash normally
            // finds a string here. It still falls back to "a".
            _vbmSlot.Items.AddRange(new object[] { "a", "b" }); _vbmSlot.SelectedIndex = 0;
            slotRow.Controls.Add(_vbmSlot);
            flow.Controls.Add(slotRow);

            // When checked, VbmFlash also writes the slot that is not selected in the combo, not
            // literally slot B.
            _vbmAlsoB = Themed.Check("Also write the other slot", false);
            _vbmAlsoB.Margin = new Padding(0, 4, 0, 0);
            new ToolTip().SetToolTip(_vbmAlsoB, "Write the same vbmeta to both vbmeta_a and vbmeta_b");
            flow.Controls.Add(_vbmAlsoB);

            var flashBtn = MakeButton("3 · FLASH vbmeta + FIX", Theme.Success, 252); flashBtn.Height = 32;
            flashBtn.Margin = new Padding(0, 8, 0, 0);
            flashBtn.Click += (s, e) => VbmFlash();
            flow.Controls.Add(flashBtn);

            _vbmStatus = new Label { Text = "Break into U-Boot, then: 1 Read version → 2 Choose file → 3 Flash.",
                AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Dim, Margin = new Padding(0, 10, 0, 0) };
            flow.Controls.Add(_vbmStatus);
            flow.Controls.Add(new Label { Text = "Pushes ~2 MB over the UART cable (YMODEM), writes vbmeta, sets the slot active and resets. Wrong version → \"Hash does not match\" (pick the right file). Commands are hidden.",
                AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Muted, Font = Theme.Small, Margin = new Padding(0, 6, 0, 0) });

            panel.Controls.Add(flow);
            return panel;
        }

        void VbmStatus(string t, Color c)
        {
            // Background tasks call this, so the update is marshalled through Ui. The null check
            // covers calls made before BuildVbmetaPanel has created the label.
            Ui(() => { if (_vbmStatus != null) { _vbmStatus.Text = t; _vbmStatus.ForeColor = c; } });
        }

        bool VbmReadyGuard()
        {
            // The order of the checks sets which hint the user sees: a closed port is reported
            // before a board that is not at the console.
            if (!_uartOpen) { VbmStatus("Open UART first.", Theme.Warning); return false; }
            if (!_uartConsole) { VbmStatus("Board must be at the U-Boot console — break in first.", Theme.Warning); return false; }
            return true;
        }

        /// <summary>Reads the os_version from boot_a's image header and shows it.</summary>
        void VbmReadVersion()
        {
            // A second click while a read or flash is running is silently ignored because _vbmBusy
            // is still set.
            if (!VbmReadyGuard() || _vbmBusy) return;
            VbmStatus("Reading board version…", Theme.Info);
            // _uartXferBusy stays set for the whole transfer and is cleared in the finally block,
            // even when the read throws.
            _vbmBusy = true; _uartXferBusy = true;
            Task.Run(() =>
            {
                try
                {
                    var xfer = new UartXfer(_prog);
                    // Asks for 0x30 (48) bytes, exactly the minimum DecodeOsVersion needs to reach
                    // the os_version field at offset 44 in older headers.
                    byte[] hdr = xfer.ReadPartition("store read boot_a 0x1080000 0 0x30", LgRam, 0x30);
                    string ver = DecodeOsVersion(hdr);
                    // The labels are touched only inside Ui, because this lambda runs on a
                    // thread-pool thread.
                    Ui(() =>
                    {
                        // A null result means the header was short or lacked the ANDROID! magic,
                        // for example when the console did not return the bytes.
                        if (ver == null)
                        {
                            _vbmVer.Text = "board version:  couldn't read boot_a";
                            VbmStatus("Couldn't read — is the board at the U-Boot prompt?", Theme.Warning);
                            return;
                        }
                        _vbmVer.Text = "board version:  " + ver;
                        VbmStatus("Now pick the vbmeta that matches this version, then Flash.", Theme.Success);
                    });
                }
                catch (Exception ex) { VbmStatus("Read failed: " + ex.GetBaseException().Message, Theme.Error); }
                finally { _uartXferBusy = false; _vbmBusy = false; }
            });
        }

        /// <summary>Boot image header os_version → "Android 13.0.0   (patch 2024-05)". Returns null if the
        /// header is too short or the "ANDROID!" magic is missing.</summary>
        static string DecodeOsVersion(byte[] h)
        {
            // 48 bytes are enough for either layout: header_version sits at 40..43 and the older
            // os_version at 44..47.
            if (h == null || h.Length < 48) return null;
            // "ANDROID!" header magic must be present
            if (h[0] != 'A' || h[1] != 'N' || h[2] != 'D' || h[3] != 'R' || h[4] != 'O' || h[5] != 'I' || h[6] != 'D' || h[7] != '!')
                return null;

            // header_version @40: v3/v4 headers keep os_version at +16, older ones at +44
            uint versionNum = BitConverter.ToUInt32(h, 40);
            // In v3/v4 headers, offset 16 holds os_version after magic, kernel_size and
            // ramdisk_size. In v0–v2 it sits after header_version at 44.
            uint val = (versionNum == 3 || versionNum == 4) ? BitConverter.ToUInt32(h, 16) : BitConverter.ToUInt32(h, 44);
            // os_version packs three 7-bit version numbers, a 7-bit year offset and a 4-bit month.
            // For example, 0x1A000185 gives major 13, minor 0, patch 0, year 24+2000 and month 5.
            int major = (int)((val >> 25) & 0x7F);
            int minor = (int)((val >> 18) & 0x7F);
            int patch = (int)((val >> 11) & 0x7F);
            int year = ((int)((val >> 4) & 0x7F)) + 2000;
            int spl = (int)(val & 0xF);
            // When the major field is 0 and the year field is 0, the field is treated as unset
            // rather than reported as "Android 0".
            if (major == 0 && year == 2000) return "unknown (os_version not set)";

            // Minor and patch are shown only if either is non-zero. Tracing 0x1A000185 gives
            // "Android 13", and 0x1A040185 gives "Android 13.1.0".
            string s = "Android " + major + (minor == 0 && patch == 0 ? "" : "." + minor + "." + patch);
            // The patch date is appended only for a month from 1 to 12. The traced value becomes
            // "Android 13   (patch 2024-05)".
            if (spl >= 1 && spl <= 12) s += "   (patch " + year + "-" + spl.ToString("00") + ")";
            return s;
        }

        void VbmChoose()
        {
            using (var dlg = new OpenFileDialog { Filter = "vbmeta image (*.img;*.bin)|*.img;*.bin|All files (*.*)|*.*", Title = "Choose the matching vbmeta image" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The path is stored as soon as the dialog returns OK, even if the checks below
                // fail. VbmFlash re-reads and re-checks the file.
                _vbmPath = dlg.FileName;
                string magic = "";
                // A file shorter than 4 bytes leaves zeros in m and is flagged as not AVB0. An I/O
                // error is swallowed, so the file is then shown without a warning.
                try { using (var fs = File.OpenRead(_vbmPath)) { var m = new byte[4]; fs.Read(m, 0, 4); if (m[0] != 'A' || m[1] != 'V' || m[2] != 'B' || m[3] != '0') magic = "   ⚠ not AVB0"; } } catch { }
                // If the size cannot be read, it is shown as 0 KB. The KB figure uses integer
                // division, so 2,097,152 bytes shows as 2048 KB.
                long len = 0; try { len = new FileInfo(_vbmPath).Length; } catch { }
                _vbmFile.Text = "file:  " + Path.GetFileName(_vbmPath) + "  (" + (len / 1024) + " KB)" + magic;
                _vbmFile.ForeColor = magic.Length > 0 ? Theme.Warning : Theme.Accent;
            }
        }

        void VbmFlash()
        {
            // The same guards as the read apply, so a flash cannot start while a read or another
            // flash is still running.
            if (!VbmReadyGuard() || _vbmBusy) return;
            if (string.IsNullOrEmpty(_vbmPath)) { VbmStatus("Choose a vbmeta file first (step 2).", Theme.Warning); return; }
            byte[] data;
            try { data = File.ReadAllBytes(_vbmPath); } catch (Exception ex) { VbmStatus("Can't read file: " + ex.GetBaseException().Message, Theme.Error); return; }
            // Anything under 0x100 (256) bytes is rejected outright. A missing AVB0 magic only
            // asks for confirmation, defaulting to No.
            if (data.Length < 0x100) { VbmStatus("File too small to be a vbmeta image.", Theme.Error); return; }
            bool avbok = (data[0] == 'A' && data[1] == 'V' && data[2] == 'B' && data[3] == '0');
            if (!avbok && MessageBox.Show(this, "This file does not start with AVB0 — it may not be a vbmeta image.\n\nFlash it anyway?",
                "vbmeta Rescue", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // The slot, the checkbox and the line ending are read here on the UI thread, so the
            // background task works only with captured values and never touches the controls.
            string slot = (_vbmSlot.SelectedItem as string) ?? "a";
            bool alsoB = _vbmAlsoB.Checked;
            string other = slot == "a" ? "b" : "a";

            var confirm = MessageBox.Show(this,
                "Write this vbmeta to the board over UART and boot slot " + slot.ToUpperInvariant() + "?\n\n" +
                "• File: " + Path.GetFileName(_vbmPath) + " (" + (data.Length / 1024) + " KB)\n" +
                "• Writes vbmeta_" + slot + (alsoB ? " + vbmeta_" + other : "") + ", set_active_slot " + slot + ", reset\n\n" +
                "The vbmeta MUST match the board's firmware version, or it will fail with a hash error.",
                "vbmeta Rescue", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (confirm != DialogResult.Yes) return;

            _vbmBusy = true; _uartXferBusy = true;
            // The size goes into the store write command in lowercase hex, for example 2,097,152
            // bytes becomes "0x200000".
            string hexSize = "0x" + data.Length.ToString("x");
            string le = LineEnding();
            Task.Run(() =>
            {
                try
                {
                    // Log messages and upload percentages from the transfer both go to the status
                    // label, so it keeps showing the latest step.
                    var xfer = new UartXfer(_prog) { Log = s => VbmStatus(s, Theme.Info), Progress = pc => VbmStatus("Uploading vbmeta over UART…  " + pc + "%", Theme.Info) };
                    VbmStatus("Uploading vbmeta_" + slot + " over UART…", Theme.Info);
                    string cmd = "store write vbmeta_" + slot + " 0x1080000 0 " + hexSize;
                    // A failed primary write returns before set_active_slot and reset are sent,
                    // leaving the board at the console. The finally block still clears both busy
                    // flags.
                    if (!xfer.WritePartition("loady 0x1080000", data, "vbmeta_" + slot + ".img", cmd))
                    { VbmStatus("Upload/write failed — break in again and retry.", Theme.Error); return; }

                    // optionally write the other slot too
                    if (alsoB)
                    {
                        VbmStatus("Uploading vbmeta_" + other + "…", Theme.Info);
                        string cmd2 = "store write vbmeta_" + other + " 0x1080000 0 " + hexSize;
                        // The result is ignored, so the slot is activated and the board is reset
                        // even if this second copy fails.
                        xfer.WritePartition("loady 0x1080000", data, "vbmeta_" + other + ".img", cmd2); // best-effort
                    }

                    // activate the slot and reboot
                    Thread.Sleep(300);
                    // set_active_slot and reset are sent as plain console text through UartTx, not
                    // through UartXfer, using the line ending captured on the UI thread.
                    _prog.UartTx(Encoding.ASCII.GetBytes("set_active_slot " + slot + le));
                    Thread.Sleep(700);
                    // Success is reported before reset is sent, because after the reset the
                    // console is no longer at the U-Boot prompt.
                    VbmStatus("vbmeta written, slot " + slot.ToUpperInvariant() + " active. Resetting — watch the TV. If it still loops with \"Hash does not match\", the vbmeta version is wrong.", Theme.Success);
                    Thread.Sleep(300);
                    _prog.UartTx(Encoding.ASCII.GetBytes("reset" + le));
                }
                catch (Exception ex) { VbmStatus("Failed: " + ex.GetBaseException().Message, Theme.Error); }
                finally { _uartXferBusy = false; _vbmBusy = false; }
            });
        }

        // ---------------- WebOS studio -------------------
        static Color WsOkColor { get { return Theme.P("#39d353", "#1F8A5B"); } }
        /// <summary>
        /// Each of these colours comes from Theme.P with two hex values. The log colour is applied
        /// to _webLog below.
        /// </summary>
        static Color WsWarnColor { get { return Theme.P("#e0a23a", "#B86E1C"); } }
        static Color WsLogColor { get { return Theme.P("#bbffee", "#0F1F2A"); } }
        static Color WsDropColor { get { return Theme.P("#191c21", "#F2F5F6"); } }

        void BuildWebOsTab()
        {
            var page = MakePage("WEBOS STUDIO");
            // The page is registered in _tabs before it is filled. The controls are attached to it
            // further down.
            _tabs.Add(page);

            var top = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Bg, Padding = new Padding(0, 4, 0, 0) };
            var left = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Theme.Bg };
            _webOpen = MakeButton("Open .pak…", "primary", 0);
            _webSave = MakeButton("Repack & Save As…", "primary", 0); _webSave.Margin = new Padding(8, 3, 3, 3);
            var boardLbl = new Label { Text = "Board:", AutoSize = true, ForeColor = Theme.Fg, Font = Theme.UI, Margin = new Padding(16, 11, 4, 0) };
            _webBoardBox = WebCombo(320); _webBoardBox.Margin = new Padding(0, 7, 0, 0);
            left.Controls.AddRange(new Control[] { _webOpen, _webSave, boardLbl, _webBoardBox });
            // The Settings button docks right inside the top bar, and the left flow panel fills
            // the remaining width.
            var right = MakeButton("Settings", "ghost", 0); right.Dock = DockStyle.Right;
            top.Controls.Add(left); top.Controls.Add(right);
            _webOpen.Click += (s, e) => WsOpenPak(null);
            _webSave.Click += (s, e) => WsRepackAs();
            right.Click += (s, e) => WsOpenSettings();

            var tabStrip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false,
                BackColor = Theme.Bg, Padding = new Padding(0, 2, 0, 0) };
            string[] names = { "Logo", "Display", "Brand info", "Files" };
            _wsTabBtns = new ToolButton[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // idx copies the loop counter because a for variable is shared across iterations.
                // Without the copy, every button would call WsShowTab(4).
                int idx = i;
                _wsTabBtns[i] = MakeButton(names[i], "ghost", 116);
                _wsTabBtns[i].Click += (s, e) => WsShowTab(idx);
                tabStrip.Controls.Add(_wsTabBtns[i]);
            }

            _webLog = new RichTextBox { Dock = DockStyle.Bottom, Height = 104, ReadOnly = true,
                BackColor = Theme.Bg, ForeColor = WsLogColor, Font = Theme.MonoSm,
                BorderStyle = BorderStyle.None, DetectUrls = false };

            var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(10, 0, 10, 0) };
            _webLogo = WsLogoTab();
            _webDisplay = WsDisplayTab();
            _webBrandPage = WsBrandTab();
            _webFiles = WsFilesTab();
            // All four pages sit stacked in the same Fill panel. WsShowTab toggles their Visible
            // flags so only one shows at a time.
            content.Controls.AddRange(new Control[] { _webLogo, _webDisplay, _webBrandPage, _webFiles });

            // WinForms docks the last-added control first, so top ends up at the very top,
            // tabStrip below it, the log at the bottom, and content fills what is left.
            page.Controls.Add(content);
            page.Controls.Add(_webLog);
            page.Controls.Add(tabStrip);
            page.Controls.Add(top);

            // A saved setting takes precedence. Only an empty value triggers the search for the
            // tool.
            _wsMks = _settings.Get("webos_mksquashfs", "");
            _wsUnsq = _settings.Get("webos_unsquashfs", "");
            if (_wsMks.Length == 0) _wsMks = WebOs.PakImage.TryFindTool("mksquashfs", "");
            if (_wsUnsq.Length == 0) _wsUnsq = WebOs.PakImage.TryFindTool("unsquashfs", "");
            // WebLog is passed as the logger, so problems while loading profiles appear in the log
            // box created above.
            _wsProfiles = WebOs.BoardProfiles.Load(WebLog);
            foreach (var p in _wsProfiles) _webBoardBox.Items.Add(p.Name);
            // _webBoard is set directly because the SelectedIndexChanged handler is attached on
            // the next line. Selecting index 0 here does not run WsOnBoardChange.
            if (_wsProfiles.Count > 0) { _webBoardBox.SelectedIndex = 0; _webBoard = _wsProfiles[0]; }
            _webBoardBox.SelectedIndexChanged += (s, e) => WsOnBoardChange();

            WsPopulateGallery();

            WebLog("Drag-drop: ON");
            WebLog("unsquashfs: " + (_wsUnsq.Length > 0 ? _wsUnsq : "NOT found — install MSYS2 squashfs-tools"));
            WebLog("mksquashfs: " + (_wsMks.Length > 0 ? _wsMks : "NOT found — install MSYS2 squashfs-tools"));
            // Shows the Logo page and highlights its button, leaving the other three pages hidden.
            WsShowTab(0);
        }

        void WsShowTab(int i)
        {
            // The order of this array must match the tab-strip buttons ("Logo", "Display", "Brand
            // info", "Files"), because the same index k drives both the visibility and the button
            // styling.
            var all = new[] { _webLogo, _webDisplay, _webBrandPage, _webFiles };
            for (int k = 0; k < all.Length; k++) { all[k].Visible = (k == i); _wsTabBtns[k].Kind = (k == i) ? "accent" : "ghost"; }
        }

        /// <summary>Logo tab — Home menu and Power-off previews above a shared gallery; accepts dropped image files.</summary>
        Panel WsLogoTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 10, 0, 6) };

            var picks = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Bg };
            picks.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            picks.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            picks.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            string[] titles = { "Home menu logo", "Power-off logo" };
            for (int i = 0; i < 2; i++)
            {
                var grp = new WsGroup { Text = titles[i], Dock = DockStyle.Fill, Margin = new Padding(6, 0, 6, 0),
                    Padding = new Padding(8, 24, 8, 8) };
                // Fills _wsPrev[0] and _wsPrev[1], so that array must already exist with at least
                // two slots.
                _wsPrev[i] = new PictureBox { Dock = DockStyle.Fill, BackColor = Theme.Bg, SizeMode = PictureBoxSizeMode.CenterImage };
                grp.Controls.Add(_wsPrev[i]);
                picks.Controls.Add(grp, i, 0);
            }

            var drop = new Label { Dock = DockStyle.Top, Height = 40, Text = "…or drag an image file anywhere here",
                BackColor = WsDropColor, ForeColor = Theme.Muted, Font = Theme.UI, TextAlign = ContentAlignment.MiddleCenter };
            var spacer1 = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Theme.Bg };

            var galHost = new WsGroup { Text = "Logo gallery", Dock = DockStyle.Top, Height = 140,
                Padding = new Padding(8, 24, 8, 6) };
            _wsGallery = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, BackColor = Theme.Bg };
            galHost.Controls.Add(_wsGallery);

            var spacer2 = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Theme.Bg };
            var bottom = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Theme.Bg };
            var hint = new Label { Text = "Pick a logo — it is auto-fitted to both TV logos.", AutoSize = true, Dock = DockStyle.Left,
                ForeColor = Theme.Fg, Font = Theme.UI, Padding = new Padding(0, 4, 0, 0) };
            _webCutBg = new CheckBox { Text = "Remove background — any colour (for custom images)", Checked = true,
                AutoSize = true, Dock = DockStyle.Right, ForeColor = Theme.Fg, BackColor = Theme.Bg, Font = Theme.UI };
            bottom.Controls.Add(hint);
            bottom.Controls.Add(_webCutBg);

            // Following the same docking order, bottom sits topmost among the Top-docked strips,
            // then the gallery, spacer, drop label and spacer, with picks filling the rest.
            panel.Controls.Add(picks);
            panel.Controls.Add(spacer1);
            panel.Controls.Add(drop);
            panel.Controls.Add(spacer2);
            panel.Controls.Add(galHost);
            panel.Controls.Add(bottom);

            // Both the panel and the drop label accept drops, because a drop lands on the control
            // under the cursor and the label covers part of the panel.
            foreach (Control dropTarget in new Control[] { panel, drop })
            {
                dropTarget.AllowDrop = true;
                dropTarget.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                // Only the first dropped file is used, with no preset image. Unlike gallery tiles,
                // drops honour the remove-background checkbox.
                dropTarget.DragDrop += (s, e) => { var files = e.Data.GetData(DataFormats.FileDrop) as string[]; if (files != null && files.Length > 0) WsApplySource(null, files[0], _webCutBg.Checked); };
            }
            return panel;
        }

        /// <summary>Fills the logo gallery: the built-in preset, every image in the logos folder, and a
        /// custom-image tile.</summary>
        void WsPopulateGallery()
        {
            _wsGallery.Controls.Clear();
            // The selected-tile reference is cleared because the tiles it could point to have just
            // been removed.
            _wsSelTile = null;

            WebOs.Rgba brasalia = null;
            // If building the preset throws, the exception is swallowed and no BRASALIA tile is
            // added.
            try { brasalia = WebOs.LogoFit.BrasaliaPreset(); } catch { }
            if (brasalia != null)
                WsAddTile("BRASALIA", brasalia, () => WsApplySource(brasalia, null, false), false);

            string logosDir = Path.Combine(AppContext.BaseDirectory, "logos");
            if (Directory.Exists(logosDir))
            {
                var files = new List<string>(Directory.GetFiles(logosDir));
                // An ordinal sort keeps the tile order independent of the file system's listing
                // order and the current culture.
                files.Sort(StringComparer.Ordinal);
                foreach (var f in files)
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    // The extension is lowercased first, so files such as LOGO.PNG still pass the
                    // filter.
                    if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp" && ext != ".webp") continue;
                    WebOs.Rgba thumb = null;
                    // A file that fails to load still gets a tile, with a null thumbnail. Applying
                    // it later retries the load through WsApplySource.
                    try { thumb = WebOs.Rgba.Load(f); } catch { }
                    string path = f;
                    WsAddTile(Path.GetFileNameWithoutExtension(f), thumb, () => WsApplySource(null, path, false), false);
                }
            }
            // The custom-image tile is always added last, even when the logos folder is missing or
            // empty.
            WsAddTile("＋ Custom image…", null, WsChooseImage, true);
        }
    }
}
