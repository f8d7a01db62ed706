/*
 * Lets the user edit an opened webOS .pak on disk, open and repack it, and set tool paths.
 * Branding fields are read from and written back to the TVModelInfo.json and ESN files. A file
 * tree shows the extracted root; text files open in an editor that keeps their encoding and line
 * endings on save. Opening and repacking run on a background task and hand their results back
 * through Ui. _pak, _webRoot and _webBusy are shared across the methods, and WsRequireOpen blocks
 * edits and repacks until an open has succeeded and while a job runs.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SmartClone.WebOs;

namespace SmartClone.App;

public partial class MainForm
{
    // ---- Branding tab ----
    private void WsLoadBranding()
    {
        // Nothing is opened yet, so the fields keep whatever they already show.
        if (_webRoot == null) return;
        string? tvInfo = PakFiles.Find(_webRoot, "conf/TVModelInfo.json");
        string? esnF = PakFiles.FindEsn(_webRoot);
        // Empty objects stand in for a missing or unreadable file, so WsGet falls back to its
        // default instead of failing.
        JsonObject ti = new JsonObject(), ek = new JsonObject();
        try
        {
            if (tvInfo != null) ti = PyJson.Read(tvInfo);
        }
        catch (Exception e)
        {
            WebLog("TVModelInfo read error: " + e.Message);
        }

        try
        {
            if (esnF != null) ek = PyJson.Read(esnF);
        }
        catch (Exception e)
        {
            WebLog("ESN read error: " + e.Message);
        }
        // TVModelInfo wins whenever it has the key; only when it lacks it is the ESN value used.
        // For example, if ti has no TVBrandName and ek has "X", the box shows "X".
        _webBrand.Text = ti.ContainsKey("TVBrandName") ? WsGet(ti, "TVBrandName", "None") : WsGet(ek, "TVBrandName", "");
        _webMaker.Text = ti.ContainsKey("TVManufacturer") ? WsGet(ti, "TVManufacturer", "None") : WsGet(ek, "TVManufacturer", "");
        // Board maker and IR code come only from TVModelInfo, and the ESN prefix only from the ESN
        // file.
        _webBoardMaker.Text = WsGet(ti, "mainboardMaker", "");
        _webIr.Text = WsGet(ti, "NecIRCustomCode", "");
        _webEsn.Text = WsGet(ek, "Prefix", "");
        _wsBrandStatus.Text = "";
    }

    private void WsApplyBranding()
    {
        if (!WsRequireOpen()) return;
        string br = _webBrand.Text.Trim(), mk = _webMaker.Text.Trim();
        // Both values are written into both files, so neither may be blank.
        if (br.Length == 0 || mk.Length == 0) { WsWarn("Branding", "Brand name and Manufacturer can't be empty."); return; }
        string? tvInfo = PakFiles.Find(_webRoot!, "conf/TVModelInfo.json");
        string? esnF = PakFiles.FindEsn(_webRoot!);
        try
        {
            if (tvInfo != null)
            {
                JsonObject ti = PyJson.Read(tvInfo);
                ti["TVBrandName"] = br; ti["TVManufacturer"] = mk;
                // A blank board maker leaves the stored value alone rather than clearing it.
                if (_webBoardMaker.Text.Trim().Length > 0) ti["mainboardMaker"] = _webBoardMaker.Text.Trim();
                string irs = _webIr.Text.Trim();
                // A non-numeric IR code returns before any Write, so neither file changes; a
                // parsed value is stored as a JSON number.
                if (irs.Length > 0) { if (!PyJson.TryPyInt(irs, out long n)) { WsWarn("Branding", "IR custom code must be a number."); return; } ti["NecIRCustomCode"] = n; }
                PyJson.Write(tvInfo, ti, 4);
            }
            // The ESN file is written after TVModelInfo, so if this part throws, TVModelInfo has
            // already been saved.
            if (esnF != null)
            {
                JsonObject ek = PyJson.Read(esnF);
                ek["TVBrandName"] = br; ek["TVManufacturer"] = mk;
                if (_webEsn.Text.Trim().Length > 0) ek["Prefix"] = _webEsn.Text.Trim();
                PyJson.Write(esnF, ek, 4);
            }
            _wsBrandStatus.Text = "Applied: brand=" + br + "  manufacturer=" + mk + (esnF != null ? "  (+ESN file)" : "");
            WebLog("Branding written to TVModelInfo" + (esnF != null ? " + esnKeyVerification" : ""));
        }
        catch (Exception e) { WsError("Apply failed", e.Message); }
    }

    // ---- Filesystem tab ----
    private Panel WsFilesTab()
    {
        Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(0, 6, 0, 6) };
        SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, BackColor = Theme.Border, SplitterWidth = 5 };
        split.Panel1.BackColor = Theme.Bg; split.Panel2.BackColor = Theme.Bg;
        // HideSelection off keeps the current file highlighted while the editor has focus.
        _webTree = new TreeView { Dock = DockStyle.Fill, BackColor = Theme.Overlay, ForeColor = Theme.Fg, BorderStyle = BorderStyle.None, Font = Theme.UI, HideSelection = false };
        _webTree.AfterSelect += (s2, e2) => WsOnFileSelect(e2.Node);
        split.Panel1.Controls.Add(_webTree);
        Panel bar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Theme.Bg };
        _wsFileLbl = new Label { Text = "(no file)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Fg, Font = Theme.UI, AutoEllipsis = true, Padding = new Padding(6, 0, 0, 0) };
        var save = MakeButton("Save changes", "ghost", 0);
        save.Dock = DockStyle.Right;
        save.Click += (s2, e2) => WsSaveFile();
        bar.Controls.Add(_wsFileLbl);
        bar.Controls.Add(save);
        // Height 0 hides the preview until WsSetFileImage gives it a bitmap.
        _wsFileImg = new PictureBox { Dock = DockStyle.Top, Height = 0, BackColor = Theme.Bg, SizeMode = PictureBoxSizeMode.Zoom };
        _wsFileText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsTab = true, AcceptsReturn = true, MaxLength = 0, BackColor = Theme.Overlay, ForeColor = Theme.Fg, Font = Theme.Mono, BorderStyle = BorderStyle.None };
        // Controls added later dock first, so the bar ends up on top, the image below it, and the
        // text box fills what is left.
        split.Panel2.Controls.Add(_wsFileText);
        split.Panel2.Controls.Add(_wsFileImg);
        split.Panel2.Controls.Add(bar);
        p.Controls.Add(split);
        // The splitter can only be placed once the control has a real width: 1000 px gives 250 and
        // 400 px gives 160. A distance the control rejects is ignored.
        split.HandleCreated += (s2, e2) => { try { split.SplitterDistance = Math.Max(160, split.Width / 4); } catch { } };
        return p;
    }

    private void WsPopulateTree()
    {
        // Redraw stays off while the whole tree is rebuilt; finally turns it back on even if the
        // build throws.
        _webTree.BeginUpdate();
        try
        {
            _webTree.Nodes.Clear();
            // Shows the unpacked squashfs-root when it exists, otherwise the work root itself.
            string root = Path.Combine(_webRoot!, "squashfs-root");
            if (!Directory.Exists(root)) root = _webRoot!;
            TreeNode top = _webTree.Nodes.Add(Path.GetFileName(root));
            // Each node's Tag holds its full path, which WsOnFileSelect reads.
            top.Tag = root;
            WsAddDir(top, root, 0);
            top.Expand();
        }
        finally
        {
            _webTree.EndUpdate();
        }
    }

    private static void WsAddDir(TreeNode parent, string path, int depth)
    {
        // The depth cap stops runaway recursion, for example through directory links that loop.
        if (depth > 64) return;
        string[] entries;
        // Directories that can't be listed are skipped and end up as empty nodes.
        try { entries = Directory.GetFileSystemEntries(path); } catch { return; }
        // Directories come first, then names sorted without regard to case (ordinal on the
        // lowercased name).
        var items = entries.Select(full => new { Full = full, Name = Path.GetFileName(full), Dir = Directory.Exists(full) }).OrderBy(x => x.Dir ? 0 : 1).ThenBy(x => x.Name.ToLowerInvariant(), StringComparer.Ordinal);
        foreach (var it in items)
        {
            TreeNode n = parent.Nodes.Add(it.Name);
            n.Tag = it.Full;
            if (it.Dir) WsAddDir(n, it.Full, depth + 1);
        }
    }

    private void WsOnFileSelect(TreeNode node)
    {
        // Directory nodes and nodes without a path tag do nothing.
        if (node?.Tag is not string path || Directory.Exists(path)) return;
        _wsCurFile = path;
        _wsFileLbl.Text = Path.GetRelativePath(_webRoot!, path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (WsImageExt.Contains(ext))
        {
            try
            {
                Rgba r = Rgba.Load(path);
                WsSetFileImage(LogoFit.Preview(r, 560, 380));
                // The image path text is read-only, so Save can't overwrite a binary image with
                // it.
                WsSetFileText("[image: " + r.W + " x " + r.H + " px]  shown above.\nTo replace logos, use the Logo tab (auto-fits + transparent bg).", false);
                return;
            }
            catch (Exception ex)
            {
                // If the image fails to load, the file falls through and is shown as text.
                WebLog("image preview error: " + ex.Message);
            }
        }
        WsSetFileImage(null);
        try
        {
            byte[] data = File.ReadAllBytes(path);
            string text;
            bool editable;
            // The strict decoder throws on any invalid byte; a valid file is later saved back as
            // UTF-8 without a BOM.
            try { text = new UTF8Encoding(false, true).GetString(data); editable = true; _wsCurEnc = new UTF8Encoding(false); }
            catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(data); editable = data.Count(b => b == 0) < data.Length * 0.01; _wsCurEnc = Encoding.Latin1; }
            WsSetFileText(text, editable);
        }
        catch (Exception e)
        {
            WsError("Read failed", e.Message);
        }
    }

    /// <summary>
    /// Set when a file is loaded and used by WsSaveFile, so a save writes back in the same
    /// encoding.
    /// </summary>
    private Encoding _wsCurEnc = new UTF8Encoding(false);

    private void WsSetFileImage(Bitmap? bmp)
    {
        WsSetImage(_wsFileImg, bmp);
        // The extra 12 px is padding below the bitmap; null collapses the box.
        _wsFileImg.Height = bmp == null ? 0 : bmp.Height + 12;
    }

    private void WsSetFileText(string text, bool editable)
    {
        // Remembers whether the file used CRLF so that a save can restore LF-only endings.
        _wsCurCrLf = text.Contains("\r\n");
        // The TextBox needs CRLF to break lines; the lookbehind leaves existing CRLFs alone.
        // "a\nb\r\n" becomes "a\r\nb\r\n", and since the text holds a CRLF, a mixed file is saved
        // with CRLF throughout.
        string disp = System.Text.RegularExpressions.Regex.Replace(text, "(?<!\r)\n", "\r\n");
        // NULs are shown as a visible symbol, and the text is made read-only so that symbol can
        // never be written back. Because of this, any NUL at all makes a file read-only.
        if (disp.IndexOf('\0') >= 0) { disp = disp.Replace('\0', '␀'); editable = false; }
        _wsCurEditable = editable;
        _wsFileText.ReadOnly = !editable;
        _wsFileText.Text = disp;
        _wsFileText.SelectionStart = 0;
        _wsFileText.ScrollToCaret();
        // Without this, undo could bring back the previous file's text.
        _wsFileText.ClearUndo();
    }

    private void WsSaveFile()
    {
        if (_wsCurFile == null || _webBusy) return;
        // Read-only content (images, NUL-bearing or mostly binary data) is refused here as well as
        // in the TextBox.
        if (!_wsCurEditable) { WebLog("Not saved: " + Path.GetFileName(_wsCurFile) + " can't be edited here."); return; }
        string t = _wsFileText.Text;
        // Undoes the display conversion for files that had only LF endings.
        if (!_wsCurCrLf) t = t.Replace("\r\n", "\n");
        if (_wsCurFile.ToLowerInvariant().EndsWith(".json", StringComparison.Ordinal))
        {
            // The parse only checks the JSON; the document is disposed at once and the saved text
            // is the user's own.
            try { using var docj = JsonDocument.Parse(t); }
            catch (JsonException ex) { if (!WsYesNo("Invalid JSON", ex.Message + "\n\nSave anyway?")) return; }
        }
        try { File.WriteAllText(_wsCurFile, t, _wsCurEnc); WebLog("Saved " + Path.GetRelativePath(_webRoot!, _wsCurFile)); }
        catch (Exception e) { WsError("Save failed", e.Message); }
    }

    // ---- Open / Repack / Settings ----
    private bool WsRequireOpen()
    {
        // A running job blocks this silently; the menu buttons are already disabled.
        if (_webBusy) return false;
        if (_pak == null || _webRoot == null) { WsInfo("Open a .pak", "Open a .pak file first."); return false; }
        return true;
    }

    private void WsOnBoardChange()
    {
        int i = _webBoardBox.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected, and the profile list may be shorter than
        // the combo.
        if (i < 0 || i >= _wsProfiles.Count) return;
        _webBoard = _wsProfiles[i];
        WebLog("Board profile: " + _webBoard.Name);
        // Display settings and logo previews depend on the board, so they are reloaded only when a
        // pak is open.
        if (_webRoot != null) { WsLoadDisplay(); WsRefreshLogoPreviews(); }
    }

    private void WsSetBusy(bool busy)
    {
        _webBusy = busy;
        // These two buttons start background jobs, so disabling them prevents a second open or
        // repack from starting.
        _webOpen.Enabled = !busy; _webSave.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private void WsOpenPak(string? path)
    {
        if (_webBusy) return;
        if (path == null)
        {
            using OpenFileDialog d = new OpenFileDialog { Title = "Open .pak", Filter = "PAK files (*.pak)|*.pak|All files (*.*)|*.*" };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            path = d.FileName;
        }
        WebLog("Opening " + path);
        var unsq = _wsUnsq; // capture UI-thread value
        WsSetBusy(true);
        Task.Run(() =>
        {
            PakImage pak = PakImage.Open(path);
            // Each open unpacks into a fresh temp folder; PakImage.Open runs before it, so a
            // failed open there leaves no folder behind.
            string work = Directory.CreateTempSubdirectory("ediowebos_").FullName;
            try
            {
                // The log callback runs on the worker thread and is routed through Ui before
                // touching the log box.
                string root = pak.Extract(work, unsq, m => Ui(() => WebLog(m)));
                return Tuple.Create(pak, work, root);
            }
            catch
            {
                // A failed extract removes its temp folder; rethrowing marks the task faulted for
                // the continuation.
                try { Directory.Delete(work, true); } catch { }
                throw;
            }
        }).ContinueWith(t => Ui(() =>
        {
            WsSetBusy(false);
            if (t.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException so the user sees the real
                // message.
                string err = t.Exception!.GetBaseException().Message;
                WsError("Open failed", err);
                WebLog("ERROR: " + err);
                return;
            }
            // The old work folder is deleted only after the new pak is in place, so a failed open
            // keeps the previous one usable.
            string? oldWork = _webWork;
            _pak = t.Result.Item1; _webWork = t.Result.Item2; _webRoot = t.Result.Item3;
            if (!string.IsNullOrEmpty(oldWork) && Directory.Exists(oldWork))
                try { Directory.Delete(oldWork, true); } catch { }
            if (_pak.ModelInfo != null && _pak.ModelInfo.Count > 0)
                WebLog("Model: " + string.Join(", ", _pak.ModelInfo.Select(kv => kv.Key + "=" + PyJson.PyStr(kv.Value))));
            // Clears the editor so no path from the previous pak can be saved into.
            _wsCurFile = null;
            _wsFileLbl.Text = "(no file)";
            WsSetFileImage(null);
            WsSetFileText("", true);
            foreach (PictureBox pb in _wsPrev) WsSetImage(pb, null);
            // The tree, display, branding and logos are all rebuilt from the new _webRoot.
            WsPopulateTree();
            WsLoadDisplay();
            WsLoadBranding();
            WsRefreshLogoPreviews();
            WebLog("Ready — pick a logo, set Display, then Repack & Save As…");
        }));
    }

    private void WsRepackAs()
    {
        if (!WsRequireOpen()) return;
        string base0 = Path.GetFileNameWithoutExtension(_pak!.SourcePath);
        using SaveFileDialog d = new SaveFileDialog { Title = "Save repacked .pak", DefaultExt = "pak", AddExtension = true, FileName = base0 + "_brasalia.pak", Filter = "PAK files (*.pak)|*.pak" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // Fields are copied on the UI thread because the worker must not read form state that can
        // change while it runs.
        string outPath = d.FileName, mks = _wsMks, unsq = _wsUnsq, root = _webRoot!;
        PakImage pak = _pak;
        WebLog("Repacking…");
        WsSetBusy(true);
        Task.Run(() => pak.Repack(root, outPath, mks, unsq, m => Ui(() => WebLog(m)))).ContinueWith(t => Ui(() =>
        {
            WsSetBusy(false);
            if (t.IsFaulted)
            {
                string err = t.Exception!.GetBaseException().Message;
                WsError("Repack failed", err);
                WebLog("ERROR: " + err);
                return;
            }
            RepackResult r = t.Result;
            // Mounts has three states: true passed, null skipped, false failed. The CRC shows as
            // eight hex digits.
            string msg = "Saved: " + outPath + "\nSize: " + r.OutSize + " bytes\nCRC: " + (r.CrcOk ? "VALID" : "INVALID") + " (0x" + r.CrcCalc.ToString("x8") + ")\nRe-extract: " + (r.Mounts == true ? "passed" : r.Mounts == null ? "skipped" : "FAILED");
            WebLog(msg.Replace("\n", "  |  "));
            string full = msg + "\n\nKeep your original; flash at your own risk.";
            // An invalid CRC is reported with a warning icon instead of an info icon.
            if (r.CrcOk) WsInfo("Repack complete", full); else WsWarn("Repack complete", full);
        }));
    }

    private void WsOpenSettings()
    {
        using var dlg = new Form
        {
            Text = "Settings — tool paths",
            ClientSize = new Size(560, 180),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Theme.Bg,
            ForeColor = Theme.Fg,
            Font = Theme.UI
        };
        dlg.Controls.Add(new Label { Text = "Leave blank to auto-detect.", AutoSize = true, Location = new Point(10, 12), ForeColor = Theme.Fg });
        var boxes = new Dictionary<string, TextBox>();
        int y = 44;
        // Each entry is a settings key, a label and the current path.
        foreach (var f in new[] { new[] { "mksquashfs", "mksquashfs path", _wsMks }, new[] { "unsquashfs", "unsquashfs path", _wsUnsq } })
        {
            dlg.Controls.Add(new Label { Text = f[1], AutoSize = false, Width = 124, Height = 24, Location = new Point(10, y + 2), ForeColor = Theme.Fg });
            TextBox tb = new TextBox { Text = f[2], Location = new Point(136, y), Width = 368, BackColor = Theme.Overlay, ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle };
            var browse = MakeButton("…", "ghost", 40);
            browse.Location = new Point(510, y - 4);
            // The browse button writes into the text box of its own row, which the lambda
            // captured.
            browse.Click += (s2, e2) =>
            {
                using OpenFileDialog d = new OpenFileDialog();
                if (d.ShowDialog(dlg) == DialogResult.OK) tb.Text = d.FileName;
            };
            dlg.Controls.Add(tb);
            dlg.Controls.Add(browse);
            boxes[f[0]] = tb;
            y += 40;
        }
        var save = MakeButton("Save", "primary", 90);
        save.Location = new Point(235, y + 8);
        save.Click += (s2, e2) =>
        {
            _wsMks = boxes["mksquashfs"].Text.Trim();
            _wsUnsq = boxes["unsquashfs"].Text.Trim();
            // Blank values are stored as blank, so auto-detection runs again next time, while the
            // in-memory path is filled from TryFindTool now.
            _settings.Set("webos_mksquashfs", _wsMks);
            _settings.Set("webos_unsquashfs", _wsUnsq);
            if (_wsMks.Length == 0) _wsMks = PakImage.TryFindTool("mksquashfs", "");
            if (_wsUnsq.Length == 0) _wsUnsq = PakImage.TryFindTool("unsquashfs", "");
            WebLog("Settings saved.");
            dlg.Close();
        };
        dlg.Controls.Add(save);
        dlg.ShowDialog(this);
    }

    private void WebLog(string line)
    {
        // Appends the line and scrolls to the end so the newest message stays visible.
        _webLog.AppendText(line + "\n");
        _webLog.SelectionStart = _webLog.TextLength;
        _webLog.ScrollToCaret();
    }

    private void WsInfo(string title, string msg) { MessageBox.Show(this, msg, title, MessageBoxButtons.OK, MessageBoxIcon.Information); }

    private void WsWarn(string title, string msg) { MessageBox.Show(this, msg, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }

    private void WsError(string title, string msg) { MessageBox.Show(this, msg, title, MessageBoxButtons.OK, MessageBoxIcon.Error); }

    private bool WsYesNo(string title, string msg) { return MessageBox.Show(this, msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }

    private static ComboBox WebCombo(int width) { ComboBox c = Themed.Combo(width, false); c.Font = Theme.UI; return c; }

    private static TextBox WebBox() { return new TextBox { Width = 220, BackColor = Theme.Overlay, ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle, Font = Theme.UI }; }
}
