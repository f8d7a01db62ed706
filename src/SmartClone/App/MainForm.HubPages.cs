/*
 * Builds the hub pages of the main window: the home page, three web pages, the simulator page, a
 * placeholder page and the profile page. BuildHubPages calls each builder once; each builder
 * creates its page with MakePage, adds it to _tabs and fills it with controls. Several controls
 * are kept in fields (_homeDev, _homeScroll, _notifPage, _simHost, _profAccount, _profDevice and
 * the _pd* detail labels) so other code can update them later. FillProfileDetails copies the
 * sign-in profile into the detail labels and returns early until BuildProfilePage has created
 * those labels.
 */
using System.Drawing.Drawing2D;
using WinForms = System.Windows.Forms;

namespace SmartClone.App;

public partial class MainForm : WinForms.Form
{
    // Refreshes the profile page's personal-details card from sign-in profile.
    private void FillProfileDetails()
    {
        // All _pd* labels are assigned together in BuildProfilePage, so checking one is enough to
        // tell whether the page exists; before that, a call does nothing.
        if (_pdName == null) return;
        // Profile can be null while signed out or while details are still loading, so every field
        // below has a fallback when p is null.
        Auth.UserProfile? p = Auth.Profile;
        // Empty/missing values show as an em dash - never a blank gap.
        string V(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();
        // The name falls back to Auth.Name when there is no profile or its name is empty, and V
        // still turns a blank fallback into the dash.
        _pdName.Text = V(p != null && p.Name.Length > 0 ? p.Name : Auth.Name);
        // Age is an int, so zero or a negative value stands for "not given" and shows the dash
        // instead of "0".
        _pdAge.Text = p != null && p.Age > 0 ? p.Age.ToString() : "—";
        _pdShop.Text = V(p != null ? p.ShopName : null);
        // One address field: legacy accounts have only `address`, so relabel the
        // street row instead of leaving it blank.
        bool legacyAddr = p != null && p.ShopName.Length == 0 && p.Street.Length == 0
                          && p.City.Length == 0 && p.Address.Length > 0;
        // The key label is also rewritten in the normal case, so a page that once showed "Address"
        // switches back when the profile gains street or city data.
        _pdStreetKey.Text = legacyAddr ? "Address" : "Street / area";
        _pdStreet.Text = V(p == null ? null : (legacyAddr ? p.Address : p.Street));
        _pdCity.Text = V(p != null ? p.City : null);
        _pdPin.Text = V(p != null ? p.Pincode : null);
        // Skill level is stored as a code and turned into text by Auth.SkillLabel before it is
        // shown.
        _pdSkill.Text = V(p != null ? Auth.SkillLabel(p.SkillLevel) : null);
        // Three states are picked in order: signed out, then signed in with no profile yet, then
        // profile present.
        _pdNote.Text = !Auth.SignedIn ? "Sign in to see your details."
            : p == null ? "Loading your details…"
            : "To change these, open the BRASALIA mobile app › Profile › Personal Information.";
    }

    /// <summary>
    /// Hub-style pages: a tile-based home, the web pages for chat, videos and
    /// notifications, the simulator and the profile page.
    /// </summary>
    private void BuildHubPages()
    {
        // Builds every page in order; each builder adds its own page to _tabs.
        BuildHomePage();
        BuildWebPage(SecCommunity, "community.html");
        BuildWebPage(SecVideos, "videos.html");
        BuildWebPage(SecNotifications, "notifications.html");
        // Keeps a direct reference to the notifications page by reading back the page just built
        // under SecNotifications.
        _notifPage = _pages[SecNotifications];

        BuildSimulatorPage();
        BuildProfilePage();
        BuildPlannedPage(SecLibrary, "book", "Fix Library", "Known fixes, searchable by board and fault.",
            new[] { "Fixes by TV board and fault", "Boot-log symptoms linked to their fix", "Dumps and firmware notes per model" });
    }

    /// <summary>
    /// Home page: a welcome header, tool categories of tiles and a
    /// what's-new list.
    /// </summary>
    private void BuildHomePage()
    {
        // The page is registered in _tabs before any content is added.
        Page page = MakePage(SecHome);
        _tabs.Add(page);

        // The outer ScrollPanel holds a single auto-sized column, so the page scrolls as a whole
        // once the column is taller than the viewport.
        var scroll = new ScrollPanel
        {
            Dock = WinForms.DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.Bg,
            Padding = new WinForms.Padding(16, 8, 16, 16)
        };
        var col = new WinForms.FlowLayoutPanel
        {
            Location = new System.Drawing.Point(16, 8),
            AutoSize = true,
            FlowDirection = WinForms.FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.Bg
        };
        col.Controls.Add(new WinForms.Label
        {
            Text = "Welcome to BRASALIA Repair Hub",
            AutoSize = true,
            Font = Theme.F("Segoe UI", 20, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.Fg,
            Margin = new WinForms.Padding(0, 0, 0, 2)
        });
        col.Controls.Add(new WinForms.Label
        {
            Text = "Tools, videos and the technician community - everything for TV repair in one place.",
            AutoSize = true,
            Font = Theme.UI,
            ForeColor = Theme.Muted,
            Margin = new WinForms.Padding(2, 0, 0, 6)
        });
        // Starts with no text; the field is kept so other code can fill in this line.
        _homeDev = new WinForms.Label
        {
            AutoSize = true,
            Font = Theme.UIBold,
            ForeColor = Theme.Brand,
            Margin = new WinForms.Padding(2, 0, 0, 18)
        };
        col.Controls.Add(_homeDev);

        // Hub category groups. Stays in the VISIBLE left column (the column
        // advances past a group taller than the page instead of splitting it) -
        // so nothing ever moves behind the floating chat panel. Each group's
        // tiles reflow (wrap) / un-reflow with the window width.
        var flows = new System.Collections.Generic.List<WinForms.FlowLayoutPanel>();
        // Each group adds an upper-case heading and a wrapping tile row to the column, and records
        // the row in flows so relayout can limit its width.
        WinForms.FlowLayoutPanel Group(string title)
        {
            var f = new WinForms.FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = WinForms.FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = Theme.Bg,
                Margin = new WinForms.Padding(0, 0, 0, 0)
            };
            col.Controls.Add(new WinForms.Label
            {
                Text = title.ToUpperInvariant(),
                AutoSize = true,
                Font = Theme.BtnSm,
                ForeColor = Theme.FgDim,
                Margin = new WinForms.Padding(2, 4, 0, 6)
            });
            col.Controls.Add(f);
            flows.Add(f);
            return f;
        }
        // Wires the tile's click to the navigation action and adds the tile to the group's row.
        void Add(WinForms.FlowLayoutPanel f, HubTile t, System.Action go)
        { t.Click += (s, e) => go(); f.Controls.Add(t); }

        var smart = Group("Smart Clone tools");
        Add(smart, new HubTile("tv", "Simulator", "Practise all six Smart Clone modes on a 3D bench - TCON, UART, IC, IR and more.", "New"), () => ShowSection(SecClone, "CD_TCON_EMBEDDED"));
        // The badge reads "Premium" only when IsLocked reports the mode as locked; otherwise no
        // badge is passed.
        Add(smart, new HubTile("chip", "IC Programmer", "EEPROM and SPI flash: detect, read, write, verify.", IsLocked("IC PROGRAMMING") ? "Premium" : null), () => ShowSection(SecClone, "IC_PROGRAMMING"));
        Add(smart, new HubTile("terminal", "UART Terminal", "Boot logs and console commands, with keyword colours.", IsLocked("UART") ? "Premium" : null), () => ShowSection(SecClone, "UART"));

        var labs = Group("Repair labs");
        Add(labs, new HubTile("flask", "Bin Lab", "eMMC dumps: partitions of every brand, Netflix Fixer, RT809H converter.", "New"), () => ShowPage("BIN LAB"));
        Add(labs, new HubTile("android", "ADB Lab", "Android TV over ADB: apps, launcher, recovery, remote, shell.", "New"), () => ShowPage("ADB LAB"));
        Add(labs, new HubTile("tv", "webOS Studio", "LG webOS logo and firmware tools.", null), () => ShowPage("WEBOS STUDIO"));

        var learn = Group("Learn and ask");
        Add(learn, new HubTile("chat", "Chat", "Technician groups - the same chats as the BRASALIA mobile app.", "New"), () => ShowSection(SecCommunity));
        Add(learn, new HubTile("video", "Videos", "Repair courses and lessons - the same videos as the mobile app.", "New"), () => ShowSection(SecVideos));

        col.Controls.Add(new WinForms.Label
        {
            Text = "WHAT'S NEW",
            AutoSize = true,
            Font = Theme.BtnSm,
            ForeColor = Theme.FgDim,
            Margin = new WinForms.Padding(2, 4, 0, 6)
        });
        // Each what's-new line is a bulleted label limited to 940 pixels wide, so long lines wrap
        // instead of widening the column.
        foreach (string line in new string[]
        {
            "ADB Lab - install / uninstall apps, change or disable the launcher, recovery and sideload, remote keys, screenshot.",
            "Bin Lab reads Amlogic, LG webOS, MediaTek, HiSilicon and Realtek partition tables, and Android super partitions.",
            "Bin Lab opens RT809H dumps cut into .part1, .part2 ... as one dump.",
            "eMMC Converter - UFI / JTAG dump to RT809H files (4 GB pieces) and back."
        })
            col.Controls.Add(new WinForms.Label
            {
                Text = "•  " + line,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(940, 0),
                Font = Theme.UI,
                ForeColor = Theme.Fg,
                Margin = new WinForms.Padding(2, 0, 0, 4)
            });

        scroll.Controls.Add(col);
        // Wrap/unwrap each group's tiles with the window width, AND when this
        // page regains visibility.
        System.Action relayout = () =>
        {
            // Leaves 32 pixels for padding and never goes below 340; for example, a client width
            // of 1000 gives 968, and 300 gives 340. A zero height in MaximumSize leaves the height
            // unlimited, so only the width makes the tiles wrap.
            int wide = Math.Max(340, scroll.ClientSize.Width - 32);
            foreach (WinForms.FlowLayoutPanel f in flows)
                f.MaximumSize = new System.Drawing.Size(wide, 0);
        };
        scroll.SizeChanged += (s, e) => relayout();
        scroll.VisibleChanged += (s, e) =>
        {
            // Runs only when the panel becomes visible, not when it is hidden, because a hidden
            // panel's size is not worth laying out for.
            if (((WinForms.Control?)s)?.Visible == true)
                relayout();
        };
        // Kept in a field so other code can reach the home scroll area.
        _homeScroll = scroll;
        // Parallax: the mascot is parented to the page (above the scroll area) so
        // it never drifts left with the content - it reads its offset back and
        // counter-shifts its own X, bobbing in place at head height.
        scroll.Scroll += (s, e) =>
        {
            // Stays at (0, 0) if the property read below fails.
            System.Drawing.Point loc = default;
            // AutoScrollPosition is read through reflection on the runtime type; in WinForms its
            // coordinates are zero or negative once the content has scrolled.
            System.Reflection.PropertyInfo? off = scroll.GetType().GetProperty("AutoScrollPosition");
            if (off?.GetValue(scroll, null) is System.Drawing.Point p) loc = p;
            // The offset is only stored here; whatever draws the mascot reads _mascotOffset.
            _mascotOffset = new System.Drawing.Point(loc.X, loc.Y);
        };

        scroll.MouseWheel += (s, e) =>
        {
            // LargestScrollable is asked about the column before the page's own scroll range is
            // checked.
            int inner = LargestScrollable(scroll.Controls);
            // Wheel down (negative Delta) moves the view 120 pixels down; wheel up moves it 120
            // pixels up.
            int delta = e.Delta < 0 ? 120 : -120;
            // Takes this branch when the page's scroll range is larger than the viewport and the
            // viewport has a real height.
            if (scroll.VerticalScroll.Maximum + 120 > scroll.ClientSize.Height && scroll.ClientSize.Height > 0)
            {
                // Page itself scrolls (viewport shorter than content): advance
                // it and swallow, so no element below underneath can rubberband.
                if (scroll.VerticalScroll.Visible)
                    scroll.VerticalScroll.Value = Math.Max(scroll.VerticalScroll.Minimum,
                        Math.Min(scroll.VerticalScroll.Maximum - scroll.VerticalScroll.LargeChange + 1,
                                 scroll.VerticalScroll.Value + delta));
                ((WinForms.HandledMouseEventArgs)e).Handled = true;
                // The event is marked handled, which assumes WinForms passed a
                // HandledMouseEventArgs; the cast would throw for any other type.
                return;
            }
            // Nothing to move when LargestScrollable returns zero or less.
            if (inner <= 0) return;
            // The step is applied to the value LargestScrollable returned; the position is set
            // only when the result stays positive, so scrolling up past the top is ignored.
            inner += delta;
            if (inner > 0)
                scroll.AutoScrollPosition = new System.Drawing.Point(0, inner);
        };

        // The chat panel is built before anything is added to the page so it can be added last,
        // after the chat bar.
        WinForms.Panel chat = BuildChatPanel();

        page.Controls.Add(scroll);
        // The mascot is added to the page rather than to the scroll panel, so scrolling the
        // content does not move it.
        page.Controls.Add(BuildHomeMascot());
        page.Controls.Add(BuildChatBar());
        page.Controls.Add(chat);
        // Keeps the chat panel and bar placed to match the page size whenever the page is resized.
        page.Resize += (s, e) => RefreshChatLayout();

        // Started once, after all home-page controls exist.
        StartMenuCue();
        StartGaze();
    }

    /// <summary>
    /// A web hub page: the shared WebPage host under its own page key.
    /// </summary>
    private void BuildWebPage(string key, string file, string? liveUrl = null)
    {
        // Every web page uses the same WebPage host with the same flags; only the file name, the
        // page key and the optional live address differ.
        Page page = MakePage(key);
        _tabs.Add(page);
        page.Controls.Add(new WebPage(file, liveUrl, false, true, null, true, false, false, false));
    }

    /// <summary>
    /// The Simulator page - the simulator panels (TCON, IC programming,
    /// UART, IR, partitions, BIN) as a local web bundle with its live address.
    /// </summary>
    private void BuildSimulatorPage()
    {
        // The page key is the literal "SIMULATOR", not a Sec constant like the other pages.
        Page page = MakePage("SIMULATOR");
        _tabs.Add(page);
        // Kept in _simHost so other code can reach the simulator host after the page is built.
        _simHost = new SimHost("sim/index.html", SimLiveUrl);
        page.Controls.Add(_simHost);
    }

    /// <summary>
    /// Builds a placeholder page: a header tile with a "Coming soon" badge, a bulleted list of
    /// plans and a closing note.
    /// </summary>
    private void BuildPlannedPage(string key, string icon, string title, string lead, string[] plans)
    {
        Page page = MakePage(key);
        _tabs.Add(page);
        var scroll = new ScrollPanel
        {
            Dock = WinForms.DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.Bg,
            Padding = new WinForms.Padding(16)
        };
        var col = new WinForms.FlowLayoutPanel
        {
            Location = new System.Drawing.Point(16, 16),
            AutoSize = true,
            FlowDirection = WinForms.FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.Bg
        };
        // No click handler is attached and the cursor stays the default arrow, so the tile is only
        // for display; its height reuses RailW.
        var hero = new HubTile(icon, title, lead, "Coming soon")
        {
            Size = new System.Drawing.Size(620, RailW),
            Cursor = WinForms.Cursors.Default,
            Tint = Theme.Info,
            Margin = new WinForms.Padding(0, 0, 0, 18)
        };
        col.Controls.Add(hero);
        col.Controls.Add(new WinForms.Label
        {
            Text = "WHAT IS PLANNED",
            AutoSize = true,
            Font = Theme.BtnSm,
            ForeColor = Theme.FgDim,
            Margin = new WinForms.Padding(2, 0, 0, 8)
        });

        // Plan lines wrap at 760 pixels, the same width as the closing note.
        foreach (string item in plans)
            col.Controls.Add(new WinForms.Label
            {
                Text = "•  " + item,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(760, 0),
                Font = Theme.UI,
                ForeColor = Theme.Fg,
                Margin = new WinForms.Padding(2, 0, 0, 6)
            });
        col.Controls.Add(new WinForms.Label
        {
            Text = "This part of the hub is being built. The Smart Clone tools work today - open them from the left bar.",
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(760, 0),
            Font = Theme.Small,
            ForeColor = Theme.Muted,
            Margin = new WinForms.Padding(2, 14, 0, 0)
        });

        scroll.Controls.Add(col);
        page.Controls.Add(scroll);
    }

    /// <summary>
    /// Profile page: account (log out), personal details read from sign-in,
    /// the Smart Clone tool, and the app/version block.
    /// </summary>
    private void BuildProfilePage()
    {
        // Same scroll-and-column layout as the placeholder page, with fixed-size cards stacked top
        // to bottom.
        Page page = MakePage(SecProfile);
        _tabs.Add(page);
        var scroll = new ScrollPanel
        {
            Dock = WinForms.DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.Bg,
            Padding = new WinForms.Padding(16)
        };
        var col = new WinForms.FlowLayoutPanel
        {
            Location = new System.Drawing.Point(16, 16),
            AutoSize = true,
            FlowDirection = WinForms.FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.Bg
        };

        // The card height is 66 pixels of frame plus the body height; for example, the details
        // card gets 66 + 198 = 264.
        Card Section(string title, int body)
        {
            var card = new Card(title, "◉", Theme.Brand, 14)
            {
                Size = new System.Drawing.Size(640, 66 + body),
                Margin = new WinForms.Padding(0, 0, 0, 14)
            };
            col.Controls.Add(card);
            return card;
        }
        // Builds a one-line, 24-pixel info row that is cut off with an ellipsis instead of
        // wrapping.
        WinForms.Label Info(string text) => new WinForms.Label
        {
            Text = text,
            Dock = WinForms.DockStyle.Top,
            Height = 24,
            ForeColor = Theme.Fg,
            Font = Theme.UI,
            BackColor = Theme.Surface,
            AutoEllipsis = true
        };

        // The body of 64 is the 40-pixel button row plus one 24-pixel info line.
        Card acc = Section("ACCOUNT", 64);
        // Starts empty; the field is kept so the account line can be filled in later.
        _profAccount = Info("");
        var accRow = new WinForms.FlowLayoutPanel
        {
            Dock = WinForms.DockStyle.Top,
            Height = 40,
            BackColor = Theme.Surface,
            Margin = new WinForms.Padding(0)
        };
        // The log-out button exists only when Register.GateEnabled() returns true; otherwise the
        // row is still added but stays empty.
        if (Register.GateEnabled())
        {
            ToolButton logout = MakeButton("Log out…", "ghost", 0);
            logout.Click += (s, e) => DoLogout();
            accRow.Controls.Add(logout);
        }
        // The row is added before the info line, so with top docking the info line sits above the
        // buttons.
        acc.Body.Controls.Add(accRow);
        acc.Body.Controls.Add(_profAccount);

        // The real details the user gave at sign-up - name, age, shop, address.
        Card detCard = Section("MY DETAILS", 198);
        // The value label is added before the key label, so the left-docked key is laid out first
        // and the filled value takes the remaining width.
        WinForms.Label[] DetPair(string key)
        {
            var row = new WinForms.Panel { Dock = WinForms.DockStyle.Top, Height = 24, BackColor = Theme.Surface };
            var lbl = new WinForms.Label
            {
                Text = key, Dock = WinForms.DockStyle.Left, Width = 140,
                ForeColor = Theme.Muted, Font = Theme.UI, BackColor = Theme.Surface
            };
            var val = new WinForms.Label
            {
                Text = "—", Dock = WinForms.DockStyle.Fill,
                ForeColor = Theme.Fg, Font = Theme.UIBold,
                BackColor = Theme.Surface, AutoEllipsis = true, UseMnemonic = false
            };
            row.Controls.Add(val);
            row.Controls.Add(lbl);
            return new[] { lbl, val };
        }
        // The note is added to the card body before the rows, so with top docking it ends up below
        // them.
        _pdNote = new WinForms.Label
        {
            Dock = WinForms.DockStyle.Top, Height = 30,
            ForeColor = Theme.FgDim, Font = Theme.Small, BackColor = Theme.Surface,
            TextAlign = System.Drawing.ContentAlignment.BottomLeft
        };
        var detRows = new System.Collections.Generic.List<WinForms.Control>();
        // Each tuple stores the new labels into fields; only the street row keeps its key label
        // too, because FillProfileDetails renames it for address-only profiles.
        foreach (var (key, sink) in new(string, Action<WinForms.Label, WinForms.Label>)[]
        {
            ("Name", (l, v) => _pdName = v),
            ("Age", (l, v) => _pdAge = v),
            ("Shop name", (l, v) => _pdShop = v),
            ("Street / area", (l, v) => { _pdStreetKey = l; _pdStreet = v; }),
            ("City", (l, v) => _pdCity = v),
            ("PIN code", (l, v) => _pdPin = v),
            ("Skill level", (l, v) => _pdSkill = v),
        })
        {
            WinForms.Label[] pair = DetPair(key);
            sink(pair[0], pair[1]);
            // The parent is the row panel that DetPair created, so the whole row is collected for
            // the card body.
            detRows.Add(pair[0].Parent!);
        }
        detCard.Body.Controls.Add(_pdNote);
        // Top-docked rows stack in reverse add order - add them reversed so
        // "Name" is the top row.
        for (int i = detRows.Count - 1; i >= 0; i--)
            detCard.Body.Controls.Add(detRows[i]);
        // Fills the labels right away; the sign-in state at build time decides what first shows.
        FillProfileDetails();

        // Again 40 pixels of buttons plus one 24-pixel info line.
        Card dev = Section("SMART CLONE TOOL", 64);
        // Starts empty, like the account line.
        _profDevice = Info("");
        var devRow = new WinForms.FlowLayoutPanel
        {
            Dock = WinForms.DockStyle.Top,
            Height = 40,
            BackColor = Theme.Surface
        };
        ToolButton nav = MakeButton("Open Smart Clone", "accent", 0);
        nav.Click += (s, e) => ShowSection(SecClone);
        ToolButton fw = MakeButton("Firmware update", "ghost", 0);
        fw.Click += (s, e) => ShowPage("FIRMWARE UPDATE");
        devRow.Controls.AddRange(new WinForms.Control[] { nav, fw });
        dev.Body.Controls.Add(devRow);
        dev.Body.Controls.Add(_profDevice);

        // The body of 88 holds the button row plus two info lines: 40 + 24 + 24.
        Card app = Section("APP", 88);
        var appRow = new WinForms.FlowLayoutPanel
        {
            Dock = WinForms.DockStyle.Top,
            Height = 40,
            BackColor = Theme.Surface
        };
        ToolButton upd = MakeButton("Check for updates", "primary", 0);
        // The true argument is passed to CheckForUpdates because the check was asked for from this
        // button.
        upd.Click += (s, e) => CheckForUpdates(true);
        ToolButton dir = MakeButton("Settings folder", "ghost", 0);
        // Opens the settings directory through the shell.
        dir.Click += (s, e) => ShellOpen(Settings.Dir);
        appRow.Controls.AddRange(new WinForms.Control[] { upd, dir });
        app.Body.Controls.Add(appRow);
        app.Body.Controls.Add(Info("JALDATEC Electronics Private Limited   ·   www.brasalia.example"));
        // Added after the company line, so with top docking this line shows above it.
        app.Body.Controls.Add(Info("BRASALIA Repair Hub  2.2"));

        scroll.Controls.Add(col);
        page.Controls.Add(scroll);
    }
}
