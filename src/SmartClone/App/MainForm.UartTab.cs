/*
 * Builds the form's UART tab: a top strip with port, baud, line ending and boot-key buttons, a
 * commands card on the right, and a terminal card in the centre with a send box below it. Saved
 * settings for baud, line ending and auto-catch are read while the tab is built, and line ending
 * and auto-catch are written back whenever they change. The command-set combo drives
 * UartRenderCmds, which either shows one of five dedicated panels or rebuilds a filtered list of
 * buttons from UartCmds. Opening, sending, key holds and the 15 ms receive pump are handed off to
 * other members of this partial class. BuildUartTab must run before UartRenderCmds, because that
 * method reads the combo, filter and panels created here.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SmartClone.Protocol;

namespace SmartClone.App;

public partial class MainForm : Form
{
    // ────────────────────────────── UART console tab ──────────────────────────────

    void BuildUartTab()
    {
        _uartPage = MakePage("UART");
        _tabs.Add(_uartPage);

        var cfg = new Card("SERIAL TERMINAL", "⌨", accent: Theme.AccentHov, titlePad: 0) { Dock = DockStyle.Top, Height = 84};

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = Theme.Surface, Padding = new Padding(10, 6, 0, 0) };
        Func<string, Label> lb = t => new Label { Text = t, AutoSize = true, ForeColor = Theme.Muted,
                                                  Margin = new Padding(6, 9, 3, 0) };
        // The terminal rides the tool's own link, so the programmer and the terminal share it.
        _uartPortBox = Themed.Combo(136, false); _uartPortBox.Margin = new Padding(2, 5, 4, 0);
        _uartPortBox.Items.Add("(programmer link)"); _uartPortBox.SelectedIndex = 0;
        new ToolTip().SetToolTip(_uartPortBox, "The terminal runs through the Smart Clone tool's own link");
        _uartBaud   = Themed.Combo(84, true);  _uartBaud.Margin = new Padding(2, 5, 4, 0);
        _uartBaud.Items.AddRange(new object[]{"9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600"});
        // The baud is only read here, from the "last_baud" key, with 115200 as the default when
        // nothing has been saved.
        _uartBaud.Text = _settings.Get("last_baud", "115200");
        _uartOpenBtn = new ToolButton { Text = "OPEN", Icon = "◉", Kind = "success", Font = Theme.BtnSm, Width = 74 };
        // One button both opens and closes the link, choosing by the current _uartOpen flag at the
        // moment of the click.
        _uartOpenBtn.Click += (_, __) => { if (_uartOpen) UartClose(); else UartOpen(); };
        _uartLed = new StatusLed(10) { Margin = new Padding(6, 12, 2, 0) };
        _uartStatus = new Label { Text = "CLOSED", ForeColor = Theme.Error, Font = Theme.BtnSm, AutoSize = true,
                                  Margin = new Padding(0, 10, 6, 0) };
        _uartLineEnd = Themed.Combo(62, false); _uartLineEnd.Margin = new Padding(2, 5, 4, 0);
        _uartLineEnd.Items.AddRange(new object[]{"CR", "LF", "CRLF", "None"});
        _uartLineEnd.SelectedItem = _settings.Get("uart_lineend", "CR");
        // If the saved text is not one of the four items, assigning SelectedItem leaves the index
        // at -1, so this falls back to the first item, CR.
        if (_uartLineEnd.SelectedIndex < 0) _uartLineEnd.SelectedIndex = 0;
        _uartLineEnd.SelectedIndexChanged += (_, __) => _settings.Set("uart_lineend", _uartLineEnd.SelectedItem as string);
        _uartHoldStop = new ToolButton { Text = "STOP", Kind = "error", Font = Theme.BtnSm, Width = 58,
                                         Enabled = false, Margin = new Padding(0, 3, 10, 0) };
        _uartHoldStop.Click += (_, __) => _uartHold = false;

        top.Controls.AddRange(new Control[]{lb("Port"), _uartPortBox, lb("Baud"), _uartBaud, _uartOpenBtn,
                                            lb("End"), _uartLineEnd, _uartHoldStop});

        // Boot console key buttons share the strip: click taps once at the console and holds while booting;
        // right-click always holds.
        var keyKinds = new[] { "ghost","ghost","ghost","error","ghost","ghost","ghost","error" };
        // keyKinds has eight entries and is indexed with the same i, so ConsoleKeys must not hold
        // more than eight keys or this loop throws. Each entry carries its label at index 0 and
        // its raw bytes at index 1.
        for (int i = 0; i < ConsoleKeys.Length; i++)
        {
            var ck = ConsoleKeys[i];
            var kb = new ToolButton { Text = (string)ck[0], Kind = keyKinds[i], Font = Theme.BtnSm, Margin = new Padding(2, 3, 2, 0) };
            kb.FitWidth(44);
            // The casts are done once here, so each button's handlers capture their own key's
            // label and bytes rather than unpacking the entry on every click.
            var raw = (byte[])ck[1]; var label = (string)ck[0];
            kb.Click += (_, __) => { if (_uartConsole) UartKeyTap(raw); else UartKeyHold(label, raw); };  // at console: one tap; booting: 20 s hold
            // Right-click is handled on MouseUp because Click fires for the left button only.
            kb.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) UartKeyHold(label, raw); };     // always 20 s hold
            new ToolTip().SetToolTip(kb, label + " — click = hold 20 s to break in (tap once at the console)   •   right-click = hold");
            _uartKeyBtns.Add(kb);
            top.Controls.Add(kb);
        }
        cfg.Body.Controls.Add(top);
        // fit the card to the wrapped controls: one row when wide, more when narrow
        top.SizeChanged += (_, __) => { if (top.Width < HoldRepeatMs || cfg.Header == null) return;
            // The height needed is the card header plus the wrapped height of the strip at its
            // current width plus a small gap. For example, a 30 px header, 48 px of wrapped
            // controls and Px(6) = 6 give 84.
            int need = cfg.Header.Height + top.GetPreferredSize(new Size(top.Width, 0)).Height + Px(6);
            // The 2 px tolerance stops the handler from reacting to tiny differences. Changing the
            // card height lays the strip out again and can raise SizeChanged once more.
            if (Math.Abs(cfg.Height - need) > 2) cfg.Height = need; };

        // ── right: commands ──
        var cmds = new Card("COMMANDS", "⚡", accent: Theme.AccentHov, titlePad: 8) { Dock = DockStyle.Right, Width = 300 };
        var ch = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, BackColor = Theme.Surface };
        // The first seven rows size to their content. The eighth row takes all the remaining
        // height, which is where the command host sits, so only the command list scrolls.
        for (int i = 0; i < 7; i++) ch.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ch.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        ToolButton diagBtn = new ToolButton { Text = "SMART DIAGNOSE", Icon = "🔍", Kind = "info", Width = 272, Height = 32, Margin = new Padding(0, 0, 0, 4) };
        ToolButton easyBtn = new ToolButton { Text = "EASY AUTO RECOVERY", Icon = "⚡", Kind = "success", Width = 272, Height = 32, Margin = new Padding(0, 0, 0, 4) };
        ToolButton superRecoveryBtn = new ToolButton { Text = "SUPER RECOVERY", Icon = "🔥", Kind = "error", Width = 272, Height = 32, Margin = new Padding(0, 0, 0, 4) };
        new ToolTip().SetToolTip(superRecoveryBtn, "Destructive factory-reset wipe (cache + user data) to revive a boot-looping / stuck TV");
        ToolButton usbFileRecovery = new ToolButton { Text = "PARTITION RECOVERY", Icon = "🧩", Kind = "info", Width = 272, Height = 32, Margin = new Padding(0, 0, 0, 8) };
        new ToolTip().SetToolTip(usbFileRecovery, "Flash the BRASALIA firmware set over USB to revive a bricked T950X4T. Full OS reflash + factory reset; keeps MAC / DRM / panel keys (factory, cri_data, rsv not touched). Tick 'Full re-image' in the window for a dead-GPT / dead-panel board.");

        diagBtn.Click += (_, __) => ShowSmartDiagnose();
        easyBtn.Click += (_, __) => ShowEasyRecovery();
        superRecoveryBtn.Click += (_, __) => ShowSuperRecovery();
        usbFileRecovery.Click += (_, __) => ShowUsbFileRecovery();

        var autoRow = new BoxPanel { BackColor = Theme.Overlay, Width = 272, Height = 104, Margin = new Padding(0, 0, 0, 8) };
        _uartAutoCatch = Themed.Check("Auto-catch autoboot", _settings.GetBool("uart_autocatch", false));
        _uartAutoCatch.Location = new Point(8, 6);
        // The flag is stored as the string "1" or "0", which GetBool reads back on the next start.
        _uartAutoCatch.CheckedChanged += (_, __) => _settings.Set("uart_autocatch", _uartAutoCatch.Checked ? "1" : "0");
        autoRow.Controls.Add(_uartAutoCatch);
        autoRow.Controls.Add(new Label { Text = "Breaks into the bootloader on boot — catches the stop-autoboot prompt (U-Boot, MStar, Realtek…) and re-arms when the board reboots.",
            Font = Theme.F("Segoe UI", 8.5f), ForeColor = Theme.FgDim, Location = new Point(10, 24), Size = new Size(256, 76), BackColor = Theme.Overlay });

        // command sets: the built-in panels first, then one per chipset
        _uartSet = Themed.Combo(272, false);
        _uartSet.MaxDropDownItems = 16;
        // These six names are compared as exact strings in UartRenderCmds. If one is renamed here
        // but not there, that set falls through to the chipset lookup, finds nothing and shows "no
        // commands".
        _uartSet.Items.Add("Recovery"); _uartSet.Items.Add("⬍ Partition R/W"); _uartSet.Items.Add("🖼 Change Logo"); _uartSet.Items.Add("🔄 Screen Rotate"); _uartSet.Items.Add("🛡 vbmeta Rescue"); _uartSet.Items.Add("🩺 eMMC Health");
        // Chipset names follow the six built-ins, and UartRenderCmds uses the same string as the
        // key into UartCmds.Chipset.
        foreach (var c in UartCmds.ChipsetOrder) _uartSet.Items.Add(c);
        _uartSet.SelectedIndex = 0;
        _uartSet.SelectedIndexChanged += (_, __) => UartRenderCmds();
        _uartDestructive = new Label { Text = "destructive ones ask first", AutoSize = true,
            Font = Theme.F("Segoe UI", 8.5f), ForeColor = Theme.FgDim, Margin = new Padding(0, 2, 0, 2) };

        _uartFilterRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 4) };
        _uartFilter = Themed.Entry(248);
        // Every keystroke in the filter rebuilds the list, so it narrows as the user types.
        _uartFilter.TextChanged += (_, __) => UartRenderCmds();
        _uartFilterRow.Controls.Add(new Label { Text = "🔍", AutoSize = true, ForeColor = Theme.FgDim, Margin = new Padding(0, 3, 2, 0) });
        _uartFilterRow.Controls.Add(_uartFilter);

        // Command list — fills the remainder of the commands card and scrolls. Scrolling moves
        // the box, not the page, so the window never grows past the screen.
        _uartCmdList = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                                             WrapContents = false, AutoScroll = true, BackColor = Theme.Surface };
        var cmdHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Margin = new Padding(0) };

        // Per-set panels — each one shows instead of the list when its command set is selected
        _ptPanel = BuildPartitionPanel();
        _logoPanel = BuildLogoPanel();
        _rotPanel = BuildRotatePanel();
        _vbmPanel   = BuildVbmetaPanel();
        _ehuPanel   = BuildEmmcHealthUartPanel();
        // The list and the five panels share a single host, and UartRenderCmds makes exactly one
        // of them visible at a time.
        cmdHost.Controls.Add(_uartCmdList);
        cmdHost.Controls.Add(_ptPanel);
        cmdHost.Controls.Add(_logoPanel);
        cmdHost.Controls.Add(_rotPanel);
        cmdHost.Controls.Add(_vbmPanel);
        cmdHost.Controls.Add(_ehuPanel);

        ch.Controls.Add(diagBtn, 0, 0);
        var recoveryBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0), BackColor = Theme.Surface };
        recoveryBtns.Controls.Add(easyBtn);
        recoveryBtns.Controls.Add(superRecoveryBtn);
        recoveryBtns.Controls.Add(usbFileRecovery);
        ch.Controls.Add(recoveryBtns, 0, 1);
        ch.Controls.Add(autoRow, 0, 2);
        ch.Controls.Add(new Label { Text = "COMMAND SET", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.BtnSm, Margin = new Padding(0, 0, 0, 2) }, 0, 3);
        ch.Controls.Add(_uartSet, 0, 4);
        ch.Controls.Add(_uartDestructive, 0, 5);
        ch.Controls.Add(_uartFilterRow, 0, 6);
        ch.Controls.Add(cmdHost, 0, 7);
        cmds.Body.Controls.Add(ch);

        // ── centre: terminal — the input lives at the bottom of the same card ──
        var termCard = new Card("TERMINAL OUTPUT", "❒", accent: Theme.AccentHov) { Dock = DockStyle.Fill };
        termCard.AddAction("CLEAR", "ghost", (_, __) => _term.Clear());
        // CLEAR empties only the terminal text, while ALL CLEAR hands the job to UartAllClear.
        termCard.AddAction("ALL CLEAR", "warning", (_, __) => UartAllClear());
        termCard.AddAction("COPY", "info", (_, __) => {
            // Clipboard.SetText can throw when another process holds the clipboard, and the empty
            // catch turns that case into a silent no-op.
            try {
                if (_term.SelectionLength > 0) Clipboard.SetText(_term.SelectedText);
                else if (_term.TextLength > 0) Clipboard.SetText(_term.Text);  // no selection → copy whole terminal
            } catch { }
        }, "⧉");

        // HideSelection is false so the selection stays visible when focus moves to the COPY
        // button. DetectUrls is off so board output is not turned into links.
        _term = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Theme.HexBg, ForeColor = Theme.HexData,
                                  Font = Theme.Mono, BorderStyle = BorderStyle.None, DetectUrls = false, HideSelection = false,
                                  WordWrap = true };
        // Ctrl+A is handled here and marked Handled, so it selects the whole terminal.
        _term.KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.A) { _term.SelectAll(); e.Handled = true; } };
        var ctx = Themed.Menu();
        ctx.Items.Add("Copy selection", null, (_, __) => { if (_term.SelectionLength > 0) Clipboard.SetText(_term.SelectedText); });
        ctx.Items.Add("Copy all", null, (_, __) => { if (_term.TextLength > 0) Clipboard.SetText(_term.Text); });
        ctx.Items.Add("Save log…", null, (_, __) => UartSaveLog());
        ctx.Items.Add("Clear", null, (_, __) => _term.Clear());
        ctx.Items.Add(new ToolStripSeparator());
        // The menu item starts from the current _uartLocalEcho value and writes each toggle
        // straight back to it.
        var echoItem = new ToolStripMenuItem("Show what I send (local echo)") { CheckOnClick = true, Checked = _uartLocalEcho };
        echoItem.ToolTipText = "Off by default — the board already echoes your command. Turn on only if a console doesn't echo what you type.";
        echoItem.CheckedChanged += (_, __) => _uartLocalEcho = echoItem.Checked;
        ctx.Items.Add(echoItem);
        ctx.Items.Add(new ToolStripSeparator());
        ctx.Items.Add("Record board result for last session…", null, (_, __) => UartAskOutcome(fromMenu: true));
        ctx.Items.Add("UART link diagnostics…", null, (_, __) => UartLinkDiag());
        ctx.Items.Add("Open UART Insights website", null, (_, __) => ShellOpen("https://console-log-review.example"));
        _term.ContextMenuStrip = ctx;
        var termHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.HexBg, Padding = new Padding(8, 4, 0, 4) };
        termHost.Controls.Add(_term);
        var termFoot = new Panel { Dock = DockStyle.Top, Height = 22, BackColor = Theme.HexBg };  // console status row
        _uartConsoleLed = new Label { Text = "○ waiting for console", AutoSize = true, ForeColor = Theme.Muted,
            Font = Theme.MonoSm, Location = new Point(2, 3), BackColor = Theme.HexBg };
        new ToolTip().SetToolTip(_uartConsoleLed, "Lights up when the board is at the bootloader console — commands only work then");
        termFoot.Controls.Add(_uartConsoleLed);
        // The footer is added after the terminal. WinForms docks the last-added control first, so
        // the footer claims the top strip before the Fill-docked terminal takes the rest.
        termHost.Controls.Add(termFoot);

        // ── 20s hold countdown — live counter overlay, shown over the terminal card while a hold is running ──
        _uartHoldBox = new BoxPanel { Size = new Size(320, 64), BackColor = Theme.Surface, Visible = false };
        _uartHoldLbl = new Label { Location = new Point(10, 8), Size = new Size(300, 22), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Fg, Font = Theme.UIBold, BackColor = Theme.Surface };
        _uartHoldBar = new FlatBar { Location = new Point(14, 38), Size = new Size(292, 10), Fill = Theme.Success };
        _uartHoldBox.Controls.Add(_uartHoldLbl);
        _uartHoldBox.Controls.Add(_uartHoldBar);

        // UART input bar — ENTER sends, Shift+ENTER new line
        var send = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Theme.Surface, Padding = new Padding(10, 8, 8, 8) };
        _uartSend = new TextBox { Dock = DockStyle.Fill, BackColor = Theme.HexBg, ForeColor = Theme.Fg, Font = Theme.Mono,
                                  BorderStyle = BorderStyle.FixedSingle, Multiline = true, AcceptsReturn = true, WordWrap = false,
                                  ScrollBars = ScrollBars.Vertical };
        new ToolTip().SetToolTip(_uartSend, "Type or paste commands — one per line. Enter sends all lines in order; Shift+Enter adds a new line.");
        // SuppressKeyPress stops the multiline box from inserting the newline that Enter would
        // otherwise add. Shift+Enter is not caught, so it still adds a line.
        _uartSend.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && !e.Shift) { UartSendBox(); e.Handled = e.SuppressKeyPress = true; } };
        var sendLbl = new Label { Text = "Send", Dock = DockStyle.Left, Width = 48, ForeColor = Theme.Muted, Font = Theme.UIBold,
                                  TextAlign = ContentAlignment.MiddleLeft };
        var sendBtn = new ToolButton { Text = "SEND", Kind = "primary", Dock = DockStyle.Right, Width = 100 };
        sendBtn.Click += (_, __) => UartSendBox();
        var sendGap = new Panel { Dock = DockStyle.Right, Width = 8 };
        var sendMid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 5, 0, 0) };  // breathing room above the box
        sendMid.Controls.Add(_uartSend);
        send.Controls.Add(sendMid);
        send.Controls.Add(sendLbl);
        send.Controls.Add(sendGap);
        // Docking runs from the last-added control, so the button takes the right edge first, then
        // the 8 px gap, then the label on the left, and the text box fills what is left. The
        // result is Label, box, gap, button.
        send.Controls.Add(sendBtn);

        termCard.Body.Controls.Add(termHost);
        termCard.Body.Controls.Add(_uartHoldBox);
        // The input bar is added last, so it docks to the bottom first. The hold box is not docked
        // and so takes no space from the terminal, which fills the remainder.
        termCard.Body.Controls.Add(send);
        // BringToFront moves the hold box to the top of the z-order, so it draws over the
        // terminal. It does not affect docking because the box is not docked.
        _uartHoldBox.BringToFront();      // over the terminal, above the input bar
        // The box is centred and lifted 20 px. For a 800×500 body that gives x = (800-320)/2 = 240
        // and y = (500-64)/2-20 = 198. The position is set only on Resize, so it depends on a
        // resize happening after the box is created.
        termCard.Body.Resize += (_, __) => _uartHoldBox.Location = new Point(
            (termCard.Body.Width - _uartHoldBox.Width) / 2, (termCard.Body.Height - _uartHoldBox.Height) / 2 - 20);

        // Terminal card in its own padded column, the command card beside it,
        // with breathing room at the top and between the cards.
        var col = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 8, 0, 0) };
        col.Controls.Add(termCard);
        col.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10, BackColor = Theme.Bg });
        // The commands card is added last, so it docks to the right first. The 10 px spacer docks
        // next to it, and the terminal card fills the rest of the column.
        col.Controls.Add(cmds);
        _uartPage.Controls.Add(col);
        // cfg is added after the column, so it docks to the top first and the column fills the
        // area below it.
        _uartPage.Controls.Add(cfg);

        // Only the interval and Tick handler are set here, and this method does not start the
        // timer.
        _uartPump.Interval = 15;
        _uartPump.Tick += (_, __) => UartPumpTick();
        // With the null-conditional call nothing is recorded while _uartRec is null.
        _prog.UartTxSent += raw => _uartRec?.OnTx(raw);       // every byte that leaves the line is also taped
        // The first render fills the command list from the default Recovery set before the tab is
        // first shown.
        UartRenderCmds();
    }

    /// <summary>
    /// Swaps the command area for the selected set. A dedicated panel is shown alone for one of the
    /// five panel sets; otherwise the button list is rebuilt from UartCmds and filtered by the
    /// search text.
    /// </summary>
    void UartRenderCmds()
    {
        // With nothing selected, set is null, all five flags are false and the list path runs,
        // with setName falling back to Recovery.
        string set = _uartSet.SelectedItem as string;
        bool partition = set == "⬍ Partition R/W";
        bool logo = set == "🖼 Change Logo";
        bool rot = set == "🔄 Screen Rotate";
        bool vbm   = set == "🛡 vbmeta Rescue";
        bool ehu = set == "🩺 eMMC Health";
        if (_ptPanel != null) _ptPanel.Visible = partition;
        if (_logoPanel != null) _logoPanel.Visible = logo;
        if (_rotPanel != null) _rotPanel.Visible = rot;
        if (_vbmPanel != null) _vbmPanel.Visible = vbm;
        if (_ehuPanel != null) _ehuPanel.Visible = ehu;
        _uartCmdList.Visible = !partition && !logo && !rot && !vbm && !ehu;
        // The filter row and the destructive note appear only together with the button list.
        _uartFilterRow.Visible = _uartDestructive.Visible = !partition && !logo && !rot && !vbm && !ehu;
        // For a panel set the method stops here and the list is left as it was, hidden.
        if (partition || logo || rot || vbm || ehu) return;
        // Layout is suspended while buttons are removed and added, so the list lays itself out
        // once at ResumeLayout.
        _uartCmdList.SuspendLayout();
        _uartCmdList.Controls.Clear();
        string setName = _uartSet.SelectedItem as string ?? "Recovery";
        // Recovery reads its own array. Any other name is looked up in the chipset dictionary, and
        // a missing name yields an empty array and the "no commands" label.
        UartCmd[] set2 = setName == "Recovery" ? SmartClone.Protocol.UartCmds.Recovery
            : (SmartClone.Protocol.UartCmds.Chipset.TryGetValue(setName, out var cs) ? cs : []);
        // The filter is trimmed and lower-cased, and a command is kept if its label or its command
        // text contains it. For example, typing " BOOT " becomes "boot" and keeps a command whose
        // text contains "bootm" even when its label does not.
        string filter = _uartFilter.Text.Trim().ToLowerInvariant();
        int shown = 0;
        foreach (var c in set2)
        {
            if (filter.Length > 0 && !c.Label.ToLowerInvariant().Contains(filter) && !c.Command.ToLowerInvariant().Contains(filter)) continue;
            // The destructive marker takes precedence. Only non-destructive commands whose text
            // contains a comma get the ⇢ marker, and destructive ones use the "error" style.
            var b = new ToolButton { Text = c.Label + (c.Destructive ? "  ⚠" : c.Command.Contains(",") ? "  ⇢" : ""),
                                     Kind = c.Destructive ? "error" : "ghost", Width = 256, Height = 30, Margin = new Padding(0, 1, 0, 1),
                                     // fixed width so long labels never resize the button
                                     Font = Theme.BtnSm };
            var cmd = c;
            // The click passes both the command text and its Destructive flag on to
            // UartSendCommand.
            b.Click += (_, __) => UartSendCommand(cmd.Command, cmd.Destructive);
            new ToolTip().SetToolTip(b, "sends:  " + c.Command);
            _uartCmdList.Controls.Add(b);
            shown++;
        }
        // An empty result shows a placeholder, and its wording depends on whether a filter is
        // active.
        if (shown == 0) _uartCmdList.Controls.Add(new Label { Text = filter.Length > 0 ? "no commands match" : "no commands", ForeColor = Theme.Dim, AutoSize = true });
        _uartCmdList.ResumeLayout();
    }

    void UartOnShown()
    {
        // Nothing auto-connects.
    }
}
