/*
 * Builds the main window's chrome: a header bar, a collapsible left sidebar, the page host, the
 * tool strip and the menu strip. The right side of the header is laid out by one closure, stored
 * in _placeTop. That closure runs on every header resize and serial change, and again whenever
 * ShowWebControls or HideWebControls change which web buttons are visible. Web full-screen hides
 * the rail and tool strip, then restores the tool strip to its earlier visibility. Collapsing the
 * sidebar changes the rail width at once and animates only the toggle icon, using a timer.
 * BuildNav adds buttons to the _rail created in BuildShell, and ShowPage and PageKey look pages up
 * in the _pages map that MakePage fills.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SmartClone.App
{
    /// <summary>Main window — dark hub UI: header, collapsible sidebar, tool strip and pages.</summary>
    public partial class MainForm : Form
    {
        // ---------------------------------------------------------------------
        void BuildShell()
        {
            // The header is a fixed 58 px strip; its controls are centred vertically against this
            // height.
            Panel top = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Theme.Raised };
            _topBar = top;
            // Draws a one-pixel bottom border in Theme.Border on each paint; the pen is disposed
            // after each draw.
            top.Paint += (s, e) => { using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, top.Height - 1, top.Width, top.Height - 1); };
            _navToggle = new NavToggle { Size = new Size(36, 30), Location = new Point(10, 14) };
            new ToolTip().SetToolTip(_navToggle, "Hide / show the sidebar");
            _navToggle.Click += (s, e) => ToggleNav();
            HubWordmark wm = new HubWordmark { Location = new Point(52, 11), BackColor = Theme.Raised };
            Label vrule = new Label { BackColor = Theme.Border, Size = new Size(1, 24), Location = new Point(316, 17) };
            _crumb = new Label { Text = "Home", Font = Theme.F("Segoe UI", 11f, FontStyle.Bold), ForeColor = Theme.Fg,
                                 AutoSize = true, Location = new Point(330, 18), BackColor = Theme.Raised };

            // The connection box groups the LED, the status text and the connect button; its
            // position is set by the layout closure below, not here.
            BoxPanel box = new BoxPanel { BackColor = Theme.Bg, Size = new Size(310, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _led = new StatusLed(12) { Location = new Point(12, 13) };
            _connLbl = new Label { Text = "SEARCHING…", Font = Theme.BtnSm, ForeColor = Theme.Warning, AutoSize = true,
                                   Location = new Point(31, 10), BackColor = Theme.Bg };
            Label vline = new Label { BackColor = Theme.Border, Size = new Size(1, 22), Location = new Point(158, 8) };
            _btnConnect = new ToolButton { Text = "CONNECT", Icon = "⏻", Kind = "success", Size = new Size(136, 30), Location = new Point(168, 4) };
            _btnConnect.Click += (s, e) => ToggleConnect();
            box.Controls.AddRange(new Control[] { _led, _connLbl, vline, _btnConnect });

            // device serial (monospace) — left of the connect box
            _devLbl = new Label { Text = "", Font = Theme.MonoSm, ForeColor = Theme.SuccessHov, AutoSize = true,
                                  Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Theme.Raised, Cursor = Cursors.Hand };
            _devLbl.Click += (s, e) => {           // click the serial to copy it to the clipboard
                // An empty serial does nothing; any exception from the clipboard call is
                // swallowed, so a failed copy neither throws nor logs.
                if (_prog.DevSerial.Length > 0) {
                    try { Clipboard.SetText(_prog.DevSerial); LogInfo("Serial number copied: " + _prog.DevSerial); } catch { }
                }
            };

            // light/dark theme toggle
            ToolButton themeBtn = new ToolButton { Text = Theme.Light ? "☾" : "☀", Kind = "ghost",
                                                   Size = new Size(38, 32), Font = Theme.F("Segoe UI Symbol", 12f, FontStyle.Regular),
                                                   Anchor = AnchorStyles.Left | AnchorStyles.Top };
            new ToolTip().SetToolTip(themeBtn, Theme.Light ? "Switch to the dark theme" : "Switch to the light theme");
            themeBtn.Click += (s, e) => SwitchTheme(!Theme.Light);

            // log out of this PC
            IconButton logoutBtn = new IconButton("logout", false) { Size = new Size(34, 32),
                                                                    Anchor = AnchorStyles.Left | AnchorStyles.Top };
            new ToolTip().SetToolTip(logoutBtn, "Log out this PC");
            logoutBtn.Click += (s, e) => DoLogout();

            // announcements bell + unread badge
            _bellBtn = new ToolButton { Text = "🔔", Kind = "ghost", Size = new Size(38, 32),
                                        Font = Theme.F("Segoe UI Symbol", 13f, FontStyle.Regular),
                                        Anchor = AnchorStyles.Left | AnchorStyles.Top };
            new ToolTip().SetToolTip(_bellBtn, "Announcements");
            _bellBtn.Click += (s, e) => ShowPage(SecNotifications);
            _bellBadge = new Label { Text = "", BackColor = Theme.Error, ForeColor = Color.White, Font = Theme.F("Segoe UI", 7.5f, FontStyle.Bold),
                                     AutoSize = false, Size = new Size(18, 16), TextAlign = ContentAlignment.MiddleCenter, Visible = false,
                                     Anchor = AnchorStyles.Left | AnchorStyles.Top };
            // Clips the badge to an ellipse of its current 18x16 size; the region is not
            // recomputed if the badge is resized later.
            System.Drawing.Drawing2D.GraphicsPath bp = new System.Drawing.Drawing2D.GraphicsPath();
            bp.AddEllipse(0, 0, _bellBadge.Width, _bellBadge.Height); _bellBadge.Region = new System.Drawing.Region(bp);

            // the web nav controls live in the HEADER — next to the Smart Clone box (reload / full-screen / back), always the same style
            _webReloadBtn = new IconButton("reload", false) { Size = new Size(32, 32), Anchor = AnchorStyles.Left | AnchorStyles.Top };
            new ToolTip().SetToolTip(_webReloadBtn, "Reload"); _webReloadBtn.Click += (s, e) => _onWebReload?.Invoke();
            _webFullBtn = new IconButton("fullscreen", false) { Size = new Size(32, 32), Anchor = AnchorStyles.Left | AnchorStyles.Top };
            new ToolTip().SetToolTip(_webFullBtn, "Full screen"); _webFullBtn.Click += (s, e) => WebFullToggle();
            _webBackBtn = MakeButton("←  Back", "ghost", 100); _webBackBtn.Height = 30; _webBackBtn.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            _webBackBtn.Click += (s, e) => _onWebBack?.Invoke();
            // Web nav buttons start hidden; ShowWebControls reveals them and HideWebControls hides
            // them again.
            foreach (Control wc in new Control[] { _webReloadBtn, _webFullBtn, _webBackBtn }) wc.Visible = false;

            // Right-side header controls get their positions from the place closure, so their
            // locations are not set here.
            top.Controls.AddRange(new Control[] { _navToggle, wm, vrule, _crumb, _devLbl, box, _webReloadBtn, _webFullBtn, _webBackBtn, _bellBtn, _bellBadge, logoutBtn, themeBtn });
            // Both are switched to Left|Top so anchoring does not shift them on resize; place
            // recomputes their positions instead.
            _devLbl.Anchor = AnchorStyles.Left | AnchorStyles.Top; box.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            // Lays out right to left. With a 1000 px header and Px returning its input, the theme
            // button goes to x=946 (1000-38-16), y=13. Logout goes to 906, the bell to 862, and
            // the badge to 883,12, overlapping the bell's top-right corner.
            Action place = () => {
                themeBtn.Location = new Point(top.Width - themeBtn.Width - Px(16), (top.Height - themeBtn.Height) / 2);
                logoutBtn.Location = new Point(themeBtn.Left - logoutBtn.Width - Px(6), (top.Height - logoutBtn.Height) / 2);
                _bellBtn.Location = new Point(logoutBtn.Left - _bellBtn.Width - Px(6), (top.Height - _bellBtn.Height) / 2);
                _bellBadge.Location = new Point(_bellBtn.Right - _bellBadge.Width + Px(1), _bellBtn.Top - Px(1)); _bellBadge.BringToFront();
                // rl is a moving right edge: each visible web button is placed left of it and rl
                // steps past it, with a 4 px gap after Back and 2 px after Full.
                int rl = _bellBtn.Left - Px(10);                                   // web nav controls (right → left): Back, Full, Reload — just left of the bell
                if (_webBackBtn.Visible)   { _webBackBtn.Location   = new Point(rl - _webBackBtn.Width, (top.Height - _webBackBtn.Height) / 2);   rl = _webBackBtn.Left   - Px(4); }
                if (_webFullBtn.Visible)   { _webFullBtn.Location   = new Point(rl - _webFullBtn.Width, (top.Height - _webFullBtn.Height) / 2);   rl = _webFullBtn.Left   - Px(2); }
                if (_webReloadBtn.Visible) { _webReloadBtn.Location = new Point(rl - _webReloadBtn.Width, (top.Height - _webReloadBtn.Height) / 2); rl = _webReloadBtn.Left; }
                // Continuing the example with no web buttons visible, boxRight = 862-10 = 852, so
                // the 310 px box starts at x=542.
                int boxRight = (_webReloadBtn.Visible || _webFullBtn.Visible || _webBackBtn.Visible) ? (rl - Px(8)) : (_bellBtn.Left - Px(10));
                box.Location = new Point(boxRight - box.Width, (top.Height - box.Height) / 2);
                // The serial's width is measured from its text, and the label is placed 12 px left
                // of the box at a fixed y of 20.
                Size dsz = TextRenderer.MeasureText(_devLbl.Text, _devLbl.Font);
                _devLbl.Location = new Point(box.Left - dsz.Width - 12, 20);
            };
            _placeTop = place;
            top.Resize += (s, e) => place();
            // Layout runs at once and again after pending messages are processed, so it is redone
            // once the label has taken its new text.
            _devLbl.TextChanged += (s, e) => { place(); BeginInvokeSafe(place); };
            _devBox = box;

            // sidebar
            _rail = new Panel { Dock = DockStyle.Left, Width = RailW, BackColor = Theme.Raised, Padding = new Padding(0, 10, 0, 0) };
            _rail.Paint += (s, e) => { using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, _rail.Width - 1, 0, _rail.Width - 1, _rail.Height); };

            // content host (PageHost = TabControl with strip hidden; pages switch via the nav rail)
            _tabs = new PageHost { Dock = DockStyle.Fill };
            // Every page switch, whether from the rail or from ShowPage, funnels through
            // OnTabChanged.
            _tabs.SelectedIndexChanged += (s, e) => OnTabChanged();

            _toolStrip = BuildToolStrip();

            _menu = new MenuStrip { Renderer = new DarkRenderer(), BackColor = Theme.Raised, ForeColor = Theme.Fg, Padding = new Padding(4, 2, 0, 2) };

            // Add order matters: WinForms docks the last-added control first. The menu therefore
            // takes the very top edge, the rail the left edge below it, and the header sits right
            // of the rail. The tool strip is docked next, and the page host fills what remains.
            Controls.Add(_tabs); Controls.Add(_toolStrip); Controls.Add(top); Controls.Add(_rail); Controls.Add(_menu);
            MainMenuStrip = _menu;
        }

        // Reveal the web nav controls in the header and wire them to the current web view.
        void ShowWebControls(Action reload, Action back)
        {
            // Callbacks are stored even when the header is not built yet, since the buttons invoke
            // them with ?. at click time.
            _onWebReload = reload; _onWebBack = back;
            if (_webReloadBtn == null) return;
            _webReloadBtn.Visible = reload != null;
            // Full screen is always offered; Reload and Back appear only when a callback was
            // supplied.
            _webFullBtn.Visible = true;
            _webBackBtn.Visible = back != null;
            _webReloadBtn.BringToFront(); _webFullBtn.BringToFront(); _webBackBtn.BringToFront();
            // Lays out now and again after queued messages, so positions use the buttons' final
            // sizes.
            if (_placeTop != null) _placeTop();
            BeginInvokeSafe(new Action(() => { if (_placeTop != null) _placeTop(); }));
        }

        // Hide the web nav controls (leaving a web tab) and make sure we're out of full-screen.
        void HideWebControls()
        {
            if (_webReloadBtn == null) return;
            // Leaves full-screen first, so the rail and tool strip come back before the button
            // that restores them is hidden.
            if (_webFull) WebFullToggle();
            _onWebReload = _onWebBack = null;
            _webReloadBtn.Visible = _webFullBtn.Visible = _webBackBtn.Visible = false;
            if (_placeTop != null) _placeTop();
        }
        // Full-screen the web tab: hide the sidebar and tool strip, restore on toggle off.
        void WebFullToggle()
        {
            // Each call flips the mode. Entering full screen saves the tool strip's visibility,
            // and leaving restores it, so a tool strip that was already hidden stays hidden.
            _webFull = !_webFull;
            if (_rail != null) _rail.Visible = !_webFull;
            if (_toolStrip != null) { if (_webFull) { _webTsPrev = _toolStrip.Visible; _toolStrip.Visible = false; } else _toolStrip.Visible = _webTsPrev; }
            if (_webFullBtn != null) {
                _webFullBtn.IconKey = _webFull ? "fullscreen-exit" : "fullscreen";
                // A new ToolTip is created on each toggle; any failure in setting it is ignored.
                try { new ToolTip().SetToolTip(_webFullBtn, _webFull ? "Exit full screen" : "Full screen"); } catch { }
                _webFullBtn.Invalidate();
            }
        }

        // DPI-scaled pixel value
        int Px(int v) { return _autoScaled ? (int)Math.Round(v * CurrentAutoScaleDimensions.Width / 96f * Theme.TextScale) : v; }

        // ---------------------------------------------------------------------
        // Collapsible sidebar: a header toggle button hides or shows the rail while the
        // toggle's icon animates. State is saved.
        // ---------------------------------------------------------------------
        void ToggleNav() { SetNav(!_navCollapsed, true); }

        /// <summary>
        /// The choice is saved as "1" or "0" under nav_collapsed. The rail stays Visible and
        /// collapses to width 0 instead, and its scrolling is turned off while collapsed.
        /// </summary>
        void SetNav(bool collapsed, bool animate)
        {
            _navCollapsed = collapsed;
            _settings.Set("nav_collapsed", collapsed ? "1" : "0");
            _rail.Visible = true;
            if (_navFlow != null) _navFlow.AutoScroll = !collapsed;

            // The rail width changes instantly; only the toggle's Progress moves toward 1
            // (collapsed) or 0 (expanded).
            _rail.Width = collapsed ? 0 : Px(RailW);
            double target = collapsed ? 1 : 0;
            // Without animation, any running timer is stopped and the icon jumps straight to its
            // end state.
            if (!animate) { if (_navAnim != null) _navAnim.Stop(); _navToggle.Progress = target; return; }
            // The 12 ms timer is created once and reused, so its Tick handler is attached only one
            // time.
            if (_navAnim == null) { _navAnim = new System.Windows.Forms.Timer { Interval = 12 }; _navAnim.Tick += (s, e) => NavTick(); }
            _navAnim.Start();
        }

        /// <summary>
        /// Moves Progress by 0.25 per tick, so a full 0→1 change takes four ticks. Min and Max make
        /// it land exactly on the target, which keeps the equality check that stops the timer
        /// reliable.
        /// </summary>
        void NavTick()
        {
            double target = _navCollapsed ? 1 : 0;
            double p = _navToggle.Progress;
            if (p < target) p = Math.Min(target, p + 0.25); else if (p > target) p = Math.Max(target, p - 0.25);
            _navToggle.Progress = p;
            if (p == target) _navAnim.Stop();
        }

        // only queues the task if the form's window handle exists (otherwise it throws)
        void BeginInvokeSafe(Action a) { if (IsHandleCreated) { try { BeginInvoke(a); } catch { } } }

        /// <summary>
        /// Must run after BuildShell, because it adds the button column to _rail.
        /// </summary>
        void BuildNav()
        {
            FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Raised, AutoScroll = true };
            _navFlow = flow;
            // Each entry holds the section key, the icon key and a label whose \n splits it across
            // two lines.
            foreach (string[] n in new string[][] {
                new string[]{ SecHome,      "home",  "Home" },
                new string[]{ SecClone,     "chip",  "Smart\nClone" },
                new string[]{ "BIN LAB",    "flask", "Bin\nLab" },
                new string[]{ "ADB LAB",    "android","ADB\nLab" },
                new string[]{ "WEBOS STUDIO","tv",   "webOS\nStudio" },
                new string[]{ SecCommunity, "chat",  "Chat" },
                new string[]{ SecVideos,  "video", "Videos" },
                new string[]{ SecLibrary,   "book",  "Fix\nLibrary" },
                new string[]{ SecProfile,   "user",  "Profile" } })
            {
                // No NavButton is created for the library entry, so it never appears in _nav.
                if (n[0] == SecLibrary) continue;        // FIX LIBRARY is not shown in the sidebar
                NavButton b = new NavButton(n[1], n[2], n[0]);
                // Each handler captures its own key copy, so every button opens its own section.
                string key = n[0]; b.Click += (s, e) => ShowSection(key);
                _nav.Add(b); flow.Controls.Add(b);
            }
            _rail.Controls.Add(flow);
        }

        // Jump to a page by nav key.
        void ShowPage(string key) { Page p; if (_pages.TryGetValue(key, out p)) { if (_tabs.SelectedTab == p) { OnTabChanged(); } else _tabs.SelectedTab = p; } }
        /// <summary>
        /// Reverse lookup by linear scan over _pages; a page that was never registered yields "".
        /// </summary>
        string PageKey(Page p) { foreach (KeyValuePair<string, Page> kv in _pages) if (kv.Value == p) return kv.Key; return ""; }

        /// <summary>
        /// Registers the page under its key; reusing a key replaces the earlier entry in the map.
        /// </summary>
        Page MakePage(string key) { Page p = new Page(key); _pages[key] = p; return p; }
    }
}
