/*
 * Builds the USB Lab screen, which assembles a TV configuration folder on a USB drive from a
 * library of board, panel and remote packages. UsbReload scans the library folder into three
 * name-to-path maps (_usbBases, _usbPanels, _usbRemotes), then rebuilds the board tab strip,
 * refills the panel and remote combos and refreshes the boot logo preview. Picking a board tab
 * sets _usbBoardKey; that key, the two combo selections and the optional _usbLogoOverride drive
 * UsbBuild. UsbBuild copies the board's tvconfig folder, then lays the chosen Panel folder, IR
 * folder and logo over it on a worker thread. It reports through UsbL and UsbSay, which post to
 * the UI thread via Ui. BuildUsbBoardView must run before UsbReload, because the reload writes
 * into the controls it creates.
 */
namespace SmartClone.App;

public partial class MainForm
{
    // Board main pill -> its view.
    private void UsbSelectMain(string key)
    {
        // The pill whose key matches is drawn as "primary" and all the others as "ghost". Any key
        // other than "board" or "oneplus" shows only the realme view and brings it to the front,
        // so an unknown key falls through to that view.
        _usbMainKey = key;
        foreach (var kv in _usbMainTabs) kv.Value.Kind = kv.Key == key ? "primary" : "ghost";
        if (_usbBoardView is not null) _usbBoardView.Visible = key == "board";
        if (_usbOpView is not null) _usbOpView.Visible = key == "oneplus";
        if (_usbRmView is not null) _usbRmView.Visible = key == "realme";
        var cur = key == "board" ? _usbBoardView : key == "oneplus" ? _usbOpView : _usbRmView;
        cur?.BringToFront();
    }

    /// <summary>Board panel swap — the tab rail + BOOT LOGO card.</summary>
    private Panel BuildUsbBoardView()
    {
        // WinForms docks controls in reverse order of addition. The logo card and the tab strip
        // are added after their Fill siblings, so they claim the right and top edges first, and
        // the Fill panels take what is left.
        var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        var left = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(12, 4, 12, 12) };
        _usbBoardStrip = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 42, WrapContents = false,
            BackColor = Theme.Bg, Padding = new Padding(0, 0, 0, 4)
        };
        var scroll = new ScrollPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
        var column = AdbColumn([UsbSourceCard(), UsbBuildCard(), UsbResultCard()]);
        column.Dock = DockStyle.Top;
        scroll.Controls.Add(column);
        // The minimum scroll size follows the stacked column's height plus a 12 px margin. If the
        // three cards are taller than the visible area, the column scrolls instead of being
        // clipped.
        scroll.AutoScrollMinSize = new Size(560, column.Height + 12);
        left.Controls.Add(scroll);
        left.Controls.Add(_usbBoardStrip);

        var logoCard = new Card("BOOT LOGO", "tv", Theme.AccentHov, 10)
        { Dock = DockStyle.Right, Width = 400 };
        _usbLogo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Overlay, Margin = new Padding(0) };
        var logoBottom = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Theme.Surface };
        var logoPick = AdbBtn("Change…", "ghost", UsbPickLogo);
        logoPick.Location = new Point(0, 6);
        logoPick.Margin = new Padding(0);
        // Clearing the override makes UsbUpdateLogo fall back to the selected board's own
        // bootlogo.jpg, if that file exists.
        var logoClear = AdbBtn("Use default", "ghost", () => { _usbLogoOverride = null; UsbUpdateLogo(); });
        logoClear.Location = new Point(102, 6);
        logoClear.Margin = new Padding(0);
        _usbLogoName = new Label { Text = "(from the board)", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Small, Location = new Point(2, 42) };
        logoBottom.Controls.AddRange([logoPick, logoClear, _usbLogoName]);
        logoCard.Body.Controls.Add(_usbLogo);
        logoCard.Body.Controls.Add(logoBottom);

        page.Controls.Add(left);
        page.Controls.Add(logoCard);
        return page;
    }

    /// <summary>
    /// The fixed 72 px width and right alignment make the labels on different rows end at the same
    /// x, so the fields after them line up.
    /// </summary>
    private static Label UsbLbl(string t) => new()
    {
        Text = t, AutoSize = false, Width = 72, Height = 28, TextAlign = ContentAlignment.MiddleRight,
        ForeColor = Theme.Muted, Font = Theme.UIBold, Margin = new Padding(0, 4, 6, 0)
    };

    private Card UsbSourceCard()
    {
        var c = new Card("CONFIG LIBRARY", "flask", Theme.AccentHov, 10) { Height = 116 };
        // The folder field is pre-filled from the saved "usb_lib" setting, or UsbDefaultLib when
        // nothing is saved. UsbReload writes the setting back on every reload.
        _usbLib = Themed.Entry(420, _settings.Get("usb_lib", UsbDefaultLib));
        _usbLib.Margin = new Padding(0, 4, 6, 0);
        var row = AdbRow(42, UsbLbl("Folder"), _usbLib,
            AdbBtn("Browse…", "ghost", UsbBrowseLib),
            AdbBtn("Reload", "accent", UsbReload));
        var hint = AdbHint("The folder holding your panels / remotes libraries and the board tvconfig templates.", 24);
        AdbStack(c.Body, row, hint);
        return c;
    }

    private Card UsbBuildCard()
    {
        var c = new Card("PANEL + REMOTE", "usb", Theme.AccentHov, 10) { Height = 188 };
        // These combos are filled by UsbFill during UsbReload. Until a library is loaded they stay
        // empty.
        _usbPanel = Themed.Combo(400);
        _usbPanel.Margin = new Padding(0, 4, 0, 0);
        _usbRemote = Themed.Combo(320);
        _usbRemote.Margin = new Padding(0, 4, 0, 0);
        // This reference is kept in a field so that UsbBuild can disable the button while a build
        // runs and re-enable it on both success and failure.
        _usbBuildBtn = AdbBtn("BUILD TO USB…", "primary", UsbBuild, 0);
        _usbBuildBtn.Height = 36;
        AdbStack(c.Body,
            AdbRow(40, UsbLbl("Panel"), _usbPanel),
            AdbRow(40, UsbLbl("Remote"), _usbRemote),
            AdbRow(48, _usbBuildBtn));
        return c;
    }

    private Card UsbResultCard()
    {
        var c = new Card("RESULT", "terminal", Theme.AccentHov, 10) { Height = 208 };
        _usbStatus = new Label
        {
            Text = "Pick a board, then Build. Panel, remote and logo keep the board's own unless you change them.",
            ForeColor = Theme.Muted, Font = Theme.UIBold, AutoEllipsis = true,
            Dock = DockStyle.Top, Height = 26
        };
        _usbLog = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BackColor = Theme.LogBg, ForeColor = Theme.Muted,
            Font = Theme.Mono, BorderStyle = BorderStyle.None, WordWrap = false
        };
        AdbStack(c.Body, _usbStatus, _usbLog);
        return c;
    }

    // Display name for a board folder ("Realtek_Google_2k20" → "REALTEK GOOGLE 2K20").
    private static string UsbTabName(string folder)
        => folder.Replace("_", " ").ToUpperInvariant().Replace("G00GLE", "GOOGLE").Trim();

    /// <summary>
    /// Clears and recreates one tab per entry in _usbBases, in the dictionary's enumeration order.
    /// Each click handler captures its own copy of the key.
    /// </summary>
    private void UsbBuildBoardTabs()
    {
        _usbBoardStrip.Controls.Clear();
        _usbBoardTabs.Clear();
        foreach (var b in _usbBases)
        {
            var f = new ToolButton { Text = UsbTabName(b.Key), Kind = "ghost", Height = 34, Font = Theme.BtnSm, Margin = new Padding(0, 0, 6, 0) };
            f.FitWidth(RailW);                                         // one line, rail width
            var key = b.Key;
            f.Click += (_, _) => UsbSelectBoard(key);
            _usbBoardTabs[key] = f;
            _usbBoardStrip.Controls.Add(f);
        }
        // With no boards the strip is hidden and collapsed to height 0, so the scroll area takes
        // its space.
        bool any = _usbBases.Count > 0;
        _usbBoardStrip.Visible = any;
        _usbBoardStrip.Height = any ? 42 : 0;
        string first = null;
        // The loop takes only the first key in enumeration order and then stops. With an empty map
        // the board key is cleared, and the logo preview then shows only a custom override or the
        // "no boot logo" text.
        foreach (var k in _usbBases.Keys) { first = k; break; }
        if (first != null) UsbSelectBoard(first); else { _usbBoardKey = null; UsbUpdateLogo(); }
    }

    private void UsbSelectBoard(string key)
    {
        _usbBoardKey = key;
        // The selected board tab is marked "accent", which keeps it distinct from the "primary"
        // style of the main pills.
        foreach (var b in _usbBoardTabs) b.Value.Kind = b.Key == key ? "accent" : "ghost";
        UsbUpdateLogo();
    }

    private void UsbBrowseLib()
    {
        // The dialog opens at the typed folder only if that folder exists; otherwise it opens at
        // an empty path. Cancelling the dialog changes nothing and does not reload.
        using var fb = new FolderBrowserDialog { Description = "Pick the config library folder",
            SelectedPath = Directory.Exists(_usbLib.Text) ? _usbLib.Text : "" };
        if (fb.ShowDialog(this) == DialogResult.OK) { _usbLib.Text = fb.SelectedPath; UsbReload(); }
    }

    private void UsbReload()
    {
        // All three maps are emptied first, so a missing or unreadable library leaves the screen
        // with no boards, panels or remotes.
        _usbBases.Clear(); _usbPanels.Clear(); _usbRemotes.Clear();
        string root = (_usbLib.Text ?? "").Trim();
        // The trimmed path is saved even when the folder does not exist.
        _settings.Set("usb_lib", root);
        try
        {
            if (Directory.Exists(root))
            {
                // The key is the tvconfig folder's own name, not the board folder's name. If two
                // board folders hold tvconfig folders with the same name, only the one enumerated
                // first is kept, under its board folder's name. For example, A\X_tvconfig and
                // B\X_tvconfig give one entry, keyed "A" if A comes first.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // dedupe board packages
                foreach (var d in Directory.GetDirectories(root))
                {
                    var folder = Path.GetFileName(d);
                    // The panels and remotes subfolders are libraries of overlays, not boards, so
                    // the board scan skips them.
                    if (folder.Equals("panels", StringComparison.OrdinalIgnoreCase) ||
                        folder.Equals("remotes", StringComparison.OrdinalIgnoreCase)) continue;
                    var tv = UsbFindTvconfig(d);
                    if (tv is not null && seen.Add(Path.GetFileName(tv)))
                        _usbBases[folder] = tv;                                    // one per board model, named after the folder
                }
                var pd = Path.Combine(root, "panels");
                if (Directory.Exists(pd))
                    foreach (var d in Directory.GetDirectories(pd))
                        _usbPanels[Path.GetFileName(d)] = d;
                var rd = Path.Combine(root, "remotes");
                if (Directory.Exists(rd))
                    foreach (var d in Directory.GetDirectories(rd))
                        _usbRemotes[Path.GetFileName(d)] = d;
            }
        }
        catch { }

        UsbBuildBoardTabs();
        // UsbKeep is inserted as the first item and selected, so the default choice keeps the
        // board's own panel and remote.
        UsbFill(_usbPanel, _usbPanels.Keys, UsbKeep);
        UsbFill(_usbRemote, _usbRemotes.Keys, UsbKeep);
        UsbUpdateLogo();
        if (!Directory.Exists(root))
        { UsbSay("Library folder not found — set it above.", Theme.Warning); return; }
        // The status turns green only when at least one board was found. Panels and remotes alone
        // leave it as a warning.
        UsbSay($"{_usbBases.Count} board(s) · {_usbPanels.Count} panel(s) · {_usbRemotes.Count} remote(s) found.",
               _usbBases.Count > 0 ? Theme.Success : Theme.Warning);
    }

    /// <summary>
    /// Replaces all items. The optional first entry goes before the rest, and index 0 is selected
    /// whenever anything was added, so an empty list leaves no selection.
    /// </summary>
    private static void UsbFill(ComboBox c, IEnumerable<string> items, string first = null)
    {
        c.Items.Clear();
        if (first is not null) c.Items.Add(first);
        foreach (var i in items) c.Items.Add(i);
        if (c.Items.Count > 0) c.SelectedIndex = 0;
    }

    /// <summary>The tvconfig folder inside a board/panel/remote package — either named *_tvconfig, or
    /// holding a Panel\IR folder; it may sit one level down.</summary>
    private static string UsbFindTvconfig(string dir)
    {
        // Child folders are checked first, in enumeration order, and the first child that either
        // ends in "_tvconfig" or contains a Panel or IR folder wins. Only when no child qualifies
        // does the folder itself count, if it holds Panel or IR directly. The search goes one
        // level down and no deeper.
        foreach (var d in Directory.GetDirectories(dir))
        {
            if (Path.GetFileName(d).EndsWith("_tvconfig", StringComparison.OrdinalIgnoreCase)) return d;
            if (Directory.Exists(Path.Combine(d, "Panel")) || Directory.Exists(Path.Combine(d, "IR"))) return d;
        }
        if (Directory.Exists(Path.Combine(dir, "Panel")) || Directory.Exists(Path.Combine(dir, "IR"))) return dir;
        return null;
    }

    private void UsbPickLogo()
    {
        using var dlg = new OpenFileDialog { Title = "Boot logo", Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp|All files|*.*" };
        // A cancelled dialog leaves any earlier override in place.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _usbLogoOverride = dlg.FileName;
        UsbUpdateLogo();
    }

    private void UsbUpdateLogo()
    {
        // A custom override takes priority. Otherwise the preview uses bootlogo.jpg in the
        // selected board's tvconfig folder. If a chosen override file no longer exists, the "no
        // boot logo" text is shown.
        string path = _usbLogoOverride;
        bool custom = path is not null;
        if (!custom && _usbBoardKey is not null && _usbBases.TryGetValue(_usbBoardKey, out var bp))
        {
            var lg = Path.Combine(bp, "bootlogo.jpg");
            if (File.Exists(lg)) path = lg;
        }
        try
        {
            // The old image is detached from the PictureBox before it is disposed, so the control
            // never paints a disposed image.
            if (_usbLogo.Image is not null) { var old = _usbLogo.Image; _usbLogo.Image = null; old.Dispose(); }
            if (path is not null && File.Exists(path))
            {
                // GDI+ needs the source stream to stay open for an Image made by Image.FromStream.
                // Copying it into a new Bitmap lets both the stream and the file be closed
                // straight away, so the logo file is not held locked.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (var img = Image.FromStream(fs)) _usbLogo.Image = new Bitmap(img);
                _usbLogoName.Text = custom ? "new logo: " + Path.GetFileName(path) : "current package logo — Change… to replace";
                _usbLogoName.ForeColor = custom ? Theme.Accent : Theme.Muted;
            }
            else
            {
                _usbLogoName.Text = "no boot logo in this package — Change… to add one";
                _usbLogoName.ForeColor = Theme.Muted;
            }
        }
        catch { _usbLogoName.Text = "(can't preview)"; _usbLogoName.ForeColor = Theme.Muted; }
    }

    private void UsbBuild()
    {
        // The paths are resolved on the UI thread before the worker starts. Selecting UsbKeep, or
        // a name missing from the map, gives a null path, which means the board's own folder is
        // kept.
        if (_usbBoardKey is null) { UsbSay("Pick a board tab first.", Theme.Warning); return; }
        string basePath = _usbBases[_usbBoardKey];
        string pSel = _usbPanel.SelectedItem as string, rSel = _usbRemote.SelectedItem as string;
        string panelPath = pSel is not null && pSel != UsbKeep && _usbPanels.TryGetValue(pSel, out var pp) ? pp : null;
        string remotePath = rSel is not null && rSel != UsbKeep && _usbRemotes.TryGetValue(rSel, out var rp) ? rp : null;

        string baseName = Path.GetFileName(basePath);
        // The output goes into a subfolder named after the board's tvconfig folder, inside
        // whatever folder the user picks.
        using var fb = new FolderBrowserDialog { Description = "Choose the USB drive (or any folder). A '" + baseName + "' folder will be written there." };
        if (fb.ShowDialog(this) != DialogResult.OK) return;
        string outDir = Path.Combine(fb.SelectedPath, baseName);
        // No is the default button, so pressing Enter on this prompt cancels the build rather than
        // overwriting.
        if (Directory.Exists(outDir) && MessageBox.Show(this, outDir + "\n\nalready exists. Overwrite its panel / IR / logo files?",
                "USB Lab", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        _usbBuildBtn.Enabled = false;
        // Everything inside Task.Run runs off the UI thread, so every UI change goes through UsbL,
        // UsbSay or Ui.
        Ui(() => _usbLog.Clear());
        UsbSay("Building " + UsbTabName(_usbBoardKey) + "…", Theme.Info);
        Task.Run(() =>
        {
            try
            {
                UsbL("Board: " + UsbTabName(_usbBoardKey) + "  (" + baseName + ")");
                // Order matters. The whole board folder is copied first, and the Panel and IR
                // copies then merge over it, replacing same-named files and keeping any others.
                UsbCopyDir(basePath, outDir);                                      // mainboard tvconfig
                if (panelPath is not null)
                {
                    var ptv = UsbFindTvconfig(panelPath);
                    // Only the Panel subfolder of the panel package's tvconfig is taken. If it is
                    // not found, the board's copied Panel folder is left as it was.
                    var pnSrc = ptv is not null ? Path.Combine(ptv, "Panel") : null;
                    if (pnSrc is not null && Directory.Exists(pnSrc))
                    { UsbL("Panel: " + Path.GetFileName(panelPath)); UsbCopyDir(pnSrc, Path.Combine(outDir, "Panel")); }
                    else UsbL("Panel: no Panel folder found — kept the board's own");
                }
                else UsbL("Panel: kept the board's own (default)");
                if (remotePath is not null)
                {
                    var rtv = UsbFindTvconfig(remotePath);
                    // The remote overlay works the same way, using only the IR subfolder of the
                    // remote package.
                    var irSrc = rtv is not null ? Path.Combine(rtv, "IR") : null;
                    if (irSrc is not null && Directory.Exists(irSrc))
                    { UsbL("Remote: " + Path.GetFileName(remotePath)); UsbCopyDir(irSrc, Path.Combine(outDir, "IR")); }
                    else UsbL("Remote: no IR folder found — kept the board's own");
                }
                else UsbL("Remote: kept the board's own (default)");
                string lg = Path.Combine(outDir, "bootlogo.jpg");
                // A custom logo is copied over bootlogo.jpg. Otherwise a bootlogo.jpg that came
                // with the board copy is kept, and the last branch only reports that none exists.
                if (_usbLogoOverride is not null && File.Exists(_usbLogoOverride))
                { File.Copy(_usbLogoOverride, lg, true); UsbL("Boot logo: new (" + Path.GetFileName(_usbLogoOverride) + ")"); }
                else if (File.Exists(lg)) UsbL("Boot logo: kept the current one");
                else UsbL("Boot logo: none in this package (Android has no boot logo)");

                Ui(() =>
                {
                    UsbSay("Done — tvconfig written to:  " + outDir, Theme.Success);
                    _usbBuildBtn.Enabled = true;
                    // The guide dialog opens from the UI thread only after the button is
                    // re-enabled.
                    UsbShowDoneGuide(outDir);
                });
                LogOk("USB Lab: built " + baseName + " at " + outDir);
            }
            catch (Exception ex)
            {
                // Any exception from copying ends the build here, and the status shows the
                // innermost exception's message. Files already copied stay in the output folder.
                Ui(() => { UsbSay("Build failed: " + ex.GetBaseException().Message, Theme.Error); _usbBuildBtn.Enabled = true; });
            }
        });
    }

    // The "what to do on the TV" guide, shown after a successful build.
    private void UsbShowDoneGuide(string outDir)
    {
        try
        {
            using var dlg = new Form
            {
                Text = "USB ready — on the TV", FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Bg,
                ForeColor = Theme.Fg, Font = Theme.UI, AutoScaleDimensions = Theme.AutoScaleDims,
                AutoScaleMode = AutoScaleMode.Dpi, KeyPreview = true
            };
            Brand.Apply(dlg);
            const int contentW = 526;
            var scroll = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
            (string Title, string Body)[] steps =
            [
                ("Open the service menu first",
                 "Put the USB drive in only AFTER the service menu is open — you need a picture on screen to open it. No picture after a board swap usually means the panel setting does not match: get a picture first, then open the service menu."),
                ("Open “Update Datas”",
                 "Plug in the USB and wait a moment, then open Update Datas. OK on one item (Panel, Logo or IR) updates only that item. OK on the top Update Datas line updates the whole package."),
                ("Read the result list",
                 "A changed item shows success. An item that is not in your package shows null — that is normal."),
                ("Remove, then power-cycle",
                 "Take the USB out, switch the TV off and on, then check the picture, the boot logo and the remote.")
            ];
            // The number font and the title font are created with the same settings, so numbers
            // and titles match.
            var numFont = Theme.F("Segoe UI Semibold", 11f);
            var titleFont = Theme.F("Segoe UI Semibold", 11f);
            var bodyFont = Theme.F("Segoe UI", 10f);
            int y = 14;
            for (int i = 0; i < steps.Length; i++)
            {
                // A C# for-loop variable is shared across iterations, so this copy is needed:
                // without it every badge's Paint handler would draw the final value of i.
                int idx = i + 1;
                string title = steps[i].Title, body = steps[i].Body;
                // The body height is measured with word wrap at the content width, plus 4 px. A
                // long body therefore grows its label and pushes the later steps down.
                int bh = TextRenderer.MeasureText(body, bodyFont, new Size(contentW, 0), TextFormatFlags.WordBreak).Height + 4;
                var titleLbl = new Label { Text = title, Font = titleFont, ForeColor = Theme.Fg, BackColor = Theme.Bg,
                    AutoSize = false, UseMnemonic = false, Location = new Point(52, y), Size = new Size(contentW, 22) };
                var bodyLbl = new Label { Text = body, Font = bodyFont, ForeColor = Theme.Muted, BackColor = Theme.Bg,
                    AutoSize = false, UseMnemonic = false, Location = new Point(52, y + 24), Size = new Size(contentW, bh) };
                var num = new Panel { Bounds = new Rectangle(8, y, 30, 30), BackColor = Theme.Bg };
                num.Paint += (_, e) =>
                {
                    var g = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    var r = num.ClientRectangle;
                    using (var brush = new SolidBrush(Theme.AccentBg))
                        g.FillEllipse(brush, 0, 0, r.Width - 1, r.Height - 1);
                    TextRenderer.DrawText(g, idx.ToString(), numFont, r,
                        Theme.Light ? Theme.Accent : Theme.AccentHov,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                };
                scroll.Controls.Add(num); scroll.Controls.Add(titleLbl); scroll.Controls.Add(bodyLbl);
                // Each step takes its 24 px title row, the measured body and a 16 px gap. For
                // example, bh = 40 moves the next step 80 px lower.
                y += 24 + bh + 16;
            }
            const string note = "Note:  Android TV and Google TV packages cannot be mixed. " +
                "A panel pack must match the type of your package.";
            var noteFont = Theme.F("Segoe UI", 9.5f);
            int pad = 12, noteW = contentW + 42;
            // The note is measured at its inner width, its full width minus the padding on both
            // sides, and 18 px is added for the 8 px top and bottom padding plus some slack.
            int nh = TextRenderer.MeasureText(note, noteFont, new Size(noteW - 2 * pad, 0), TextFormatFlags.WordBreak).Height + 18;
            var noteLbl = new Label { Text = note, Font = noteFont,
                ForeColor = Theme.Light ? Theme.Warning : Theme.WarningHov, BackColor = Theme.WarningBg,
                AutoSize = false, UseMnemonic = false, Padding = new Padding(pad, 8, pad, 8),
                Location = new Point(8, y), Size = new Size(noteW, nh) };
            scroll.Controls.Add(noteLbl);
            // The content height sets only the vertical scroll size; a width of 0 means no
            // horizontal scrolling.
            int totalH = y + nh + pad + 2;
            scroll.AutoScrollMinSize = new Size(0, totalH);

            const int bottomH = 58;
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = bottomH, BackColor = Theme.Bg };
            var got = new ToolButton { Text = "GOT IT", Kind = "primary", Height = 38 };
            got.FitWidth(120);
            got.Width = Math.Max(got.Width, 120);
            var openFolder = new ToolButton { Text = "Open USB folder", Kind = "ghost", Height = 38 };
            openFolder.FitWidth(150);
            // The button is placed 14 px from the right edge of the 600 px wide client area,
            // matching the 14 px left inset of the folder button.
            got.Location = new Point(600 - got.Width - 14, 10);
            openFolder.Location = new Point(14, 10);
            got.Click += (_, _) => dlg.Close();
            // Errors from opening the folder are swallowed, so the dialog stays open.
            openFolder.Click += (_, _) => { try { ShellOpen(outDir); } catch { } };
            bottom.Controls.Add(got); bottom.Controls.Add(openFolder);

            var band = Brand.Band("USB ready", "On the TV — 4 easy steps", 50);

            // The body height is capped at 560. For example, totalH = 700 gives winH = 560 and a
            // client height of 50 + 560 + 58 = 668, and the rest is reached by scrolling.
            int winH = Math.Min(totalH, 560);                  // header 50 + body + button bar 58
            dlg.ClientSize = new Size(600, 50 + winH + 58);
            // The scroll panel is added first, so the bottom bar and the band are docked before it
            // fills the remaining space.
            dlg.Controls.Add(scroll); dlg.Controls.Add(bottom); dlg.Controls.Add(band);
            dlg.AcceptButton = got; dlg.CancelButton = got;
            // KeyPreview lets the form see Enter and Escape before the focused control does, so
            // either key closes the guide.
            dlg.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Enter) dlg.Close(); };
            dlg.ShowDialog(this);
        }
        catch { }                                              // the guide is cosmetic — never break the build result
    }

    /// <summary>Copy src → dst entirely (merging over a non-empty dst).</summary>
    private void UsbCopyDir(string src, string dst)
    {
        // Works recursively and depth-first. Existing files are overwritten and extra files
        // already in dst are kept. Each copied file name is logged indented, and any IO error
        // propagates to the caller.
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
        { File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true); UsbL("   " + Path.GetFileName(f)); }
        foreach (var d in Directory.GetDirectories(src))
            UsbCopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>
    /// Can be called from any thread, because the label update is posted through Ui.
    /// </summary>
    private void UsbSay(string text, Color color)
        => Ui(() => { _usbStatus.Text = text; _usbStatus.ForeColor = color; });

    /// <summary>
    /// The disposed check skips log lines that arrive after the log box is gone. Moving the caret
    /// to the end and scrolling keeps the newest line in view.
    /// </summary>
    private void UsbL(string line)
        => Ui(() => { if (_usbLog.IsDisposed) return; _usbLog.AppendText(line + "\n"); _usbLog.SelectionStart = _usbLog.TextLength; _usbLog.ScrollToCaret(); });
}
