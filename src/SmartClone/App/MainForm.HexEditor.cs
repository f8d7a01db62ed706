using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SmartClone.Hex;

namespace SmartClone.App;

public partial class MainForm
{
    private HexDoc HxDoc => _hxActive >= 0 && _hxActive < _hxDocs.Count ? _hxDocs[_hxActive] : null;

    private void BuildHexEditorTab()
    {
        _hxPage = MakePage("HEX EDITOR");
        _tabs.Add(_hxPage);

        // ---- tool row: file, edit and tools buttons, then the open-document tabs
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = Theme.Surface, Padding = new Padding(8, 5, 0, 0) };
        Func<string, string, string, EventHandler, ToolButton> btn = (text, kind, tip, click) =>
        {
            var b = new ToolButton { Text = text, Kind = kind, Font = Theme.BtnSm, Height = 28, Margin = new Padding(0, 0, 4, 0) };
            b.FitWidth(30);
            b.Click += click;
            new ToolTip().SetToolTip(b, tip);
            bar.Controls.Add(b);
            return b;
        };
        btn("OPEN", "primary", "Open file(s) (Ctrl+O)", (_, _) => HxOpen(null));
        btn("SAVE", "success", "Save (Ctrl+S)", (_, _) => HxSave(false));
        btn("SAVE AS…", "ghost", "Save as (Ctrl+Shift+S)", (_, _) => HxSave(true));
        btn("UNDO", "ghost", "Undo (Ctrl+Z)", (_, _) => HxUndo());
        btn("REDO", "ghost", "Redo (Ctrl+Y)", (_, _) => HxRedo());
        btn("FIND", "ghost", "Find / replace (Ctrl+F)", (_, _) => HxFindDialog());
        btn("GOTO", "ghost", "Go to offset (Ctrl+G)", (_, _) => HxGoto());
        _hxInsBtn = btn("OVR", "ghost", "Overwrite / insert (Insert)", (_, _) => HxToggleIns());
        var tools = HxToolsMenu();
        ToolButton toolsBtn = null;
        toolsBtn = btn("TOOLS ▾", "info", "Hash, analysis, compare, export, split, merge", (_, _) => tools.Show(toolsBtn, new Point(0, toolsBtn.Height)));
        _hxTabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(0, 3, 0, 0) };

        // ---- right: inspector + bookmarks
        var side = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = Theme.Bg, Padding = new Padding(10, 0, 0, 0) };
        var insp = new Card("INSPECTOR", "ⓘ", Theme.AccentHov, 8) { Dock = DockStyle.Top, Height = 300 };
        _hxInsp = new Label { Dock = DockStyle.Fill, Font = Theme.MonoSm, ForeColor = Theme.Fg, BackColor = Theme.Surface, Text = "—", UseMnemonic = false };
        insp.Body.Controls.Add(_hxInsp);
        var marks = new Card("BOOKMARKS", "🔖", Theme.AccentHov, 8) { Dock = DockStyle.Fill };
        marks.AddAction("DEL", "ghost", (_, _) => HxBookmarkDel());
        marks.AddAction("ADD", "primary", (_, _) => HxBookmarkAdd());
        _hxBookmarks = new ListBox { Dock = DockStyle.Fill, BackColor = Theme.HexBg, ForeColor = Theme.Fg, Font = Theme.MonoSm, BorderStyle = BorderStyle.None, IntegralHeight = false };
        _hxBookmarks.DoubleClick += (_, _) => HxBookmarkJump();
        marks.Body.Controls.Add(_hxBookmarks);
        side.Controls.Add(marks);
        side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Bg });
        side.Controls.Add(insp);

        // ---- centre: the editor, an empty-state hint over it, and the status line
        var view = new Panel { Dock = DockStyle.Fill, BackColor = Theme.HexBg };
        _hxView = new HexView { Dock = DockStyle.Fill, Editable = true, ContextMenuStrip = HxContextMenu(), AllowDrop = true };
        _hxView.IsMarked = o => HxDoc is { } d && d.Bookmarks.Exists(m => m.Key == o);
        _hxView.CursorMoved += (_, _) => HxRefreshSide();
        _hxView.Edited += (_, _) => { HxRebuildTabs(); HxRefreshSide(); };
        _hxView.Shortcut += (_, e) => { if (HxShortcut(e.KeyData)) e.Handled = true; };
        _hxEmpty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Big, ForeColor = Theme.FgDim, BackColor = Theme.HexBg,
            Text = "Open a file (Ctrl+O) or drop it here", AllowDrop = true };
        _hxEmpty.Click += (_, _) => HxOpen(null);
        foreach (Control c in new Control[] { _hxView, _hxEmpty })
        {
            c.DragEnter += (_, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            c.DragDrop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] fs) foreach (var f in fs) HxOpen(f); };
        }
        view.Controls.Add(_hxEmpty);
        view.Controls.Add(_hxView);
        _hxStatus = new Label { Dock = DockStyle.Bottom, Height = 24, Font = Theme.MonoSm, ForeColor = Theme.Dim, BackColor = Theme.Raised, Padding = new Padding(8, 4, 0, 0), AutoEllipsis = true };

        _hxPage.Controls.Add(view);
        _hxPage.Controls.Add(_hxStatus);
        _hxPage.Controls.Add(side);
        _hxPage.Controls.Add(_hxTabs);
        _hxPage.Controls.Add(bar);
        HxSwitch(-1);
    }

    private void HxExportSel()
    {
        var doc = HxDoc; if (doc == null) return;
        if (!doc.TrySel(out long a, out long b)) { HxMsg("Select a range first (click + shift-click, or drag)", Theme.Warning); return; }
        using var d = new SaveFileDialog { Title = "Export selection", FileName = Path.GetFileNameWithoutExtension(doc.Name) + $"_0x{a:X}-0x{b - 1:X}.bin", Filter = "Binary (*.bin)|*.bin|All files (*.*)|*.*", InitialDirectory = _settings.SaveDir };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using (var fs = File.Create(d.FileName))
                for (long o = a; o < b; o += 1 << 20) { var chunk = doc.Read(o, (int)Math.Min(1 << 20, b - o)); fs.Write(chunk, 0, chunk.Length); }
            HxMsg($"Exported {b - a:N0} bytes to {d.FileName}", Theme.Success);
            LogOk($"Hex editor exported 0x{a:X}–0x{b - 1:X} to {d.FileName}");
        }
        catch (Exception ex) { HxMsg("Export failed: " + ex.Message, Theme.Error); }
    }

    private void HxSplit()
    {
        var doc = HxDoc; if (doc == null || doc.Length == 0) return;
        string s = Prompt("Split file", "Part size (e.g. 4M, 512K, 0x100000):", "4M");
        if (s == null) return;
        long part;
        try { part = ParseSize(s); } catch { part = 0; }
        if (part <= 0) { HxMsg("Invalid part size", Theme.Warning); return; }
        long n = (doc.Length + part - 1) / part;
        if (n > 1000) { HxMsg($"That makes {n:N0} parts — pick a larger size", Theme.Warning); return; }
        using var d = new FolderBrowserDialog { Description = $"Folder for the {n} part(s) of {doc.Name}", SelectedPath = _settings.SaveDir };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        string stem = Path.GetFileNameWithoutExtension(doc.Name), ext = Path.GetExtension(doc.Name);
        try
        {
            for (long i = 0; i < n; i++)
                using (var fs = File.Create(Path.Combine(d.SelectedPath, $"{stem}.part{i + 1:D3}{ext}")))
                    for (long o = i * part, end = Math.Min(doc.Length, o + part); o < end; o += 1 << 20)
                    { var chunk = doc.Read(o, (int)Math.Min(1 << 20, end - o)); fs.Write(chunk, 0, chunk.Length); }
            HxMsg($"Split {doc.Name} into {n} part(s) in {d.SelectedPath}", Theme.Success);
            LogOk($"Hex editor split {doc.Name} into {n} part(s): {d.SelectedPath}");
        }
        catch (Exception ex) { HxMsg("Split failed: " + ex.Message, Theme.Error); }
    }

    private void HxMerge()
    {
        using var od = new OpenFileDialog { Title = "Merge files — pick the parts (joined in name order)", Multiselect = true, InitialDirectory = _settings.SaveDir };
        if (od.ShowDialog(this) != DialogResult.OK || od.FileNames.Length == 0) return;
        var parts = (string[])od.FileNames.Clone();
        Array.Sort(parts, StringComparer.OrdinalIgnoreCase);
        using var sd = new SaveFileDialog { Title = "Save merged file", FileName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(parts[0])) + "_merged" + Path.GetExtension(parts[0]), InitialDirectory = Path.GetDirectoryName(parts[0]) };
        if (sd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using (var dst = File.Create(sd.FileName))
                foreach (var p in parts) using (var src = File.OpenRead(p)) src.CopyTo(dst);
            LogOk($"Hex editor merged {parts.Length} file(s) into {sd.FileName}");
            HxOpen(sd.FileName);
            HxMsg($"Merged {parts.Length} file(s) into {sd.FileName}", Theme.Success);
        }
        catch (Exception ex) { HxMsg("Merge failed: " + ex.Message, Theme.Error); }
    }
}
