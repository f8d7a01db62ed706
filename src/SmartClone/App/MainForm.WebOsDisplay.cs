/*
 * Builds the display and branding tabs of the main form and edits logo images and the panel JSON
 * inside the firmware tree at _webRoot. Logo work starts from a chosen file or a preset and goes
 * through WsApplySource. It asks WsLogoTargets for target paths and sizes, writes each fitted
 * image and refreshes the preview box with the same list index. Display work is a round trip:
 * WsLoadDisplay reads the panel file into _wsPanelDoc and fills the combos, and WsApplyDisplay
 * builds a new object from them, writes it and adopts it as _wsPanelDoc. The tab builders must run
 * first, because the load and apply methods use the controls they store in fields.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using SmartClone.WebOs;

namespace SmartClone.App;

public partial class MainForm
{
    // ===== galleries =====

    private void WsAddTile(string name, Rgba? thumb, Action act, bool plus = false)
    {
        // Adds one clickable tile to _wsGallery. The picture area shows a large plus glyph when
        // plus is set, otherwise the thumbnail scaled into 130x64, and falls back to the name as
        // text when there is no thumbnail or scaling throws.
        var tile = new WsTile();
        Control pic;
        if (plus)
        {
            pic = new Label
            {
                Text = "＋",
                Font = Theme.F("Segoe UI", 24f, FontStyle.Bold),
                ForeColor = Theme.Accent,
                BackColor = Theme.Bg,
                TextAlign = ContentAlignment.MiddleCenter
            };
        }
        else
        {
            Bitmap? bmp = null;
            if (thumb != null)
            {
                try
                {
                    bmp = LogoFit.Preview(thumb, 130, 64);
                }
                catch
                {
                    // A thumbnail that fails to scale becomes a text tile instead of stopping the
                    // whole gallery.
                    bmp = null;
                }
            }

            pic = bmp == null
                ? new Label { Text = name, ForeColor = Theme.Fg, BackColor = Theme.Bg, Font = Theme.Small, TextAlign = ContentAlignment.MiddleCenter }
                : new PictureBox { Image = bmp, BackColor = Theme.Bg, SizeMode = PictureBoxSizeMode.Zoom };

        }

        // Fixed layout: the 130x64 picture sits at (8,6) and the caption strip sits below it at y
        // 74.
        pic.SetBounds(8, 6, 130, 64);
        var lbl = new Label
        {
            Text = name,
            ForeColor = Theme.Muted,
            BackColor = Theme.Overlay,
            Font = Theme.Small,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true
        };
        lbl.SetBounds(2, 74, 142, 20);
        tile.Controls.Add(pic);
        tile.Controls.Add(lbl);
        // One handler is attached to the tile, the picture and the caption, because a click on a
        // child control does not raise the parent's Click; without this, clicking the image would
        // select nothing.
        EventHandler click = (_, _) =>
        {
            // _wsSelTile carries the current selection between calls, so only one tile is
            // highlighted at a time.
            if (_wsSelTile != null)
            {
                _wsSelTile.Selected = false;
            }

            tile.Selected = true;
            _wsSelTile = tile;
            act();
        };
        tile.Click += click;
        pic.Click += click;
        lbl.Click += click;
        _wsGallery!.Controls.Add(tile);
    }

    // ===== content management: demo logos =====

    private void WsChooseImage()
    {
        // Cancelling the dialog changes nothing; a chosen file goes to WsApplySource with no
        // preset, so the path is what gets loaded, and the background-cut checkbox decides
        // removeBg.
        using var dlg = new OpenFileDialog
        {
            Title = "Choose image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All files|*.*"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        WsApplySource(null, dlg.FileName, _webCutBg!.Checked);
    }

    /// <summary>
    /// Lists the logo files to overwrite together with their pixel sizes. With a firmware open it
    /// reads logoUrl from the home-menu and power-off style files. Each logoUrl is reduced to its
    /// file name under conf/, and the size comes from the file on disk.
    /// </summary>
    private List<WsTarget> WsLogoTargets()
    {
        if (_webRoot != null)
        {
            var targets = new List<WsTarget>();
            // seen stops two style files that name the same logo from producing two targets, which
            // would write and preview one file twice.
            var seen = new HashSet<string>();
            foreach (var panel in new[] { "conf/ui_homemenu_style.json", "conf/ui_poweroff_brandlogo_style.json" })
            {
                var f = PakFiles.Find(_webRoot, panel);
                if (f == null)
                {
                    continue;
                }

                var logoUrl = "";
                try
                {
                    // A missing key, a non-string value or an unreadable file all end as an empty
                    // logoUrl, and that style file is skipped.
                    logoUrl = PyJson.Read(f)["logoUrl"] is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
                }
                catch
                {
                    logoUrl = "";
                }

                if (string.IsNullOrEmpty(logoUrl))
                {
                    continue;
                }

                // Keeps only the part after the last '/' or '\\'. Example: "img/brand/logo.png"
                // has its last slash at 9, so the slice from 10 gives rel "conf/logo.png". With no
                // separator, Max gives -1 and +1 keeps the whole string.
                var rel = $"conf/{logoUrl[(Math.Max(logoUrl.LastIndexOf('/'), logoUrl.LastIndexOf('\\')) + 1)..]}";
                var disk = PakFiles.Find(_webRoot, rel);
                if (disk == null || seen.Contains(rel))
                {
                    continue;
                }

                Size sz;
                try
                {
                    // The size is taken from the existing file so the replacement keeps the
                    // dimensions the firmware already uses; a file whose size can't be read is
                    // skipped.
                    sz = Rgba.ReadSize(disk);
                }
                catch
                {
                    continue;
                }

                targets.Add(new WsTarget { Rel = rel, W = sz.Width, H = sz.Height });
                seen.Add(rel);
            }

            // Only an empty list falls through to the board table. That table's entries are sorted
            // so home-menu names and WELCOME2.png come first (key 0 before 1, order kept within
            // each group). With no board the result is an empty list.
            if (targets.Count > 0)
            {
                return targets; // every logo the firmware actually uses
            }
        }

        // fall back to the board profile's logo table
        return _webBoard == null
            ? []
            : _webBoard.Logos.Select(kv => new WsTarget { Rel = kv.Key, W = kv.Value.Width, H = kv.Value.Height })
                .OrderBy(t => t.Rel.Contains("homemenu") || t.Rel.EndsWith("WELCOME2.png", StringComparison.Ordinal) ? 0 : 1).ToList();
    }

    /// <summary>
    /// Loads the image once, then fits it to each target's width and height and writes it over the
    /// target file, passing removeBg and 0.08 to LogoFit.ToLogo. The list index picks the preview
    /// box. An exception ends the loop, and files written before it stay written.
    /// </summary>
    private void WsApplySource(Rgba? preset, string? path, bool removeBg)
    {
        // When WsRequireOpen returns false, nothing is loaded or written.
        if (!WsRequireOpen())
        {
            return;
        }

        try
        {
            var img = preset ?? Rgba.Load(path!);
            var targets = WsLogoTargets();
            for (var i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                // Board-table targets can name files this firmware lacks; those are logged and
                // skipped, never created.
                var dst = PakFiles.Find(_webRoot!, t.Rel);
                if (dst == null)
                {
                    WebLog($"(skip) {t.Rel} not in this firmware");
                    continue;
                }

                LogoFit.ToLogo(img, t.W, t.H, dst, removeBg, 0.08);
                WsShowLogoPreview(i, dst);
                WebLog($"Logo set: {t.Rel} ({t.W}x{t.H})");
            }

            WebLog($"Both logos updated from: {(preset != null ? "preset" : Path.GetFileName(path!))}");
            WsInfo("Logos updated", "Both logos created and applied.\nNow click 'Repack & Save As…'.");
        }
        catch (Exception ex)
        {
            WsError("Logo conversion failed", ex.Message);
            WebLog($"ERROR: {ex.Message}");
        }
    }

    /// <summary>
    /// An index outside _wsPrev is ignored, so extra targets are still written but not previewed.
    /// Load errors are only logged, so a bad preview never aborts logo application.
    /// </summary>
    private void WsShowLogoPreview(int i, string path)
    {
        if (i < 0 || i >= _wsPrev.Length)
        {
            return;
        }

        try
        {
            WsSetImage(_wsPrev[i], LogoFit.Preview(Rgba.Load(path), 470, 300));
        }
        catch (Exception e)
        {
            WebLog($"preview error: {e.Message}");
        }
    }

    /// <summary>
    /// Uses the same target order as WsApplySource, so box i shows the same file in both. With no
    /// firmware open every lookup is null and no box changes.
    /// </summary>
    private void WsRefreshLogoPreviews()
    {
        var targets = WsLogoTargets();
        for (var i = 0; i < targets.Count; i++)
        {
            var p = _webRoot == null ? null : PakFiles.Find(_webRoot, targets[i].Rel);
            if (p != null)
            {
                WsShowLogoPreview(i, p);
            }
        }
    }

    /// <summary>
    /// The new image is set before the old one is disposed, so the box never holds a disposed
    /// bitmap; each image is disposed on the next swap.
    /// </summary>
    private static void WsSetImage(PictureBox box, Image? img)
    {
        var old = box.Image;
        box.Image = img;
        old?.Dispose();
    }

    /// <summary>
    /// Stacks the LVDS group, the UHD group (hidden at first), the PWM row, the apply button and
    /// the status label in one scrolling column.
    /// </summary>
    private Panel WsDisplayTab()
    {
        var scroll = new ScrollPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Bg,
            Padding = new Padding(0, 10, 0, 0),
            AutoScroll = true
        };
        var col = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.Bg
        };

        _wsLvds = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Bg, Margin = new Padding(0) };
        _webRes = WebCombo(200); // panel profile names can be long
        _webMirror = WebCombo(110);
        // Mirror and swap start at "Off"; WsApplyDisplay writes true only when the text is exactly
        // "On".
        _webMirror.Items.AddRange(["Off", "On"]);
        _webMirror.SelectedIndex = 0;
        _webSwap = WebCombo(110);
        _webSwap.Items.AddRange(["Off", "On"]);
        _webSwap.SelectedIndex = 0;
        _webFormat = WebCombo(110);
        // Format starts with no selection, which reads as empty, and an empty format leaves
        // lvdsFormat unchanged on apply.
        _webFormat.Items.AddRange(["VESA", "JEIDA"]);
        _webSwing = WebCombo(110);
        // Swing offers 0 to 15 as invariant strings; a blank selection leaves the swing levels
        // unchanged.
        for (var s = 0; s < 16; s++)
        {
            _webSwing.Items.Add(s.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        _wsLvds.Controls.Add(WsRow("Resolution:", _webRes, "(applies the full panel profile)", 4, 130));
        _wsLvds.Controls.Add(WsRow("Mirror image:", _webMirror, "(mirrorModeOn)", 10, 130));
        _wsLvds.Controls.Add(WsRow("Swap LVDS:", _webSwap, "(fix mirrored / scrambled FHD)", 2, 130));
        _wsLvds.Controls.Add(WsRow("LVDS format:", _webFormat, "(wrong colours? try JEIDA)", 10, 130));
        _wsLvds.Controls.Add(WsRow("LVDS swing:", _webSwing, "(drive level; blank = leave unchanged)", 10, 130));

        // Only one of the LVDS and UHD groups is visible at a time; WsShowDisplayKind switches
        // them after a load.
        _wsUhd = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Bg, Margin = new Padding(0), Visible = false };
        _webDiv = WebCombo(80);
        _webDiv.Items.AddRange(["1", "2", "4", "8"]);
        _wsUhd.Controls.Add(WsRow("V-by-One division:", _webDiv, "(divisionOption — must match the UHD panel)", 4, 150));
        _wsUhd.Controls.Add(new Label
        {
            Text = "Fixed 4K UHD panel — resolution / mirror / LVDS-format do not apply.",
            AutoSize = true,
            ForeColor = Theme.Muted,
            Font = Theme.UI,
            Margin = new Padding(0, 6, 0, 0)
        });

        var pwm = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Bg, Margin = new Padding(0, 12, 0, 0) };
        pwm.Controls.Add(new Label
        {
            Text = "PWM frequency:",
            AutoSize = false,
            Width = 130,
            Height = 30,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.Fg,
            Font = Theme.UI,
            Margin = new Padding(0)
        });
        var pwmMinus = MakeButton("◀", "ghost", 34);
        var pwmPlus = MakeButton("▶", "ghost", 34);
        _webPwm = new TextBox
        {
            Width = 90,
            BackColor = Theme.Overlay,
            ForeColor = Theme.Fg,
            BorderStyle = BorderStyle.FixedSingle,
            Font = Theme.UI,
            TextAlign = HorizontalAlignment.Center,
            Margin = new Padding(3, 5, 3, 0)
        };
        // The arrows step the value through WsPwmStep; typed text is checked only when settings
        // are applied.
        pwmMinus.Click += (_, _) => WsPwmStep(-1);
        pwmPlus.Click += (_, _) => WsPwmStep(1);
        pwm.Controls.AddRange([pwmMinus, _webPwm, pwmPlus]);
        pwm.Controls.Add(new Label
        {
            Text = "(backlight; HD≈200, FHD/UHD≈47000 — match your panel)",
            AutoSize = true,
            ForeColor = Theme.Muted,
            Font = Theme.UI,
            Margin = new Padding(8, 8, 0, 0)
        });

        var apply = MakeButton("Apply display settings", "primary", 0);
        apply.Margin = new Padding(0, 16, 0, 16);
        apply.Click += (_, _) => WsApplyDisplay();

        _wsDispStatus = new Label { AutoSize = true, ForeColor = WsOkColor, Font = Theme.UI, Margin = new Padding(0) };
        col.Controls.AddRange([_wsLvds, _wsUhd, pwm, apply, _wsDispStatus]);
        scroll.Controls.Add(col);
        return scroll;
    }

    /// <summary>
    /// Builds a row of a fixed-width label, the given control and an optional muted hint; top sets
    /// the row's top margin.
    /// </summary>
    private FlowLayoutPanel WsRow(string label, Control box, string? hint, int top = 4, int labelWidth = 130)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Bg, Margin = new Padding(0, top, 0, 0) };
        row.Controls.Add(new Label
        {
            Text = label,
            AutoSize = false,
            Width = labelWidth,
            Height = 28,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.Fg,
            Font = Theme.UI,
            Margin = new Padding(0)
        });
        // The control's own margin is replaced so every row lines up the same way.
        box.Margin = new Padding(0, 2, 0, 0);
        row.Controls.Add(box);
        if (hint != null)
        {
            row.Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UI, Margin = new Padding(8, 6, 0, 0) });
        }

        return row;
    }

    /// <summary>
    /// Empty or unparseable text counts as 0. The step grows with size: below 100 it is 5, below
    /// 1000 it is 10, below 10000 it is 100, else 1000. So 47000 becomes 48000 or 46000, 95 stepped
    /// up becomes 100, and 0 stepped down stays 0 because of the Max.
    /// </summary>
    private void WsPwmStep(int direction)
    {
        if (!PyJson.TryPyInt(_webPwm!.Text.Length == 0 ? "0" : _webPwm.Text, out var v))
        {
            v = 0;
        }

        var step = Math.Abs(v) < 100 ? 5 : Math.Abs(v) < 1000 ? 10 : Math.Abs(v) < 10000 ? 100 : 1000;
        _webPwm.Text = Math.Max(0, v + direction * step).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keys in the loaded document come first: vx1OutputLevel or divisionOption means "uhd".
    /// Otherwise the board's Kind or a panel file ending in panel_panelOutput.json also gives
    /// "uhd", and anything else is "lvds".
    /// </summary>
    private string WsPanelKind(JsonObject? doc)
    {
        if (doc != null && (doc.ContainsKey("vx1OutputLevel") || doc.ContainsKey("divisionOption")))
        {
            return "uhd";
        }

        var pf = _webBoard?.PanelFile ?? "";
        return _webBoard is { Kind: "uhd" } || pf.EndsWith("panel_panelOutput.json", StringComparison.Ordinal) ? "uhd" : "lvds";
    }

    /// <summary>
    /// Tries the board's PanelFile first, then two fixed names in order, and returns null when none
    /// exists. _webRoot must already be set.
    /// </summary>
    private string? WsFindPanelFile()
    {
        if (_webBoard != null)
        {
            var f = PakFiles.Find(_webRoot!, _webBoard.PanelFile);
            if (f != null)
            {
                return f; // the board tells us which file this device's firmware has
            }
        }

        foreach (var guess in new[] { "conf/panel_panelOutput.json", "conf/panel_FHDHDpanelOutput.json" })
        {
            var f = PakFiles.Find(_webRoot!, guess);
            if (f != null)
            {
                return f;
            }
        }

        return null;
    }

    private void WsShowDisplayKind(string kind)
    {
        _wsLvds!.Visible = kind != "uhd";
        _wsUhd!.Visible = kind == "uhd";
    }

    private void WsLoadDisplay()
    {
        // Reset first, so a skipped or failed load leaves an empty document, which the UHD path of
        // WsApplyDisplay refuses to write.
        _wsPanelDoc = [];
        if (_webRoot == null)
        {
            return;
        }

        var pf = WsFindPanelFile();
        _webRes!.Items.Clear();
        // The resolution list holds the board's profile names, or nothing without a board.
        if (_webBoard != null)
        {
            foreach (var kv in _webBoard.Resolutions)
            {
                _webRes.Items.Add(kv.Key);
            }
        }

        _webRes.SelectedIndex = -1;
        if (pf == null)
        {
            _wsDispStatus!.Text = "No panel file in this firmware.";
            return;
        }

        try
        {
            _wsPanelDoc = PyJson.Read(pf);
        }
        catch (Exception e)
        {
            WebLog($"panel read error: {e.Message}");
            // A read error returns before the group visibility is switched, so the controls keep
            // what they showed before.
            return;
        }

        var kind = WsPanelKind(_wsPanelDoc);
        WsShowDisplayKind(kind);
        if (kind == "uhd")
        {
            WsSetCombo(_webDiv!, WsGet(_wsPanelDoc, "divisionOption", ""));
        }
        else
        {
            // Matches by prefix, ignoring case. A panelResolution of "1366x768" selects the first
            // profile name that starts with it, and an empty value selects nothing.
            var cur = WsGet(_wsPanelDoc, "panelResolution", "");
            for (var i = 0; i < _webRes!.Items.Count; i++)
            {
                if (cur.Length > 0 && _webRes.Items[i].ToString()!.ToUpperInvariant()
                    .StartsWith(cur.ToUpperInvariant(), StringComparison.Ordinal))
                {
                    _webRes.SelectedIndex = i;
                    break;
                }
            }

            _webMirror!.SelectedItem = PyJson.Truthy(_wsPanelDoc["mirrorModeOn"]) ? "On" : "Off";
            _webSwap!.SelectedItem = PyJson.Truthy(_wsPanelDoc["fhdLvdsChannelSwap"]) ? "On" : "Off";
            WsSetCombo(_webFormat!, WsGet(_wsPanelDoc, "lvdsFormat", "VESA"));
            var sw = "";
            // Shows the first swingLevel* value in the FHD block, falling back to the HD block.
            // Only one value is shown, even when the file holds several.
            foreach (var lk in new[] { "FHDlvdsOutputLevel", "HDlvdsOutputLevel" })
            {
                if (_wsPanelDoc[lk] is JsonObject lvl)
                {
                    foreach (var kv in lvl)
                    {
                        if (kv.Key.StartsWith("swingLevel", StringComparison.Ordinal))
                        {
                            sw = PyJson.PyStr(kv.Value);
                            break;
                        }
                    }
                }

                if (sw.Length > 0)
                {
                    break;
                }
            }

            WsSetCombo(_webSwing!, sw);
        }

        // PWM text comes from pwmConfiguration.pwmFrequency and is empty when that object is
        // absent.
        _webPwm!.Text = _wsPanelDoc["pwmConfiguration"] is JsonObject p ? WsGet(p, "pwmFrequency", "") : "";
    }

    /// <summary>
    /// Builds the new panel object from the controls, writes it to the panel file with indent 4 and
    /// adopts it as _wsPanelDoc only once the write succeeds.
    /// </summary>
    private void WsApplyDisplay()
    {
        if (!WsRequireOpen())
        {
            return;
        }

        var pf = WsFindPanelFile();
        if (pf == null)
        {
            WsInfo("No panel file", "This firmware has no panel file.");
            return;
        }

        // The kind comes from the loaded document, so the same rule picks the branch here as in
        // WsLoadDisplay.
        var kind = WsPanelKind(_wsPanelDoc);
        JsonObject o;
        if (kind == "uhd")
        {
            // An empty document means nothing was loaded, and writing would replace the file with
            // little more than the division.
            if (_wsPanelDoc is not { Count: > 0 })
            {
                WsWarn("Panel file", "The panel file could not be read; nothing was written.");
                return;
            }

            // The clone keeps _wsPanelDoc untouched if validation or the write fails below.
            o = (JsonObject)(_wsPanelDoc ?? []).DeepClone();
            var d = WsComboText(_webDiv!).Trim();
            if (d.Length > 0 && int.TryParse(d, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var div))
            {
                o["divisionOption"] = div;
            }
        }
        else
        {
            // A chosen resolution replaces the whole object with the board's profile, so fields of
            // the current file that the profile lacks are not kept. When no profile comes back,
            // the loaded document is used instead.
            o = (JsonObject)(_webBoard?.Resolution(WsComboText(_webRes!)) ?? _wsPanelDoc ?? []).DeepClone();
            o["mirrorModeOn"] = WsComboText(_webMirror!) == "On";
            o["fhdLvdsChannelSwap"] = WsComboText(_webSwap!) == "On";
            var fmt = WsComboText(_webFormat!);
            if (fmt.Length > 0)
            {
                o["lvdsFormat"] = fmt;
            }

            var swTxt = WsComboText(_webSwing!).Trim();
            // The swing number goes to every swingLevel* key in both the HD and FHD blocks. The
            // keys are copied to a list first, so the object isn't enumerated while its values
            // change.
            if (swTxt.Length > 0 && int.TryParse(swTxt, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var sw))
            {
                foreach (var lk in new[] { "HDlvdsOutputLevel", "FHDlvdsOutputLevel" })
                {
                    if (o[lk] is JsonObject lvl)
                    {
                        foreach (var k in lvl.Select(kv => kv.Key).ToList())
                        {
                            if (k.StartsWith("swingLevel", StringComparison.Ordinal))
                            {
                                lvl[k] = sw;
                            }
                        }
                    }
                }
            }
        }

        // A blank PWM leaves pwmConfiguration as it is; a non-numeric value stops the apply before
        // anything is written.
        if (_webPwm!.Text.Trim().Length > 0)
        {
            if (!PyJson.TryPyInt(_webPwm.Text, out var pwm))
            {
                WsWarn("PWM", "PWM frequency must be a number.");
                return;
            }

            // pwmConfiguration is created when it is missing, so a PWM value can be set even on a
            // profile without one.
            if (o["pwmConfiguration"] is not JsonObject pc)
            {
                pc = [];
                o["pwmConfiguration"] = pc;
            }

            pc["pwmFrequency"] = pwm;
        }

        try
        {
            PyJson.Write(pf, o, 4);
            _wsPanelDoc = o;
            // The status line prints "None" for absent keys through WsGet's default.
            var pwmNote = o["pwmConfiguration"] is JsonObject pcv ? WsGet(pcv, "pwmFrequency") : "None";
            _wsDispStatus!.Text = kind == "uhd"
                ? $"Applied (UHD): division={WsGet(o, "divisionOption")}  pwm={pwmNote}"
                : $"Applied: {WsGet(o, "panelResolution", "?")}  mirror={WsGet(o, "mirrorModeOn")}  swap={WsGet(o, "fhdLvdsChannelSwap")}  format={WsGet(o, "lvdsFormat")}  pwm={pwmNote}";
            WebLog("Display settings written.");
        }
        catch (Exception e)
        {
            WsError("Apply failed", e.Message);
        }
    }

    /// <summary>
    /// Returns the fallback when the object is null or lacks the key, otherwise the value as
    /// PyJson.PyStr renders it.
    /// </summary>
    private static string WsGet(JsonObject? o, string key, string missing = "None")
        => o == null || !o.ContainsKey(key) ? missing : PyJson.PyStr(o[key]);

    /// <summary>
    /// Only the selected item is read, so text typed into the combo is ignored, and no selection
    /// gives "".
    /// </summary>
    private static string WsComboText(ComboBox cb) => cb.SelectedItem?.ToString() ?? "";

    /// <summary>
    /// An empty value clears the selection. A value missing from the list is added and then
    /// selected, so file values keep their place on the next apply: a division of "3" becomes a
    /// fifth item at index 4.
    /// </summary>
    private static void WsSetCombo(ComboBox cb, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            cb.SelectedIndex = -1;
            return;
        }

        var i = cb.Items.IndexOf(value);
        if (i < 0)
        {
            i = cb.Items.Add(value);
        }

        cb.SelectedIndex = i;
    }

    // ===== smartWeb tab: branding =====

    private Panel WsBrandTab()
    {
        // Builds the branding tab: a warning, five text boxes for the brand fields, an apply
        // button wired to WsApplyBranding and a status label. MaximumSize with height 0 wraps the
        // warning at 820 pixels wide and lets it grow as tall as it needs.
        var scroll = new ScrollPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Bg,
            Padding = new Padding(0, 10, 0, 0),
            AutoScroll = true
        };
        var col = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.Bg
        };
        col.Controls.Add(new Label
        {
            Text = "Rename for your OWN brand only (don't impersonate LG/Samsung/etc.).\n" +
                   "Note: the ESN prefix is tied to the brand for secure-video (DRM) apps. If you don't have a " +
                   "brand-specific prefix, leave it as-is, and test streaming apps on the bench after changing.",
            AutoSize = true,
            MaximumSize = new Size(820, 0),
            ForeColor = WsWarnColor,
            Font = Theme.Small,
            Margin = new Padding(0, 0, 0, 12)
        });

        _webBrand = WebBox();
        _webMaker = WebBox();
        _webBoardMaker = WebBox();
        _webIr = WebBox();
        _webEsn = WebBox();
        col.Controls.Add(WsRow("Brand name", _webBrand, "TVBrandName  (e.g. BRASALIA)", 4, 150));
        col.Controls.Add(WsRow("Manufacturer", _webMaker, "TVManufacturer  (e.g. BRASALIA)", 4, 150));
        col.Controls.Add(WsRow("Mainboard maker", _webBoardMaker, "mainboardMaker  (usually CVTE)", 4, 150));
        col.Controls.Add(WsRow("IR custom code", _webIr, "NecIRCustomCode  (number)", 4, 150));
        col.Controls.Add(WsRow("ESN prefix", _webEsn, "DRM key prefix — leave as-is unless brand-specific", 4, 150));
        var b = MakeButton("Apply branding", "primary", 0);
        b.Margin = new Padding(0, 16, 0, 16);
        b.Click += (_, _) => WsApplyBranding();
        _wsBrandStatus = new Label { AutoSize = true, ForeColor = WsOkColor, Font = Theme.UI, Margin = new Padding(0) };
        col.Controls.Add(b);
        col.Controls.Add(_wsBrandStatus);
        scroll.Controls.Add(col);
        return scroll;
    }
}
