/*
 * Adds a mass-storage SD card page to the main form, plus a step that saves the screen rotation to
 * the board. SdEnter takes a snapshot of the ready drive letters and asks the programmer to switch
 * to mass storage on a background task. On success it disconnects and starts a one-second timer.
 * SdWatchTick compares the current drives with the snapshot and opens the first new one, and
 * SdPickDrive is the manual fallback. SdOpen and SdGoto set _sdDrive and _sdCwd, which refresh,
 * up, copy-in and new-folder depend on, so a drive must be opened before the file browser is used.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Management;
using SmartClone.Protocol;

namespace SmartClone.App;

public partial class MainForm : Form
{
    /// <summary>
    /// Runs only after the guard passes and the user confirms; the dialog defaults to No. It sends
    /// two setenv commands and then saveenv through RoRun.
    /// </summary>
    private void RoSave()
    {
        if (!RoReadyGuard()) return;
        if (MessageBox.Show(this,
            "Save this rotation permanently to the board?\n\nPreview with Apply first — saveenv only works at the U-Boot console.",
            "Screen rotation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // SelectedIndex is -1 when nothing is selected, and Math.Max maps that to the first row;
        // v[0] goes to osd_reverse and v[1] to video_reverse.
        var v = RotVals[Math.Max(0, _rotMode.SelectedIndex)];
        RoRun(new[] { $"setenv osd_reverse {v[0]}", $"setenv video_reverse {v[1]}", "saveenv" },
              "Saving…", "Saved. Reset the board to apply.");
    }
    // ------------------------------------------------------------------ SD card page (mass storage)

    private void BuildSdTab()
    {
        _sdPage = MakePage("SD CARD");
        _tabs.Add(_sdPage);

        var drive = new Card("SD CARD  •  MASS STORAGE", "▤", Theme.AccentHov, 10) { Dock = DockStyle.Top, Height = 144 };
        var enter = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, BackColor = Theme.Surface };
        var go = MakeButton("SWITCH TO MASS STORAGE", "primary"); go.Click += (_, _) => SdEnter();
        var find = MakeButton("FIND SD DRIVE…", "ghost"); find.Click += (_, _) => SdPickDrive();
        enter.Controls.Add(go); enter.Controls.Add(find);
        _sdStatus = new Label { Dock = DockStyle.Top, Height = 44, ForeColor = Theme.Muted, BackColor = Theme.Surface,
            Padding = new Padding(4, 4, 0, 0),
            Text = "The tool's SD card can be shown as a normal Windows drive.\n" +
                   "The app disconnects from the tool while in this mode — reset / replug the tool to come back." };
        drive.Body.Controls.Add(_sdStatus);   // body is FlowDirection=TopDown → vertical layout
        drive.Body.Controls.Add(enter);

        var browser = new Card("FILES ON THE SD CARD", "❒", Theme.Success, 8) { Dock = DockStyle.Fill };
        // Hidden until SdOpen has a drive, so the toolbar can't act on a null _sdCwd.
        _sdBox = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Visible = false };
        var tb = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = false, BackColor = Theme.Surface };
        var up = MakeButton("↑ UP", "ghost", 70); up.Click += (_, _) => SdUp();
        var refresh = MakeButton("REFRESH", "ghost"); refresh.Click += (_, _) => SdRefresh();
        var copyIn = MakeButton("COPY FILE TO SD…", "success"); copyIn.Click += (_, _) => SdCopyIn();
        var copyOut = MakeButton("COPY TO PC…", "primary"); copyOut.Click += (_, _) => SdCopyOut();
        var mkdir = MakeButton("NEW FOLDER", "ghost"); mkdir.Click += (_, _) => SdMkdir();
        var del = MakeButton("DELETE", "error"); del.Click += (_, _) => SdDelete();
        tb.Controls.AddRange(new Control[] { up, refresh, copyIn, copyOut, mkdir, del });
        _sdPath = new Label { Dock = DockStyle.Top, Height = 22, ForeColor = Theme.Fg, Font = Theme.UIBold,
            Padding = new Padding(4, 2, 0, 0) };
        _sdList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
            BackColor = Theme.HexBg, ForeColor = Theme.Fg, BorderStyle = BorderStyle.None,
            HeaderStyle = ColumnHeaderStyle.Nonclickable };
        _sdList.Columns.Add("Name", MascotW); _sdList.Columns.Add("Size", 110); _sdList.Columns.Add("Modified", 150);
        _sdList.DoubleClick += (_, _) => SdOnDouble();
        // Docking lays out the last-added control first, so adding the Fill list first and the
        // toolbar last stacks toolbar, path label and list from the top down.
        _sdBox.Controls.Add(_sdList); _sdBox.Controls.Add(_sdPath); _sdBox.Controls.Add(tb);
        browser.Body.Controls.Add(_sdBox);   // the path/toolbar/list live inside this panel

        // Same reverse order as above: the drive card ends up on top, then a 10-pixel spacer, and
        // the browser fills the rest.
        _sdPage.Controls.Add(browser);                                    // Fill
        _sdPage.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Bg });
        _sdPage.Controls.Add(drive);                                       // Top
        // With the 40-tick limit in SdWatchTick, the watcher waits about 40 seconds for a new
        // drive.
        _sdWatch.Interval = 1000; _sdWatch.Tick += (_, _) => SdWatchTick();
    }

    /// <summary>
    /// Returns root names such as "E:\" compared case-insensitively; if enumeration throws, the set
    /// holds whatever was added before the failure.
    /// </summary>
    private static HashSet<string> Drives()
    {
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Drives that are not ready are left out, so a letter only counts once media behind it is
        // mounted.
        try { foreach (var d in System.IO.DriveInfo.GetDrives()) if (d.IsReady) s.Add(d.Name); } catch { }
        return s;
    }

    private void SdStatus(string t, Color c) { _sdStatus.Text = t; _sdStatus.ForeColor = c; }

    private void SdEnter()
    {
        // Refuses while UART, a running operation or the _emBusy flag could still be using the
        // link that this switch closes.
        if (!_prog.Connected) { SdStatus("Not connected.", Theme.Warning); return; }
        if (_uartOpen || _opRunning || _emBusy) { SdStatus("Close UART / wait for the running operation first.", Theme.Warning); return; }
        if (MessageBox.Show(this,
            "Switch the tool to Mass Storage mode?\n\n• The SD card mounts as a PC drive and its files appear below.\n" +
            "• The app DISCONNECTS from the tool (normal).\n• Reset / replug the tool to come back.\n\nContinue?",
            "Switch to Mass Storage", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;

        // The snapshot must be taken before the switch so the watcher can tell which letter is
        // new.
        _sdBefore = Drives();
        _manualDisconnect = true;
        // The tool call runs off the UI thread and its continuation returns through Ui. A faulted
        // task counts as "fail", "no_sd" and "fail" are errors, and any other result is treated as
        // success.
        Task.Run(() => _prog.EnterMassStorage()).ContinueWith(t => Ui(() =>
        {
            string r = t.IsFaulted ? "fail" : t.Result;
            // Both failure paths clear _manualDisconnect again, since the link was never closed.
            if (r == "no_sd") { _manualDisconnect = false; SdStatus("No SD card in the tool.", Theme.Error); return; }
            if (r == "fail") { _manualDisconnect = false; SdStatus("Tool did not accept the command (needs newer firmware).", Theme.Error); return; }
            SdStatus("Switched. Waiting for the SD drive to appear…", Theme.Success);
            LogInfo("Tool switched to mass storage — link closed");
            DoDisconnect(true);
            // The try counter is reset here so each switch gets the full waiting period.
            _sdTries = 0; _sdWatch.Start();
        }));
    }

    private void SdWatchTick()
    {
        // Only new letters remain. Example: a snapshot {C:\, D:\} and now {C:\, D:\, E:\} gives
        // {E:\}.
        var now = Drives(); now.ExceptWith(_sdBefore!);
        if (now.Count > 0)
        {
            _sdWatch.Stop();
            // If several drives appeared at once, the first after sorting is opened.
            var list = new List<string>(now); list.Sort();   // prefer the lowest letter
            SdOpen(list[0]);
        }
        else if (++_sdTries >= 40)
        {
            _sdWatch.Stop();
            SdStatus("SD drive didn't appear automatically. Click FIND SD DRIVE and pick it.", Theme.Warning);
        }
    }

    private void SdPickDrive()
    {
        using var d = new FolderBrowserDialog { Description = "Select the SD drive (e.g. D:\\)" };
        // The chosen folder need not be a drive root; it becomes _sdDrive anyway, and SdUp never
        // climbs above it.
        if (d.ShowDialog(this) == DialogResult.OK) SdOpen(d.SelectedPath);
    }

    private void SdOpen(string drive)
    {
        _sdDrive = drive;
        SdStatus("SD drive: " + drive + " — manage files below. Reset / replug the tool and press CONNECT to return to normal mode.", Theme.Success);
        _sdBox.Visible = true;
        SdGoto(drive);
    }

    private void SdGoto(string path)
    {
        _sdCwd = path;
        _sdPath.Text = path;
        SdRefresh();
    }

    /// <summary>
    /// Lists folders first, then files, each sorted case-insensitively. Each item's Tag holds the
    /// full path that selection, navigation, copy and delete use.
    /// </summary>
    private void SdRefresh()
    {
        _sdList.BeginUpdate();
        _sdList.Items.Clear();
        try
        {
            foreach (var d in System.IO.Directory.GetDirectories(_sdCwd!).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var li = new ListViewItem("📁 " + System.IO.Path.GetFileName(d));
                li.SubItems.Add(""); li.SubItems.Add(System.IO.Directory.GetLastWriteTime(d).ToString("yyyy-MM-dd HH:mm"));
                li.Tag = d; _sdList.Items.Add(li);
            }
            foreach (var f in System.IO.Directory.GetFiles(_sdCwd!).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var fi = new System.IO.FileInfo(f);
                var li = new ListViewItem(fi.Name);
                li.SubItems.Add(ChipDb.FmtSize(fi.Length)); li.SubItems.Add(fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                li.Tag = f; _sdList.Items.Add(li);
            }
        }
        catch (Exception ex) { SdStatus("Cannot read " + _sdCwd + ": " + ex.Message, Theme.Error); }
        _sdList.EndUpdate();
    }

    private string? SdSelected() => _sdList.SelectedItems.Count > 0 ? _sdList.SelectedItems[0].Tag as string : null;

    private void SdOnDouble()
    {
        var p = SdSelected();
        // Only folders navigate; double-clicking a file does nothing.
        if (p != null && System.IO.Directory.Exists(p)) SdGoto(p);
    }

    private void SdUp()
    {
        if (_sdCwd == null) return;
        // Trimming the trailing separator makes GetParent of "E:\logs\" return E:\ rather than
        // E:\logs.
        var parent = System.IO.Directory.GetParent(_sdCwd.TrimEnd(System.IO.Path.DirectorySeparatorChar));
        // The length check stops at the opened root. Example: "E:\logs" trimmed is 7 characters,
        // longer than "E:" at 2, so it goes up to E:\. At "E:\" both are 2 characters, so it
        // stays.
        if (parent != null && _sdCwd.TrimEnd('\\').Length > _sdDrive!.TrimEnd('\\').Length) SdGoto(parent.FullName);
    }

    private void SdCopyOut()
    {
        var p = SdSelected();
        if (p == null || !System.IO.File.Exists(p)) { SdStatus("Select a file first.", Theme.Warning); return; }
        // Copy overwrites without asking again, since the dialog itself asks before replacing an
        // existing file.
        using var sd = new SaveFileDialog { FileName = System.IO.Path.GetFileName(p), InitialDirectory = _settings.SaveDir };
        if (sd.ShowDialog(this) != DialogResult.OK) return;
        try { System.IO.File.Copy(p, sd.FileName, true); SdStatus("Copied to " + sd.FileName, Theme.Success); }
        catch (Exception ex) { SdStatus("Copy failed: " + ex.Message, Theme.Error); }
    }

    private void SdCopyIn()
    {
        using var od = new OpenFileDialog { Title = "Copy file to SD card", Multiselect = true };
        if (od.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Files keep their names and overwrite same-named files on the card. If one copy
            // fails, the earlier ones stay copied and the list is not refreshed.
            foreach (var f in od.FileNames) System.IO.File.Copy(f, System.IO.Path.Combine(_sdCwd!, System.IO.Path.GetFileName(f)), true);
            SdStatus("Copied " + od.FileNames.Length + " file(s) to " + _sdCwd, Theme.Success);
            SdRefresh();
        }
        catch (Exception ex) { SdStatus("Copy failed: " + ex.Message, Theme.Error); }
    }

    private void SdMkdir()
    {
        var nm = Prompt("New folder", "Folder name:", "");
        // A cancelled or blank prompt creates nothing.
        if (string.IsNullOrWhiteSpace(nm)) return;
        // The name is trimmed of outer spaces; CreateDirectory does nothing if the folder already
        // exists.
        try { System.IO.Directory.CreateDirectory(System.IO.Path.Combine(_sdCwd!, nm.Trim())); SdRefresh(); }
        catch (Exception ex) { SdStatus("Failed: " + ex.Message, Theme.Error); }
    }

    private void SdDelete()
    {
        var p = SdSelected();
        if (p == null) return;
        if (MessageBox.Show(this, "Delete \"" + System.IO.Path.GetFileName(p) + "\" from the SD card?", "Delete",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            // Folders are deleted recursively with all their contents; otherwise the path is
            // deleted as a file.
            if (System.IO.Directory.Exists(p)) System.IO.Directory.Delete(p, true); else System.IO.File.Delete(p);
            SdRefresh(); SdStatus("Deleted.", Theme.Dim);
        }
        catch (Exception ex) { SdStatus("Delete failed: " + ex.Message, Theme.Error); }
    }
}
