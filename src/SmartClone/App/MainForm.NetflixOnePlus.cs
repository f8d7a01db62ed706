using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using SmartClone.Bin;

namespace SmartClone.App;

public partial class MainForm : Form
{
    // ===== Netflix Fixer =====

    // Compares the certificate partitions of the two loaded backups and marks which differ.
    void NfCompare(bool all)
    {
        if (_nfBusy || _nfOld == null || _nfNew == null) return;
        var rows = _nfRows.Where(r => all ? (r.IsCert || _nfShowAll.Checked) : r.IsCert)
                          .ToList();
        var o = _nfOld; var n = _nfNew;
        NfSetBusy(true);
        NfSay("Comparing...", Theme.Info);
        Task.Run(() => CertCopy.Compare(o, n, rows,
                                        64L << 20,        // up to 64 MiB each
                                        () => _nfCancel))
            .ContinueWith(t => Ui(() =>
            {
                NfSetBusy(false);
                // Anything found EMPTY must not be ticked, or a copy would wipe a working key.
                foreach (var r in rows.Where(x => x.OldBlank)) _nfTicked.Remove(r.Name);
                NfFill();
                if (t.IsFaulted) { NfSay(t.Exception.GetBaseException().Message, Theme.Error); return; }
                int diff = rows.Count(r => r.Status.StartsWith("different", StringComparison.Ordinal)
                                        || r.Status.StartsWith("new is EMPTY", StringComparison.Ordinal));
                NfSay(diff > 0 ? diff + " certificate partition(s) differ from the old backup. " +
                                 "Press 'Copy ticked: old → new'."
                               : "Nothing differs in the compared partitions.",
                      diff > 0 ? Theme.Warning : Theme.Success);
            }));
    }

    void NfCopy()
    {
        if (_nfBusy || _nfOld == null || _nfNew == null) return;
        var rows = _nfRows.Where(r => _nfTicked.Contains(r.Name) && (r.IsCert || _nfShowAll.Checked))
                          .ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(this, "Tick the partition(s) to copy from the old backup.", "Netflix Fixer",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        foreach (var r in rows)
        {
            var bad = CertCopy.Check(r);
            if (bad != null)
            {
                MessageBox.Show(this, r.Name + ": " + bad + ".\n\nUntick it.", "Netflix Fixer",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // The new backup's own partitions are saved in a folder beside it before they are overwritten.
        var outDir = Path.GetDirectoryName(_nfNew.Path) ?? ".";
        var backupDir = Path.Combine(outDir,
                             Path.GetFileNameWithoutExtension(_nfNew.Path) + "_netflix_fix_" +
                             DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var dlg = MessageBox.Show(this,
            "Copy from the OLD backup into the NEW backup:\n\n   " +
            string.Join("\n   ", rows.Select(r => r.Name + "   (" + Bs.Human(r.New.Size) + ")")) +
            "\n\nNew backup: " + Path.GetFileName(_nfNew.Path) +
            "\n\nThe new backup's own copy of each partition is saved first in:\n" + backupDir +
            "\n\nContinue?", "Netflix Fixer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (dlg != DialogResult.Yes) return; // nothing has been written at this point

        var o = _nfOld; var n = _nfNew;
        NfSetBusy(true);
        Task.Run(() => CertCopy.Copy(o, n, rows, backupDir,
                                     m => Ui(() => NfSay(m, Theme.Info)),
                                     (d, t) => Ui(() => _nfBar.Value = (int)(d * 1000 / Math.Max(t, 1))),
                                     () => _nfCancel))
            .ContinueWith(t => Ui(() =>
            {
                NfSetBusy(false);
                NfFill();
                if (t.IsFaulted)
                {
                    var e = t.Exception.GetBaseException().Message;
                    NfSay(e.Split('\n')[0], Theme.Error);
                    MessageBox.Show(this, e, "Netflix Fixer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                var res = t.Result;
                NfSay("Copied and verified: " + string.Join(", ", res.Copied) + ". " +
                      "Now write the new backup to the eMMC.", Theme.Success);
                LogOk("Netflix Fixer: copied " + string.Join(", ", res.Copied) + " into " +
                      Path.GetFileName(n.Path));
                MessageBox.Show(this,
                    "Copied from the old backup and checked:\n\n   " +
                    string.Join("\n   ", res.Copied) +
                    "\n\nNow write this new backup to the TV's eMMC." +
                    "\n\nThe new backup's original partitions are saved in:\n" + res.BackupDir,
                    "Netflix Fixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));
    }

    void NfPreset(string brand)
    {
        if (_nfBusy) return;
        if (_nfOld == null || _nfNew == null) { NfSay("Load the OLD and the NEW backup first.", Theme.Warning); return; }
        _nfNames.Text = brand == "sony" ? SonyNames : brand == "t950" ? T950Names : MiNames;
        NfRebuild();
    }

    // One tap: work out from the partition names which board these dumps came from, then tick
    // and copy that board's certificate partitions.
    void NfAuto()
    {
        if (_nfBusy) return;
        if (_nfOld == null || _nfNew == null)
        {
            NfSay("Load the OLD and the NEW backup first, then press AUTO.", Theme.Warning);
            return;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var img in new[] { _nfOld, _nfNew })
            foreach (var p in img.Partitions) seen.Add(p.Name.ToLowerInvariant());
        int sonyHits = SonySignal.Count(seen.Contains), miHits = MiSignal.Count(seen.Contains);

        if (sonyHits == 0 && miHits == 0)
        {
            NfSay("AUTO: no Sony (eeprom_a / eeprom / pram) or Mi (factory / misc / param) partition " +
                  "in these dumps. Tick 'Show all partitions' and pick by hand.", Theme.Warning);
            return;
        }
        string brand;
        if (sonyHits > 0 && miHits > 0)
        {
            var r = MessageBox.Show(this, "These dumps carry both Sony and Mi partition names.\n\n" +
                "   Sony signs: " + sonyHits + "    Mi signs: " + miHits +
                "\n\nUse the SONY fix (eeprom_a / eeprom / pram)?\nNo = Mi / Amlogic fix (factory / misc / param).",
                "Netflix Fixer - AUTO", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return;
            brand = r == DialogResult.Yes ? "sony" : "mi";
        }
        else brand = sonyHits > 0 ? "sony" : "mi";

        _nfNames.Text = brand == "sony" ? SonyNames : MiNames;
        _nfRows = CertCopy.Match(_nfOld, _nfNew, CertCopy.ParseNames(_nfNames.Text));
        _nfTicked.Clear();
        foreach (var r in _nfRows)
            if (r.IsCert && CertCopy.Check(r) == null) _nfTicked.Add(r.Name);
        NfFill();

        var found = _nfRows.Where(r => r.IsCert && CertCopy.Check(r) == null).ToList();
        if (found.Count == 0)
        {
            var why = _nfRows.Where(r => r.IsCert).ToList();
            var reason = why.Count == 0
                ? "its partitions are not in both backups"
                : why[0].Name + ": " + CertCopy.Check(why[0]);
            NfSay("AUTO: detected " + (brand == "sony" ? "SONY" : "MI (Amlogic)") +
                  ", but can't copy - " + reason + ".", Theme.Warning);
            return;
        }
        NfSay("AUTO: detected " + (brand == "sony" ? "SONY" : "MI (Amlogic)") + " - copying " +
              string.Join(", ", found.Select(r => r.Name)) + " old → new.", Theme.Info);
        LogInfo("Netflix Fixer AUTO: " + (brand == "sony" ? "SONY" :"MI (Amlogic)") + " (" +
                string.Join(", ", found.Select(r => r.Name)) + ")");
        NfCopy();
    }

    // ===================== notifications =====================

    // The bell badge is refreshed by plain REST polling.
    void NotifStart()
    {
        if (_notifTimer != null) return;
        _notifTimer = new System.Windows.Forms.Timer { Interval = 45000 };
        _notifTimer.Tick += (s, e) => NotifRefresh();
        _notifTimer.Start();
        NotifRefresh();
    }

    async void NotifRefresh()
    {
        try
        {
            var token = await Auth.GetAccessTokenAsync();
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(Auth.UserId)) return;
            var url = "https://PROJECT_REF.supabase.co/rest/v1/user_notifications" +
                      "?select=id&read_at=is.null&limit=100";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("apikey", "SUPABASE_PUBLISHABLE_KEY");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await _notifHttp.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return;
            var body = await resp.Content.ReadAsStringAsync();
            int count = 0;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                count = doc.RootElement.GetArrayLength();
            }
            catch { }
            BeginInvokeSafe(() =>
            {
                _notifUnread = count;
                UpdateBell();
                NotifMaybePopup();
            });
        }
        catch { }
    }

    // On launch, once per run, drop the user straight onto the notification list.
    void NotifMaybePopup()
    {
        if (_notifPopped || _notifUnread <= 0 || _notifPage == null) return;
        if (IsDisposed || !Visible) return;
        _notifPopped = true;
        ShowPage(SecNotifications);
    }

    void UpdateBell()
    {
        if (_bellBadge == null) return;
        _bellBadge.Text = _notifUnread > 9 ? "9+" : _notifUnread.ToString();
        _bellBadge.Visible = _notifUnread > 0;
        _placeTop?.Invoke();
    }

    // The list is open: clear the badge now and poll the unread count again shortly after.
    void NotifOnShown()
    {
        _notifPopped = true;
        _notifUnread = 0;
        UpdateBell();
        var t = new System.Windows.Forms.Timer { Interval = 2500 };
        t.Tick += (s, e) => { t.Stop(); t.Dispose(); NotifRefresh(); };
        t.Start();
    }

    // ===== OnePlus data-set page =====
    Panel BuildOnePlusContent()
    {
        var outer = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(12, 4, 12, 12) };
        var intro = new Label
        {
            Dock = DockStyle.Top, Height = 24, ForeColor = Theme.Muted,
            MaximumSize = new Size(960, 0),
            Text = "OnePlus Y-series — load your LoadData folder, tick the set(s) that match the board, " +
                   "choose a mirror fix, and write LoadData to a USB."
        };
        var scroll = new ScrollPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
        var col = AdbColumn(OpSourceCard(), OpSetsCard(), OpWriteCard());
        col.Dock = DockStyle.Top;
        scroll.Controls.Add(col);
        scroll.AutoScrollMinSize = new Size(620, col.Height + 12);
        outer.Controls.Add(scroll);
        outer.Controls.Add(intro);
        return outer;
    }

    Card OpSourceCard()
    {
        var card = new Card("LOADDATA FOLDER", "flask", Theme.AccentHov, 10);
        card.Height = 116;
        _opLib = Themed.Entry(420, "");
        _opLib.Margin = new Padding(0, 4, 6, 0);
        var row = AdbRow(42, OpLbl("Folder"), _opLib,
            AdbBtn("Browse…", "ghost", OpBrowse, 0), AdbBtn("Scan", "accent", OpScan, 0));
        var hint = AdbHint("The LoadData folder that ships with the OnePlus TV software " +
                           "(it holds set folders like 6683_DATA_32A).", 24);
        AdbStack(card.Body, row, hint);
        return card;
    }

    Card OpSetsCard()
    {
        var card = new Card("DATA SETS", "usb", Theme.AccentHov, 10);
        card.Height = 288;
        _opList = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true,
            MultiSelect = false, HideSelection = false,
            BackColor = Theme.Surface, ForeColor = Theme.Fg, BorderStyle = BorderStyle.None, Font = Theme.UI
        };
        foreach (var (n, w) in new[] { ("Set", 190), ("Panel", 170), ("Screen", 140), ("PMIC", 150),
                                       ("Mirror now", 100), ("Sound", 70) })
            _opList.Columns.Add(n, w);
        ListStyle.Apply(_opList, "No sets found.\nScan a LoadData folder to list its sets.", 30);
        MainForm.BsHeaderFill.Attach(_opList, Theme.WellHead);
        var wrap = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(0, 4, 0, 0) };
        wrap.Controls.Add(_opList);
        var hint = AdbHint("Tick the set(s) whose panel / screen / PMIC match the board. Sets that differ only " +
                           "by sound share a panel but have a different Sound group.", 28);
        AdbStack(card.Body, wrap, hint);
        return card;
    }

    Card OpWriteCard()
    {
        var card = new Card("MIRROR + WRITE", "terminal", Theme.AccentHov, 10);
        card.Height = 196;
        _opMirror = Themed.Combo(200, false);
        _opMirror.Margin = new Padding(0, 4, 0, 0);
        _opMirror.Items.AddRange(OpMirrorModes);
        _opMirror.SelectedIndex = 0;
        _opWriteBtn = AdbBtn("WRITE LOADDATA…", "primary", OpWrite, 0);
        _opWriteBtn.Height = 36;

        _opStatus = new Label
        {
            Dock = DockStyle.Top, Height = 24,
            Text = "Scan a LoadData folder, tick set(s), pick a mirror mode, then write.",
            ForeColor = Theme.Muted, Font = Theme.UIBold, AutoEllipsis = true
        };
        _opLog = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BackColor = Theme.LogBg, ForeColor = Theme.Muted,
            Font = Theme.Mono, BorderStyle = BorderStyle.None, WordWrap = false
        };
        var hint = AdbHint("Keep a copy of the board's original first. Only the MIRROR_* lines change; " +
                           "every other file is copied unchanged.", 24);
        var row = AdbRow(46, OpLbl("Mirror"), _opMirror, _opWriteBtn);
        AdbStack(card.Body, row, hint, _opStatus, _opLog);
        return card;
    }

    static Label OpLbl(string t) => new()
    {
        Text = t, AutoSize = false, Width = 64, Height = 28, TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Theme.Muted, Font = Theme.UIBold,
        Margin = new Padding(0, 4, 6, 0)
    };

    void OpBrowse()
    {
        using var dlg = new FolderBrowserDialog { Description = "Pick the LoadData folder (or the folder that contains it)" };
        dlg.SelectedPath = Directory.Exists(_opLib.Text) ? _opLib.Text : "";
        if (dlg.ShowDialog(this) == DialogResult.OK) { _opLib.Text = dlg.SelectedPath; OpScan(); }
    }

    // Accept either the LoadData folder itself or its parent (then look inside for LoadData).
    static string OpResolveRoot(string chosen)
    {
        if (string.IsNullOrEmpty(chosen) || !Directory.Exists(chosen)) return null;
        if (Path.GetFileName(chosen).Equals("LoadData", StringComparison.OrdinalIgnoreCase)) return chosen;
        var inner = Path.Combine(chosen, "LoadData");
        return Directory.Exists(inner) ? inner : chosen;
    }

    void OpScan()
    {
        _opSets.Clear();
        _opRoot = OpResolveRoot((_opLib.Text ?? "").Trim());
        try
        {
            if (_opRoot != null)
            {
                // Sound group = identical aq/ content, so sets with the same sound files share a number.
                var soundGroups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var dir in Directory.GetDirectories(_opRoot))
                {
                    var cust = Path.Combine(dir, "panel", "Customer_1.ini");
                    var sky = Path.Combine(dir, "panel", "skyworth_panel.ini");
                    if (!File.Exists(cust)) continue;

                    var set = new OpSet { Name = Path.GetFileName(dir), Dir = dir };
                    set.Pmic = OpIniGet(cust, "PMIC_FILE");
                    set.Mirror = OpMirrorNow(cust);
                    set.Panel = OpIniGet(sky, "m_pPanelName");
                    var pw = OpIniGet(sky, "m_wPanelWidth"); var ph = OpIniGet(sky, "m_wPanelHeight");
                    var dual = OpIniGet(sky, "m_bPanelDualPort");
                    bool isDual = dual == "1" || dual.Equals("true", StringComparison.OrdinalIgnoreCase);
                    set.Screen = (pw.Length > 0 && ph.Length > 0 ? pw + "×" + ph : "?") + (isDual ? " dual" : "");
                    var af = Path.Combine(dir, "aq");
                    var fingerprint = OpSoundFingerprint(af);
                    if (!soundGroups.TryGetValue(fingerprint, out int g)) { g = soundGroups.Count + 1; soundGroups[fingerprint] = g; }
                    set.SoundGroup = g;
                    _opSets.Add(set);
                }
            }
        }
        catch { }
        OpFill();
        if (_opRoot == null)
        {
            OpStatus("Folder not found — pick your LoadData folder above.", Theme.Warning);
            return;
        }
        int n = _opSets.Count;
        OpStatus(n + " data set(s) found in  " + _opRoot, n > 0 ? Theme.Success : Theme.Warning);
    }

    void OpFill()
    {
        if (_opList == null) return;
        _opList.BeginUpdate();
        _opList.Items.Clear();
        foreach (var s in _opSets)
        {
            var it = new ListViewItem(s.Name) { Tag = s };
            it.SubItems.Add(s.Panel.Length > 0 ? s.Panel : "?");
            it.SubItems.Add(s.Screen);
            it.SubItems.Add(s.Pmic.Length > 0 ? s.Pmic : "—");
            it.SubItems.Add(s.Mirror);
            it.SubItems.Add("#" + s.SoundGroup);
            it.UseItemStyleForSubItems = true;  // one colour per row
            _opList.Items.Add(it);
        }
        _opList.EndUpdate();
    }

    // Read "key = value" from an INI (dropping a trailing # comment), case-insensitive key, tidy bare values.
    static string OpIniGet(string path, string key)
    {
        try
        {
            if (!File.Exists(path)) return "";
            foreach (var raw in File.ReadAllLines(path))
            {
                int eq = raw.IndexOf('=');
                if (eq < 0) continue;
                if (!raw.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                var v = raw.Substring(eq + 1).Trim();
                int cut = v.Length;
                int tri = v.IndexOf('#');
                if (tri >= 0) cut = Math.Min(cut, tri);
                return v.Substring(0, cut).Trim().TrimEnd(';').Trim().Trim('"');
            }
        }
        catch { }
        return "";
    }

    static string OpMirrorNow(string cust)
    {
        var osd = OpIniGet(cust, "MIRROR_OSD");
        var vid = OpIniGet(cust, "MIRROR_VIDEO");
        if (osd.Length == 0 && vid.Length == 0) return "—";
        bool on = osd.Equals("true", StringComparison.OrdinalIgnoreCase) || vid.Equals("true", StringComparison.OrdinalIgnoreCase);
        if (!on) return "Off";
        var t = OpIniGet(cust, "MIRROR_OSD_TYPE"); if (t.Length == 0) t = OpIniGet(cust, "MIRROR_VIDEO_TYPE");
        return t == "3" ? "Both" : t == "1" ? "L↔R" : t == "2" ? "U↕D" : "On";
    }

    // Change ONLY the value on the single line whose key matches, keeping the key, the spacing
    // after '=' and any trailing comment; all other lines are unchanged.
    static bool OpSetIni(List<string> lines, string key, string value)
    {
        int idx = -1, hits = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            int eq = lines[i].IndexOf('=');
            if (eq < 0) continue;
            if (!lines[i].Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            idx = i; hits++;
        }
        if (hits != 1) return false;

        string line = lines[idx];
        int eq2 = line.IndexOf('=');
        string prefix = line.Substring(0, eq2 + 1);
        string rest = line.Substring(eq2 + 1);
        int i0 = 0; while (i0 < rest.Length && (rest[i0] == ' ' || rest[i0] == '\t')) i0++;
        string lead = rest.Substring(0, i0);
        string tail = rest.Substring(i0);
        int valEnd = tail.Length;
        int tri = tail.IndexOf('#');
        if (tri >= 0) valEnd = Math.Min(valEnd, tri);
        string suffix = tail.Substring(valEnd);
        lines[idx] = prefix + lead + value + (suffix.Length > 0 ? " " + suffix : "");
        return true;
    }

    static bool OpApplyMirror(List<string> lines, int mode, out string err)
    {
        err = null;
        if (mode <= 0) return true;
        var sets = new List<Tuple<string, string>>();
        if (mode == 1) { sets.Add(Tuple.Create("MIRROR_OSD", "False")); sets.Add(Tuple.Create("MIRROR_VIDEO", "False")); }
        else
        {
            string t = mode == 2 ? "3" : mode == 3 ? "1" : "2";
            sets.Add(Tuple.Create("MIRROR_OSD", "True")); sets.Add(Tuple.Create("MIRROR_VIDEO", "True"));
            sets.Add(Tuple.Create("MIRROR_OSD_TYPE", t)); sets.Add(Tuple.Create("MIRROR_VIDEO_TYPE", t));
        }
        foreach (var kv in sets)
            if (!OpSetIni(lines, kv.Item1, kv.Item2)) { err = kv.Item1 + " not found exactly once"; return false; }
        return true;
    }
}
