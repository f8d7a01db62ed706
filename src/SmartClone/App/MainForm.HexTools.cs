/*
 * Hex-editor tool actions for the main form: range selection, fill, find/replace, bookmarks,
 * notes, hashing, file info, analysis and file comparison, all acting on the current document
 * HxDoc and the view _hxView. Find, F3 stepping and replace share the hit state _hxHits, _hxHitIdx
 * and _hxHitLen. Searching and hashing run on background tasks, and their continuations pass
 * control updates through Ui. Edits are followed by HxAfterEdit, and most actions finish with
 * HxRefreshSide so the side panel matches the document. ParseSize turns size text with an optional
 * K/M/G suffix into a byte count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SmartClone.Hex;

namespace SmartClone.App;

public partial class MainForm
{
    #region UI

    /// <summary>
    /// Selects an inclusive range from a start plus either an end or a length. A non-blank End box
    /// wins over Length; for example, start 0x10 with length 0x100 gives end 0x10F.
    /// </summary>
    private void HxSelectRange()
    {
        var doc = HxDoc; if (doc == null) return;
        using var f = SmallDialog("Select range", 380, 210);
        var start = new TextBox { Left = 110, Top = 16, Width = 240, Text = "0x" + doc.Cursor.ToString("X"), BackColor = Theme.Field, ForeColor = Theme.Fg };
        var end = new TextBox { Left = 110, Top = 50, Width = 240, BackColor = Theme.Field, ForeColor = Theme.Fg };
        var cnt = new TextBox { Left = 110, Top = 84, Width = 240, Text = "0x100", BackColor = Theme.Field, ForeColor = Theme.Fg };
        f.Controls.Add(new Label { Text = "Start", Left = 14, Top = 19, Width = 90 });
        f.Controls.Add(new Label { Text = "End (incl.)", Left = 14, Top = 53, Width = 90 });
        f.Controls.Add(new Label { Text = "or Length", Left = 14, Top = 87, Width = 90 });
        var ok = MakeButton("SELECT", Theme.Accent, 100); ok.Left = 250; ok.Top = 122; ok.DialogResult = DialogResult.OK;
        f.Controls.AddRange(new Control[] { start, end, cnt, ok });
        f.AcceptButton = ok;
        if (f.ShowDialog(this) != DialogResult.OK) return;
        if (!TryParseOffset(start.Text, doc.Cursor, out long s)) { HxMsg("Invalid start", Theme.Warning); return; }
        long e;
        if (end.Text.Trim().Length > 0)
        {
            if (!TryParseOffset(end.Text, s, out e)) { HxMsg("Invalid end", Theme.Warning); return; }
        }
        else if (TryParseOffset(cnt.Text, 0, out long len) && len > 0) e = s + len - 1;
        else { HxMsg("Give an end or a length", Theme.Warning); return; }
        // Clamps both ends into the document, with e never below s. For an empty document both
        // become 0.
        s = Math.Max(0, Math.Min(s, doc.Length - 1));
        e = Math.Max(s, Math.Min(e, doc.Length - 1));
        _hxView!.GotoOffset(s, true);
        _hxView.SetSelection(s, e);
        HxRefreshSide();
    }

    /// <summary>
    /// Overwrites the current selection with a repeated pattern, 0x00, 0xFF or random bytes. TrySel
    /// yields a half-open range [a, b), so len is b - a and the label shows b - 1 as the last byte.
    /// </summary>
    private void HxFill()
    {
        var doc = HxDoc; if (doc == null) return;
        if (!doc.TrySel(out long a, out long b)) { HxMsg("Select a range first (click + shift-click, or drag)", Theme.Warning); return; }
        long len = b - a;
        // The buffer is a single byte array, so len must fit in an int. Non-RAM documents are
        // further capped at 8 << 20 = 8,388,608 bytes.
        if (len > int.MaxValue || (!doc.IsRam && len > 8 << 20))
        { HxMsg("Large-file mode: fill is limited to 8 MB per operation", Theme.Warning); return; }
        using var f = SmallDialog("Fill selection", 400, 190);
        f.Controls.Add(new Label { Text = "Range 0x" + a.ToString("X") + " – 0x" + (b - 1).ToString("X") + $"   ({len:N0} bytes)", Left = 14, Top = 12, Width = 360, ForeColor = Theme.Info });
        f.Controls.Add(new Label { Text = "Pattern (hex bytes, repeated):", Left = 14, Top = 40, Width = 360 });
        var val = new TextBox { Left = 14, Top = 62, Width = 356, Text = "FF", BackColor = Theme.Field, ForeColor = Theme.Fg, Font = Theme.Mono };
        string? choice = null;
        // Each button records its own caption in choice and closes the dialog with OK. Only FILL
        // reads the pattern box; 00 and FF use fixed bytes.
        Func<string, int, Button> B = (txt, x) =>
        {
            var bb = MakeButton(txt, txt == "FILL" ? Theme.Warning : Theme.Border, 84); bb.Left = x; bb.Top = 100;
            bb.Click += (_, _) => { choice = txt; f.DialogResult = DialogResult.OK; };
            f.Controls.Add(bb); return bb;
        };
        // Pressing Enter clicks FILL, so choice becomes "FILL" and the text-box pattern is used.
        f.AcceptButton = B("FILL", 14);
        B("00", 104);
        B("FF", 194);
        B("RANDOM", 284);
        f.Controls.Add(val);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var data = new byte[len];
        if (choice == "RANDOM") new Random().NextBytes(data);
        else
        {
            byte[] pat = choice == "00" ? new byte[] { 0 } : choice == "FF" ? new byte[] { 0xFF } : HexSearch.ParseHexLoose(val.Text);
            if (pat.Length == 0) { HxMsg("Invalid pattern", Theme.Warning); return; }
            // The pattern repeats cyclically; for example, AA BB CC over 5 bytes gives AA BB CC AA
            // BB.
            for (int i = 0; i < len; i++) data[i] = pat[i % pat.Length];
        }
        doc.SetBytes(a, data);
        HxAfterEdit();
        HxMsg("Filled " + len.ToString("N0") + " bytes (Ctrl+Z undoes it)", Theme.Success);
    }

    /// <summary>
    /// Opens a modeless find/replace window. If one is already open, it is brought forward instead,
    /// so at most one exists at a time.
    /// </summary>
    private void HxFindDialog()
    {
        var doc = HxDoc; if (doc == null) return;
        if (_hxFindWin != null && !_hxFindWin.IsDisposed) { _hxFindWin.Activate(); return; }
        var f = SmallDialog("Find / Replace", 480, 500);
        f.FormBorderStyle = FormBorderStyle.SizableToolWindow; f.Owner = this;
        var modes = new ComboBox { Left = 14, Top = 12, Width = 140, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Field, ForeColor = Theme.Fg };
        modes.Items.AddRange(new object[] { "Hex", "ASCII", "UTF-8", "UTF-16 LE", "UTF-16 BE" }); modes.SelectedIndex = 0;
        f.Controls.Add(modes);
        f.Controls.Add(new Label { Text = "Find (hex supports ?? wildcards):", Left = 14, Top = 44, Width = 440 });
        var tf = new TextBox { Left = 14, Top = 64, Width = 440, BackColor = Theme.Field, ForeColor = Theme.Fg, Font = Theme.Mono };
        f.Controls.Add(new Label { Text = "Replace with (hex, optional):", Left = 14, Top = 94, Width = 440 });
        var tr = new TextBox { Left = 14, Top = 114, Width = 440, BackColor = Theme.Field, ForeColor = Theme.Fg, Font = Theme.Mono };
        var res = new Label { Left = 14, Top = 188, Width = 440, ForeColor = Theme.Info, Text = "" };
        var list = new ListBox { Left = 14, Top = 210, Width = 440, Height = 230, BackColor = Theme.Field, ForeColor = Theme.Fg, Font = Theme.Mono, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        f.Controls.AddRange(new Control[] { tf, tr, res, list });

        // Returns a pair made of the query bytes and a wildcard mask. The mask comes only from hex
        // mode and is null for text encodings. Blank input or a parse exception returns null.
        Func<byte[][]?> build = () =>
        {
            var q = tf.Text; if (q.Trim().Length == 0) return null;
            try
            {
                switch (modes.SelectedIndex)
                {
                    case 0: return new[] { HexSearch.ParseHexQuery(q, out var m), m };
                    case 1: return new[] { Encoding.ASCII.GetBytes(q), null! };
                    case 2: return new[] { Encoding.UTF8.GetBytes(q), null! };
                    case 3: return new[] { Encoding.Unicode.GetBytes(q), null! };
                    default: return new[] { Encoding.BigEndianUnicode.GetBytes(q), null! };
                }
            }
            catch { return null; }
        };
        // Lists at most 5000 hits and adds one line giving the count of the rest.
        Action fill = () =>
        {
            list.BeginUpdate(); list.Items.Clear();
            for (int i = 0; i < Math.Min(_hxHits.Count, 5000); i++)
                list.Items.Add($"{(i + 1),5}   0x{_hxHits[i]:X10}");
            if (_hxHits.Count > 5000) list.Items.Add($"… {_hxHits.Count - 5000:N0} more (use F3)");
            list.EndUpdate();
        };
        // Runs FindAll off the UI thread with a 100000-hit cap and disables the window meanwhile.
        // On success it replaces the hit list, resets the index to -1 and records the match
        // length. The after callback runs only then, never on invalid input or on error.
        Action<Action?> search = after =>
        {
            var d = HxDoc; var qm = build();
            if (d == null || qm == null || qm[0].Length == 0) { res.Text = "Enter a valid search value"; return; }
            res.Text = "Searching…"; f.Enabled = false;
            // The continuation's body goes through Ui, so the window is re-enabled and the results
            // are shown from there.
            Task.Run(() => HexSearch.FindAll(d!, qm[0], qm[1], 100000, null, null)).ContinueWith(t => Ui(() =>
            {
                f.Enabled = true;
                if (t.IsFaulted) { res.Text = "Search error: " + t.Exception!.GetBaseException().Message; return; }
                _hxHits = t.Result; _hxHitIdx = -1; _hxHitLen = qm[0].Length;
                res.Text = "Found " + _hxHits.Count.ToString("N0") + " match(es)" + (_hxHits.Count >= 100000 ? " (limit)" : "");
                fill();
                after?.Invoke();
            }));
        };
        var bF = MakeButton("FIND ALL", Theme.Accent, 100); bF.Left = 14; bF.Top = 146; bF.Click += (_, _) => search(() => { if (_hxHits.Count > 0) HxFindJump(0); });
        // NEXT searches first when there are no hits, then steps to the next one.
        var bN = MakeButton("NEXT (F3)", Theme.Border, 96); bN.Left = 118; bN.Top = 146; bN.Click += (_, _) => { if (_hxHits.Count == 0) search(() => HxFindStep(1)); else HxFindStep(1); };
        var bR = MakeButton("REPLACE", Theme.Warning, 100); bR.Left = 218; bR.Top = 146; bR.Click += (_, _) => HxReplace(build(), tr.Text, false, search, res);
        var bA = MakeButton("REPLACE ALL", Theme.Error, 120); bA.Left = 322; bA.Top = 146; bA.Click += (_, _) => HxReplace(build(), tr.Text, true, search, res);
        f.Controls.AddRange(new Control[] { bF, bN, bR, bA });
        list.DoubleClick += (_, _) => { if (list.SelectedIndex >= 0 && list.SelectedIndex < _hxHits.Count) HxFindJump(list.SelectedIndex); };
        f.AcceptButton = bF;
        f.KeyPreview = true;
        // KeyPreview lets F3 and Shift+F3 reach the form even while a text box has focus.
        f.KeyDown += (_, ev) =>
        {
            if (ev.KeyCode == Keys.F3) { HxFindStep(ev.Shift ? -1 : 1); ev.Handled = true; }
            else if (ev.KeyCode == Keys.Escape) f.Close();
        };
        _hxFindWin = f;
        f.Show(this);
        tf.Focus();
    }

    /// <summary>
    /// Moves to hit i and selects _hxHitLen bytes from it, clipped to the document's last byte.
    /// Out-of-range indexes are ignored.
    /// </summary>
    private void HxFindJump(int i)
    {
        var doc = HxDoc; if (doc == null || i < 0 || i >= _hxHits.Count) return;
        _hxHitIdx = i;
        long off = _hxHits[i];
        _hxView!.GotoOffset(off, true);
        _hxView.SetSelection(off, Math.Min(doc.Length - 1, off + _hxHitLen - 1));
        HxRefreshSide();
    }

    private void HxFindStep(int dir)
    {
        if (_hxHits.Count == 0) { HxFindDialog(); return; }
        int n = _hxHits.Count;
        // Wraps the index in both directions; with n = 4, index 3 plus 1 gives 0, and index 0
        // minus 1 gives 3.
        HxFindJump((((_hxHitIdx + dir) % n) + n) % n);
    }

    private void HxReplace(byte[][]? qm, string repText, bool all, Action<Action?> search, Label res)
    {
        // Replacement bytes must be non-empty hex. A large-file document cannot change length, so
        // there the replacement must be as long as the search bytes.
        var doc = HxDoc; if (doc == null || qm == null || qm[0].Length == 0) { res.Text = "Enter a search value"; return; }
        byte[] rep = HexSearch.ParseHexLoose(repText);
        if (rep.Length == 0) { res.Text = "Enter replace bytes (hex)"; return; }
        if (rep.Length != qm[0].Length && !doc.IsRam) { res.Text = "Large file: replace length must equal find length"; return; }
        // Searches again before replacing, so the offsets match the document's current content.
        search(() =>
        {
            if (_hxHits.Count == 0) { res.Text = "No matches"; return; }
            if (all)
            {
                if (MessageBox.Show(_hxFindWin, $"Found {_hxHits.Count:N0} matches.\nReplace all?", "Replace all", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Works from the last hit backwards. When a delete and insert change the length,
                // only bytes after the current offset move, so the earlier offsets still waiting
                // stay valid.
                for (int i = _hxHits.Count - 1; i >= 0; i--)
                {
                    long off = _hxHits[i];
                    if (rep.Length == qm[0].Length) doc.SetBytes(off, rep); else { doc.Delete(off, qm[0].Length); doc.Insert(off, rep); }
                }
                res.Text = "Replaced " + _hxHits.Count.ToString("N0") + " matches";
                _hxHits.Clear(); _hxHitIdx = -1; HxAfterEdit();
            }
            else
            {
                // Replaces the first hit at or after the cursor, wrapping to the first hit if none
                // lies ahead.
                int i = _hxHits.FindIndex(h => h >= doc.Cursor);
                if (i < 0) i = 0;
                long off = _hxHits[i];
                if (rep.Length == qm[0].Length) doc.SetBytes(off, rep); else { doc.Delete(off, qm[0].Length); doc.Insert(off, rep); }
                // Puts the cursor just past the replacement, kept inside the document, so the
                // follow-up search jumps to the next match after it.
                doc.Cursor = Math.Min(doc.Length - 1, off + rep.Length);
                res.Text = "Replaced 1 match at 0x" + off.ToString("X");
                HxAfterEdit();
                search(() => { int j = _hxHits.FindIndex(h => h >= doc.Cursor); if (j >= 0) HxFindJump(j); });
            }
        });
    }

    /// <summary>
    /// Bookmarks are keyed by offset. Any bookmark already at the cursor is removed before the new
    /// label is added, so each offset holds at most one. The sidecar is saved after every change.
    /// </summary>
    private void HxBookmarkAdd()
    {
        var doc = HxDoc; if (doc == null) return;
        string? name = Prompt("Bookmark", "Label for 0x" + doc.Cursor.ToString("X") + ":", "mark " + (doc.Bookmarks.Count + 1));
        if (name == null) return;
        doc.Bookmarks.RemoveAll(b => b.Key == doc.Cursor);
        doc.Bookmarks.Add(new(doc.Cursor, name.Trim()));
        doc.SaveSidecar();
        _hxView!.Invalidate();
        HxRefreshSide();
    }

    private void HxBookmarkDel()
    {
        // Removes every bookmark at the selected item's offset and saves the sidecar.
        var doc = HxDoc; if (doc == null || _hxBookmarks!.SelectedItem is not BmItem b) return;
        doc.Bookmarks.RemoveAll(x => x.Key == b.Off);
        doc.SaveSidecar(); _hxView!.Invalidate();
        HxRefreshSide();
    }

    private void HxBookmarkJump()
    {
        if (_hxBookmarks!.SelectedItem is not BmItem b || HxDoc == null) return;
        _hxView!.GotoOffset(b.Off, true);
        _hxView.Focus();
    }

    private void HxNote()
    {
        var doc = HxDoc; if (doc == null) return;
        // The current note, if any, pre-fills the prompt. A null result leaves the notes as they
        // are.
        doc.Notes.TryGetValue(doc.Cursor, out var cur);
        string? txt = Prompt("Note", "Note for 0x" + doc.Cursor.ToString("X") + " (empty = remove):", cur ?? "");
        if (txt == null) return;
        // Blank text deletes the note at the cursor; any other text is stored trimmed.
        if (txt.Trim().Length == 0) doc.Notes.Remove(doc.Cursor); else doc.Notes[doc.Cursor] = txt.Trim();
        doc.SaveSidecar();
        HxRefreshSide();
    }

    /// <summary>
    /// Hashes the whole document, or with selOnly the half-open selection [from, to), on a
    /// background task.
    /// </summary>
    private void HxHash(bool selOnly)
    {
        var doc = HxDoc; if (doc == null) return;
        long from = 0, to = doc.Length;
        if (selOnly && !doc.TrySel(out from, out to)) { HxMsg("Select a range first", Theme.Warning); return; }
        HxMsg("Hashing " + (to - from).ToString("N0") + " bytes…", Theme.Info);
        string title = selOnly ? "Hash of selection 0x" + from.ToString("X") + "–0x" + (to - 1).ToString("X") : "Hash of " + doc.Name;
        // Progress is d * 100 / t percent; for example, 512 of 2048 bytes shows 25%. When t is 0
        // it shows 100.
        Task.Run(() => HexAnalysis.Checksums(doc, from, to, null, (d, t) => Ui(() => HxMsg("Hashing… " + (t > 0 ? d * 100 / t : 100) + "%", Theme.Info))))
            .ContinueWith(t => Ui(() =>
            {
                // Refreshes the side panel before the fault check, so it runs whether or not
                // hashing failed.
                HxRefreshSide();
                if (t.IsFaulted) { HxMsg("Hash failed: " + t.Exception!.GetBaseException().Message, Theme.Error); return; }
                var sb = new StringBuilder();
                // Each checksum name is padded to 9 characters so the values line up.
                foreach (var kv in t.Result) sb.AppendLine(kv.Key.PadRight(9) + kv.Value);
                ShowText(title, sb.ToString());
            }));
    }

    /// <summary>
    /// Shows text in a resizable read-only box with a copy button.
    /// </summary>
    private void ShowText(string title, string text)
    {
        using var f = SmallDialog(title, 640, 320);
        f.FormBorderStyle = FormBorderStyle.Sizable;
        // Converts CRLF to LF first and then every LF to CRLF, so the multiline TextBox shows each
        // break once and never gets CR CR LF.
        var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"), BackColor = Theme.Field, ForeColor = Theme.Fg, Font = Theme.Mono };
        var copy = MakeButton("COPY", Theme.Accent, 90);
        copy.Dock = DockStyle.Bottom;
        // Copies the unconverted text, and any clipboard exception is ignored.
        copy.Click += (_, _) => { try { System.Windows.Forms.Clipboard.SetText(text); } catch { } };
        f.Controls.Add(box);
        f.Controls.Add(copy);
        f.ShowDialog(this);
    }

    /// <summary>
    /// Builds a plain-text summary of the document's path, size, mode, dirty flag, timestamps,
    /// counts, entropy and signatures.
    /// </summary>
    private void HxInfo()
    {
        var doc = HxDoc; if (doc == null) return;
        var sb = new StringBuilder();
        sb.AppendLine("Name       " + doc.Name);
        sb.AppendLine("Path       " + (doc.FilePath ?? "(in memory — not saved)"));
        sb.AppendLine("Size       " + doc.Length.ToString("N0") + " bytes  (" + HexAnalysis.FmtSize(doc.Length) + ")");
        sb.AppendLine("Mode       " + (doc.IsRam ? "RAM (insert/delete available)" : "large file (overwrite only)"));
        sb.AppendLine("Modified   " + (doc.Dirty ? "yes (unsaved changes)" : "no"));
        // File timestamps appear only when the path exists on disk.
        if (doc.FilePath != null && File.Exists(doc.FilePath))
        {
            var fi = new FileInfo(doc.FilePath);
            sb.AppendLine("Created    " + fi.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Written    " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        sb.AppendLine("Bookmarks  " + doc.Bookmarks.Count + "    Notes " + doc.Notes.Count);
        // Entropy covers only the first 8 MB. This keeps the read size within int range, so the
        // cast is sound.
        var head = doc.Read(0, (int)Math.Min(doc.Length, 8 << 20));
        double ent = HexAnalysis.Entropy(head, 0, head.Length);
        sb.AppendLine("Entropy    " + ent.ToString("0.00") + " bits/byte (first 8 MB) → " + HexAnalysis.EntropyLabel(ent));
        sb.AppendLine("Signatures:");
        var sigs = HexAnalysis.Signatures(doc);
        if (sigs.Count == 0) sb.AppendLine("   none recognised");
        foreach (var kv in sigs) sb.AppendLine("   0x" + kv.Key.ToString("X6") + "  " + kv.Value);
        ShowText("File information", sb.ToString());
    }

    /// <summary>
    /// The jump handler acts only while the same document is still active. It then switches to the
    /// hex tab and moves to the offset.
    /// </summary>
    private void HxAnalyse()
    {
        var doc = HxDoc; if (doc == null) return;
        var w = new AnalysisWindow(doc, doc.Name);
        w.JumpTo += off => { if (HxDoc == doc) { _tabs!.SelectedTab = _hxPage; _hxView!.GotoOffset(off, true); } };
        w.Show(this);
    }

    private void HxCompareWithFile()
    {
        var doc = HxDoc; if (doc == null) return;
        var d = new OpenFileDialog { Title = "Compare " + doc.Name + " with…", InitialDirectory = _settings.SaveDir };
        using var _ = d;
        if (d.ShowDialog(this) != DialogResult.OK) return;
        var other = new FileSource(d.FileName);
        // A RAM document is wrapped in an ArraySource built from ToArray; a large-file document is
        // passed in as it is. Only the newly opened FileSource goes in the disposables array.
        IByteSource left = doc.IsRam ? new ArraySource(doc.ToArray()) : doc;
        var w = new CompareWindow(left, doc.Name, other, Path.GetFileName(d.FileName), new IDisposable[] { other });
        w.Show(this);
    }

    /// <summary>
    /// Compares two files picked on disk. The second picker starts in the first file's folder, and
    /// cancelling either picker stops the compare.
    /// </summary>
    private void CompareTwoFiles()
    {
        var d1 = new OpenFileDialog { Title = "Compare — pick file A", InitialDirectory = _settings.SaveDir };
        string a; using (d1) { if (d1.ShowDialog(this) != DialogResult.OK) return; a = d1.FileName; }
        var d2 = new OpenFileDialog { Title = "Compare — pick file B", InitialDirectory = Path.GetDirectoryName(a) };
        string b; using (d2) { if (d2.ShowDialog(this) != DialogResult.OK) return; b = d2.FileName; }
        var sa = new FileSource(a); var sb = new FileSource(b);
        new CompareWindow(sa, Path.GetFileName(a), sb, Path.GetFileName(b), new IDisposable[] { sa, sb }).Show(this);
    }

    #endregion

    /// <summary>
    /// Parses sizes with binary K/M/G suffixes. "0x" marks hex; any other number may have a
    /// fraction and is parsed with the invariant culture. For example, "1.5M" gives 1.5 × 1048576 =
    /// 1572864, and "0x10K" gives 16 × 1024 = 16384.
    /// </summary>
    private static long ParseSize(string s)
    {
        s = s.Trim().ToUpperInvariant();
        long mul = 1;
        if (s.EndsWith("G")) { mul = 1L << 30; s = s[..^1]; }
        else if (s.EndsWith("M")) { mul = 1L << 20; s = s[..^1]; }
        else if (s.EndsWith("K")) { mul = 1L << 10; s = s[..^1]; }
        if (s.StartsWith("0X")) return Convert.ToInt64(s[2..], 16) * mul;
        // The cast truncates any fractional byte count toward zero.
        return (long)(double.Parse(s, System.Globalization.CultureInfo.InvariantCulture) * mul);
    }
}
