/*
 * Hosts the hex editor tab of the main form, routing its keyboard shortcuts and menu commands to
 * actions on the open documents in `_hxDocs`. `_hxActive` holds the index of the active document,
 * and `HxSwitch` is the single place that changes it and resyncs the view, the tab strip and the
 * side panel. Most commands work on `HxDoc`, check for null, call into `Hex.HexDoc`, then repaint
 * through `HxAfterEdit` or `HxRefreshSide`. Documents that are not `IsRam` (large files) are
 * limited to overwriting, so insert, delete and insert-mode paste are refused for them. Closing a
 * document, or exiting, first asks about unsaved changes, then writes the sidecar and disposes the
 * document.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WF = System.Windows.Forms;

namespace SmartClone.App
{
    public partial class MainForm : WF.Form
    {
        // ── routing ───────────────────────────────────────────────────────
        protected override bool ProcessCmdKey(ref WF.Message msg, Keys keyData)
        {
            // Shortcuts are taken only while the hex page is showing and focus is not in a text
            // box, so typing in search or prompt fields keeps its normal editing keys.
            if (_tabs != null && _tabs.SelectedTab == _hxPage && ActiveControl is not TextBoxBase)
            {
                var mods = keyData & Keys.Modifiers;
                var hasMod = (mods & Keys.Control) != 0;
                // Only Ctrl combinations and F3 (with or without Shift) are offered to
                // `HxShortcut`; anything it does not handle falls through to the base processing
                // below.
                if (hasMod || (keyData & Keys.KeyCode) == Keys.F3)
                {
                    if (HxShortcut(keyData)) return true;
                }
            }
            // Backup/Restore page — route here by page.
            if (_tabs != null && _bsPage != null && _tabs.SelectedTab == _bsPage && ActiveControl is not TextBoxBase)
                if (BsShortcut(keyData)) return true;
            // Returning true above marks the key as consumed, so the focused control never sees
            // it.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private bool HxShortcut(Keys k)
        {
            // Matches the whole key value, modifiers included, so a case fires only for its exact
            // combination; Ctrl+Shift+O, for example, matches nothing here.
            switch (k)
            {
                case Keys.Control | Keys.O: HxOpen(null); return true;
                case Keys.Control | Keys.S: HxSave(false); return true;
                case Keys.Control | Keys.Shift | Keys.S: HxSave(true); return true;
                case Keys.Control | Keys.Z: HxUndo(); return true;
                case Keys.Control | Keys.Y: HxRedo(); return true;
                case Keys.Control | Keys.F: HxFindDialog(); return true;
                // Ctrl+H opens the same find dialog as Ctrl+F.
                case Keys.Control | Keys.H: HxFindDialog(); return true;
                // F3 and Shift+F3 step forwards and backwards through the current search hits.
                case Keys.F3: HxFindStep(+1); return true;
                case Keys.Shift | Keys.F3: HxFindStep(-1); return true;
                case Keys.Control | Keys.G: HxGoto(); return true;
                case Keys.Control | Keys.A: HxSelectAll(); return true;
                case Keys.Control | Keys.C: HxCopy("hex"); return true;
                case Keys.Control | Keys.V: HxPasteHex(); return true;
                case Keys.Control | Keys.B: HxBookmarkAdd(); return true;
                case Keys.Control | Keys.W: HxClose(_hxActive); return true;
                case Keys.Delete: HxDeleteSel(); return true;
                case Keys.Insert: HxToggleIns(); return true;
            }
            // False lets `ProcessCmdKey` pass the key on to the base handler.
            return false;
        }

        // ── open / switch / close ─────────────────────────────────────────
        private void HxAddDoc(Hex.HexDoc d)
        {
            _hxDocs.Add(d);
            // The new document is always appended, so its index is the last one, and it becomes
            // active at once.
            HxSwitch(_hxDocs.Count - 1);
        }

        public void HxOpenBytes(byte[] data, string name)
        {
            HxAddDoc(Hex.HexDoc.FromBytes(data, name));
            // Brings the hex page to the front so the in-memory buffer is visible straight away.
            _tabs.SelectedTab = _hxPage;
            LogInfo($"Hex editor: opened {name} ({data.Length:N0} bytes)");
        }

        private void HxOpen(string path)
        {
            // A null path means "ask the user"; each chosen file is then opened by calling this
            // method again with its path.
            if (path == null)
            {
                using var dlg = new WF.OpenFileDialog
                {
                    Title = "Open binary file",
                    Filter = "All files (*.*)|*.*|Binary (*.bin)|*.bin",
                    Multiselect = true,
                    InitialDirectory = _settings.SaveDir,
                };
                if (dlg.ShowDialog(this) != WF.DialogResult.OK) return;
                foreach (var f in dlg.FileNames) HxOpen(f);
                return;
            }
            // A path that no longer exists is ignored without a message.
            if (!File.Exists(path)) return;
            // A file that is already open (paths compared case-insensitively) is switched to
            // rather than loaded a second time.
            for (int i = 0; i < _hxDocs.Count; i++)
                if (string.Equals(_hxDocs[i].FilePath, path, StringComparison.OrdinalIgnoreCase)) { HxSwitch(i); return; }
            try
            {
                var d = Hex.HexDoc.Open(path);
                HxAddDoc(d);
                // `IsRam` false marks a large file handled in overwrite-only mode, and the user is
                // told right after it opens.
                if (!d.IsRam) HxMsg($"Large file ({Hex.HexAnalysis.FmtSize(d.Length)}): overwrite-only mode, insert/delete disabled.", Theme.Warning);
            }
            catch (Exception ex) { WF.MessageBox.Show(this, "Could not open file:\n" + ex.Message, "Hex editor", WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Error); }
        }

        private void HxSwitch(int idx)
        {
            // `_hxActive` is set before `HxDoc` is read; an index of -1 (after the last document
            // closes) gives a null document and shows the empty placeholder.
            _hxActive = idx;
            var d = HxDoc;
            _hxView.Source = d;
            _hxEmpty.Visible = d == null;
            if (d != null) { _hxView.EnsureVisible(d.Cursor); _hxView.Focus(); }
            // Search hits belong to the previous document, so they are dropped on every switch.
            _hxHits.Clear(); _hxHitIdx = -1;
            HxRebuildTabs();
            HxRefreshSide();
        }

        private bool HxConfirmDiscard(Hex.HexDoc d)
        {
            // A missing or unmodified document can always be discarded.
            if (d == null || !d.Dirty) return true;
            var r = WF.MessageBox.Show(this, $"{d.Name} has unsaved changes.\n\nSave before closing?", "Unsaved changes", WF.MessageBoxButtons.YesNoCancel, WF.MessageBoxIcon.Warning);
            if (r == WF.DialogResult.Cancel) return false;
            // `HxSave` saves whatever `HxDoc` resolves to, so `_hxActive` is pointed at this
            // document for the call and restored afterwards; a cancelled Save As dialog returns
            // false, which also blocks the close.
            if (r == WF.DialogResult.Yes) { var prev = _hxActive; _hxActive = _hxDocs.IndexOf(d); bool ok = HxSave(false); _hxActive = prev; return ok; }
            return true;
        }

        private void HxClose(int idx)
        {
            if (idx < 0 || idx >= _hxDocs.Count) return;
            var d = _hxDocs[idx];
            if (!HxConfirmDiscard(d)) return;
            // The sidecar is written even when the user chose to discard the byte changes.
            d.SaveSidecar();
            d.Dispose();
            _hxDocs.RemoveAt(idx);
            // Keeps the same tab position where possible: closing index 2 of 3 leaves 2 documents
            // and activates index 1, and closing the only document activates -1.
            HxSwitch(Math.Min(idx, _hxDocs.Count - 1));
        }

        private bool HxCanExit()
        {
            // Iterates over a snapshot while prompting; one Cancel aborts the whole exit before
            // any document is disposed.
            foreach (var d in _hxDocs.ToArray())
                if (!HxConfirmDiscard(d)) return false;
            // Sidecars are saved and documents disposed only after every document has been
            // confirmed, and the list itself is left as it is.
            foreach (var d in _hxDocs) { d.SaveSidecar(); d.Dispose(); }
            return true;
        }

        private void HxRebuildTabs()
        {
            _hxTabs.SuspendLayout();
            var oldTabs = _hxTabs.Controls.OfType<Control>().ToArray();
            _hxTabs.Controls.Clear();
            // Tab buttons call `HxSwitch` or `HxClose` from their own MouseUp handler, which
            // rebuilds this strip, so disposal of the old buttons is deferred until that handler
            // has returned.
            if (IsHandleCreated) BeginInvoke((MethodInvoker)(() => { foreach (var c in oldTabs) c.Dispose(); }));
            else foreach (var c in oldTabs) c.Dispose();
            for (int i = 0; i < _hxDocs.Count; i++)
            {
                var d = _hxDocs[i];
                // Copies the loop index so each click handler captures its own document index.
                int idx = i;
                var b = new ToolButton
                {
                    Text = (d.Dirty ? "● " : "") + d.Name + "   ✕",
                    Height = 26, Kind = i == _hxActive ? "primary" : "ghost",
                    Margin = new Padding(0, 0, 4, 0), Font = Theme.BtnSm,
                };
                b.FitWidth(40);
                b.MouseUp += (s, e) =>
                {
                    // A middle click, or a left click within 24 pixels of the right edge (where
                    // the ✕ is drawn), closes the tab; any other left click activates it.
                    if (e.Button == WF.MouseButtons.Middle || (e.Button == WF.MouseButtons.Left && e.X > b.Width - 24)) HxClose(idx);
                    else if (e.Button == WF.MouseButtons.Left) HxSwitch(idx);
                };
                var tip = new ToolTip();
                // Each button owns its tooltip, which is disposed together with the button.
                b.Disposed += (s, e) => tip.Dispose();
                tip.SetToolTip(b, d.FilePath ?? "(not saved yet)");
                _hxTabs.Controls.Add(b);
            }
            _hxTabs.ResumeLayout();
        }

        private bool HxSave(bool saveAs)
        {
            var d = HxDoc;
            if (d == null) return false;
            string path = d.FilePath;
            // A document with no file path yet (one opened from bytes, for example) always goes
            // through the Save As dialog.
            if (saveAs || path == null)
            {
                using var dlg = new WF.SaveFileDialog { Title = "Save as", FileName = d.Name, Filter = "Binary (*.bin)|*.bin|All files (*.*)|*.*", InitialDirectory = _settings.SaveDir };
                if (dlg.ShowDialog(this) != WF.DialogResult.OK) return false;
                path = dlg.FileName;
            }
            try
            {
                Cursor = WF.Cursors.WaitCursor;
                d.Save(path, null);
                // Rebuilds the tabs so the label, including the ● modified marker, is redrawn
                // after the save.
                HxRebuildTabs();
                HxMsg($"Saved {path}", Theme.Success);
                LogOk($"Hex editor saved: {path}");
                return true;
            }
            catch (Exception ex) { WF.MessageBox.Show(this, "Save failed:\n" + ex.Message, "Hex editor", WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Error); return false; }
            finally { Cursor = WF.Cursors.Default; }
        }

        private void HxMsg(string text, Color c) { _hxStatus.Text = text; _hxStatus.ForeColor = c; }

        private void HxRefreshSide()
        {
            var d = HxDoc;
            // The INS/OVR button reflects the active document's mode and shows OVR when no
            // document is open.
            _hxInsBtn.Text = d != null && d.InsertMode ? "INS" : "OVR";
            _hxInsBtn.Kind = d != null && d.InsertMode ? "warning" : "ghost";
            if (d == null)
            {
                _hxInsp.Text = "—";
                _hxBookmarks.Items.Clear();
                HxMsg("No file open", Theme.Dim);
                return;
            }
            // ── value inspector at cursor ──
            var four = d.Read(d.Cursor, 8);
            // Copies up to 8 bytes into a zero-filled buffer, so near the end of the file the
            // missing bytes read as 0; on the last byte, only `b[0]` is real.
            var b = new byte[8]; Buffer.BlockCopy(four, 0, b, 0, four.Length);
            byte b0 = b[0];
            // Reverses the first n bytes so that `BitConverter` (host order, little-endian on
            // usual Windows hardware) yields the big-endian value: bytes 01 02 give U16 LE 513 and
            // BE 258.
            Func<int, byte[]> be = n => { var x = new byte[n]; for (int i = 0; i < n; i++) x[i] = b[n - 1 - i]; return x; };
            var sb = new StringBuilder();
            sb.AppendLine($"Offset  0x{d.Cursor:X}  ({d.Cursor:N0})");
            sb.AppendLine($"BYTE    {b0:X2}  u{b0}  s{(sbyte)b0}");
            sb.AppendLine($"        bin {Convert.ToString(b0, 2).PadLeft(8, '0')}");
            sb.AppendLine($"U16 LE  {BitConverter.ToUInt16(b, 0)}   BE {BitConverter.ToUInt16(be(2), 0)}");
            sb.AppendLine($"S16 LE  {BitConverter.ToInt16(b, 0)}   BE {BitConverter.ToInt16(be(2), 0)}");
            sb.AppendLine($"U32 LE  {BitConverter.ToUInt32(b, 0)}");
            sb.AppendLine($"U32 BE  {BitConverter.ToUInt32(be(4), 0)}");
            sb.AppendLine($"S32 LE  {BitConverter.ToInt32(b, 0)}");
            sb.AppendLine($"U64 LE  {BitConverter.ToUInt64(b, 0)}");
            sb.AppendLine($"F32 LE  {BitConverter.ToSingle(b, 0):G6}");
            sb.AppendLine($"F64 LE  {BitConverter.ToDouble(b, 0):G6}");
            // Only printable ASCII (32–126) is shown as a character; anything else is shown as a
            // middle dot.
            sb.Append($"ASCII   {(b0 >= 32 && b0 < 127 ? ((char)b0).ToString() : "·")}");
            // A note is shown only when one is stored at exactly the cursor offset.
            if (d.Notes.TryGetValue(d.Cursor, out var note)) sb.Append($"\nNOTE    {note}");
            _hxInsp.Text = sb.ToString();
            // ── bookmarks ──
            _hxBookmarks.BeginUpdate();
            _hxBookmarks.Items.Clear();
            // Bookmarks are listed in ascending offset order.
            foreach (var kv in d.Bookmarks.OrderBy(x => x.Key))
                _hxBookmarks.Items.Add(new BmItem(kv.Key, kv.Value));
            _hxBookmarks.EndUpdate();
            // ── status line ──
            string sel = d.TrySel(out var a, out var e) ? $"   ·   sel 0x{a:X}–0x{e - 1:X} ({e - a:N0} bytes)" : "";
            // The match counter is 1-based and shown only while a hit is selected.
            string match = _hxHits.Count > 0 && _hxHitIdx >= 0 ? $"   ·   match {_hxHitIdx + 1}/{_hxHits.Count}" : "";
            HxMsg($"{d.Name}   ·   {d.Length:N0} bytes   ·   {(d.IsRam ? "RAM" : "large-file (overwrite only)")}   ·   cursor 0x{d.Cursor:X}{sel}{match}" + (d.Dirty ? "   ·   MODIFIED" : ""),
                  d.Dirty ? Theme.Warning : Theme.Dim);
        }

        private void HxAfterEdit()
        {
            // After an edit, the view is repainted first, then the tabs are rebuilt for the dirty
            // marker, then the side panel is refreshed.
            _hxView.RefreshAll();
            HxRebuildTabs();
            HxRefreshSide();
        }

        /// <summary>
        /// Nothing is redrawn when there was nothing to undo or redo.
        /// </summary>
        private void HxUndo() { var d = HxDoc; if (d != null && d.Undo()) HxAfterEdit(); }
        private void HxRedo() { var d = HxDoc; if (d != null && d.Redo()) HxAfterEdit(); }

        private void HxToggleIns()
        {
            var d = HxDoc;
            if (d == null) return;
            // Insert mode is refused for large files because they can only be overwritten.
            if (!d.IsRam) { HxMsg("Large file — insert mode not available (overwrite only)", Theme.Warning); return; }
            d.InsertMode = !d.InsertMode;
            HxRefreshSide();
        }

        private void HxSelectAll()
        {
            var d = HxDoc;
            // An empty file is skipped, since its last index would be -1.
            if (d == null || d.Length == 0) return;
            _hxView.SetSelection(0, d.Length - 1);
            HxRefreshSide();
        }

        private void HxDeleteSel()
        {
            var d = HxDoc;
            if (d == null) return;
            // With no selection nothing happens, even for a large file.
            if (!d.TrySel(out var a, out var e)) return;
            if (!d.IsRam) { HxMsg("Large file — delete not available (overwrite only)", Theme.Warning); return; }
            long n = e - a;
            // Deletions of 4096 bytes or more need confirmation.
            if (n >= 4096 && WF.MessageBox.Show(this, $"Delete {n:N0} bytes?", "Delete", WF.MessageBoxButtons.YesNo, WF.MessageBoxIcon.Question) != WF.DialogResult.Yes) return;
            d.Delete(a, n);
            // Clamps the cursor into the shrunken file: after deleting the tail it lands on the
            // new last byte, and in an emptied file it lands on 0.
            d.Cursor = Math.Min(a, Math.Max(0, d.Length - 1));
            d.SelA = d.SelB = -1;
            HxAfterEdit();
        }

        private byte[] HxSelBytes(long cap)
        {
            var d = HxDoc;
            if (d == null) return null;
            // With no selection, the single byte under the cursor is used; a cursor at the end of
            // the file gives zero bytes.
            if (!d.TrySel(out var a, out var e)) { a = d.Cursor; e = Math.Min(d.Length, a + 1); }
            // The size limit is checked before reading, which also keeps the `int` cast below
            // within range for the caps used here.
            if (e - a > cap) { HxMsg($"Selection too large for the clipboard (> {Hex.HexAnalysis.FmtSize(cap)})", Theme.Warning); return null; }
            return d.Read(a, (int)(e - a));
        }

        private void HxCopy(string fmt)
        {
            // The clipboard limit is 16 << 20 = 16,777,216 bytes (16 MiB).
            var data = HxSelBytes(16 << 20);
            if (data == null || data.Length == 0) return;
            // The "hex" format and any unknown format take the default branch: `BitConverter`
            // gives "AB-CD", which becomes "AB CD".
            string text = fmt switch
            {
                "chex" => string.Concat(data.Select(x => x.ToString("X2"))),
                "carray" => "{\n    " + string.Join(", ", data.Select(x => "0x" + x.ToString("X2"))) + "\n}",
                "dec" => string.Join(", ", data.Select(x => x.ToString())),
                "ascii" => new string(data.Select(x => x >= 32 && x < 127 ? (char)x : '.').ToArray()),
                "py" => "bytes([" + string.Join(", ", data.Select(x => "0x" + x.ToString("X2"))) + "])",
                _ => BitConverter.ToString(data).Replace("-", " "),
            };
            // Clipboard access can throw, for example when another process holds the clipboard,
            // and that is reported in the status line.
            try { WF.Clipboard.SetText(text); HxMsg($"Copied {data.Length:N0} bytes as {fmt.ToUpperInvariant()}", Theme.Success); }
            catch (Exception ex) { HxMsg("Clipboard error: " + ex.Message, Theme.Error); }
        }

        private void HxPasteHex()
        {
            var d = HxDoc;
            if (d == null) return;
            string txt;
            // Any failure reading the clipboard simply ends the paste without a message.
            try { txt = WF.Clipboard.GetText(); } catch { return; }
            var data = Hex.HexSearch.ParseHexLoose(txt ?? "");
            if (data.Length == 0) { HxMsg("Clipboard has no hex bytes", Theme.Warning); return; }
            // Bytes are inserted only in insert mode on an in-memory document; otherwise they
            // overwrite from the cursor onward.
            if (d.InsertMode && d.IsRam) d.Insert(d.Cursor, data);
            else d.SetBytes(d.Cursor, data);
            HxAfterEdit();
            HxMsg($"Pasted {data.Length:N0} bytes", Theme.Success);
        }

        private WF.ContextMenuStrip HxContextMenu()
        {
            var m = new WF.ContextMenuStrip();
            var copyAs = new ToolStripMenuItem("Copy as");
            copyAs.DropDownItems.Add("Hex (spaced)", null, (s, e) => HxCopy("hex"));
            copyAs.DropDownItems.Add("Hex (compact)", null, (s, e) => HxCopy("chex"));
            copyAs.DropDownItems.Add("C array", null, (s, e) => HxCopy("carray"));
            copyAs.DropDownItems.Add("Decimal", null, (s, e) => HxCopy("dec"));
            copyAs.DropDownItems.Add("ASCII", null, (s, e) => HxCopy("ascii"));
            copyAs.DropDownItems.Add("Python bytes", null, (s, e) => HxCopy("py"));
            m.Items.Add(copyAs);
            m.Items.Add("Paste hex   (Ctrl+V)", null, (s, e) => HxPasteHex());
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Select all   (Ctrl+A)", null, (s, e) => HxSelectAll());
            m.Items.Add("Select range…", null, (s, e) => HxSelectRange());
            m.Items.Add("Fill selection…", null, (s, e) => HxFill());
            m.Items.Add("Delete selection   (Del)", null, (s, e) => HxDeleteSel());
            m.Items.Add("Export selection…", null, (s, e) => HxExportSel());
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Add bookmark   (Ctrl+B)", null, (s, e) => HxBookmarkAdd());
            m.Items.Add("Note at cursor…", null, (s, e) => HxNote());
            // Hashing from the context menu passes true, while the Tools menu passes false.
            m.Items.Add("Hash of selection…", null, (s, e) => HxHash(true));
            return m;
        }

        private WF.ContextMenuStrip HxToolsMenu()
        {
            var m = new WF.ContextMenuStrip();
            m.Items.Add("Hash / checksum…", null, (s, e) => HxHash(false));
            m.Items.Add("File information", null, (s, e) => HxInfo());
            m.Items.Add("Deep analysis (entropy, fill map, strings, signatures)", null, (s, e) => HxAnalyse());
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Compare this file with…", null, (s, e) => HxCompareWithFile());
            m.Items.Add("Compare two files…", null, (s, e) => CompareTwoFiles());
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Select range…", null, (s, e) => HxSelectRange());
            m.Items.Add("Export selection…", null, (s, e) => HxExportSel());
            m.Items.Add("Split file…", null, (s, e) => HxSplit());
            m.Items.Add("Merge files…", null, (s, e) => HxMerge());
            return m;
        }

        // ── small dialogs ─────────────────────────────────────────────────
        private static WF.Form SmallDialog(string title, int w, int h)
        {
            // Shared look for the editor's small modal dialogs: fixed size, centred on the parent,
            // themed, and scaled by DPI.
            var f = new WF.Form
            {
                Text = title, Size = new Size(w, h), FormBorderStyle = WF.FormBorderStyle.FixedDialog,
                StartPosition = WF.FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = false, BackColor = Theme.Surface, ForeColor = Theme.Fg, Font = Theme.UI, AutoScaleDimensions = Theme.AutoScaleDims, AutoScaleMode = WF.AutoScaleMode.Dpi,
            };
            Brand.Apply(f);
            return f;
        }

        // accepts 0x…, …h (hex), decimal, or +/-delta
        private static bool TryParseOffset(string s, long cur, out long v)
        {
            v = 0;
            // Underscores and spaces are removed, so "1F_00" and "1F 00" both mean 1F00.
            s = (s ?? "").Trim().Replace("_", "").Replace(" ", "");
            if (s.Length == 0) return false;
            int sign = 0;
            // A leading sign makes the value relative to `cur`; with no sign it is an absolute
            // offset.
            if (s[0] == '+') { sign = 1; s = s[1..]; }
            else if (s[0] == '-') { sign = -1; s = s[1..]; }
            long val;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (!long.TryParse(s[2..], System.Globalization.NumberStyles.HexNumber, null, out val)) return false;
            }
            else if (s.EndsWith("h", StringComparison.OrdinalIgnoreCase))
            {
                if (!long.TryParse(s[..^1], System.Globalization.NumberStyles.HexNumber, null, out val)) return false;
            }
            else if (!long.TryParse(s, out val))
            {
                if (!long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out val)) return false;
            }
            // With `cur` = 0x200, "-16" gives 496 and "+0x100" gives 0x300.
            v = sign == 0 ? val : cur + sign * val;
            return true;
        }

        private void HxGoto()
        {
            var d = HxDoc;
            if (d == null) return;
            string sIn = Prompt("Go to offset", "Offset (0x1F00, 1F00h, 7936, +0x100, -16):", "0x" + d.Cursor.ToString("X"));
            // A null result means the prompt was cancelled.
            if (sIn == null) return;
            // Accepts only 0 ≤ o < Length, so in an empty file every offset is rejected.
            if (!TryParseOffset(sIn, d.Cursor, out long o) || o < 0 || o >= d.Length)
            {
                HxMsg($"Invalid offset (file is 0x{d.Length:X} bytes)", Theme.Warning);
                return;
            }
            // Clears the selection before jumping so the new position does not extend an old
            // selection.
            d.SelA = d.SelB = -1;
            _hxView.GotoOffset(o, true);
            _hxView.Focus();
        }
    }
}
