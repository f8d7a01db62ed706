/*
 * Drives the partition view of the image tab: mouse handling on the list, background jobs,
 * extracting partitions to files, adding partitions by hand, saving and loading partition maps,
 * filling the list and loading or diagnosing a dump. The file pickers set _bsPath and _bsMap, and
 * BsLoad builds an EmmcImage from them and loads it on a worker thread. BsFillTree then rebuilds
 * _bsRows from the partitions, and BsFilter turns those rows into list items. Edits replace or
 * extend _bsImg.Partitions and call BsRefreshAfterEdit to renumber and redraw. Worker code polls
 * _bsCancel and sends every UI change through Ui.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using SmartClone.Bin;
using SmartClone.WebOs;

namespace SmartClone.App
{
    public partial class MainForm
    {
        // ------------------------------------------------------------------ input
        // A plain single left click on the first cell of a row toggles its tick.
        private void BsOnMouseDown(object? sender, MouseEventArgs e)
        {
            // Stores the pointer position so BsOnDouble, which receives no event arguments, can
            // hit-test the spot that was double-clicked.
            _bsLastMouse = e.Location;
            // The second press of a double-click is ignored here, so a double-click on the tick
            // cell toggles it only once.
            if (e.Button != MouseButtons.Left || e.Clicks > 1) return;
            var hit = _bsTree.HitTest(e.Location);
            // Only sub-item 0, the tick column, toggles the tick; clicks on other columns just
            // select the row.
            if (hit.Item != null && hit.SubItem != null && hit.Item.SubItems.IndexOf(hit.SubItem) == 0)
                BsToggle((BsRow)hit.Item.Tag!);
        }

        private void BsOnDouble()
        {
            var hit = _bsTree.HitTest(_bsLastMouse);
            // A double-click on the tick cell only toggles the tick.
            if (hit.Item != null && hit.SubItem != null && hit.Item.SubItems.IndexOf(hit.SubItem) == 0) return;
            if (_bsBusy) return;
            // When no partition is available for the current selection, the double-click does
            // nothing.
            var p = BsCtxPart();
            if (p == null) return;
            // Double-click opens the partition as a folder when it is a readable filesystem.
            if (BsActOpen(quiet: true)) return;

            // Not openable. Offer the save instead, rather than doing nothing.
            var note = !string.IsNullOrEmpty(p.Content) ? $" ({p.Content})" : "";
            // The partition's Content is added in parentheses only when it is non-empty.
            if (BsYesNo($"{p.Label}  '{p.Name}'{note} is not a browsable filesystem.\n\nSave (extract) this {Bs.Human(p.Size)} partition to a file instead?"))
                BsActSave();   // it writes a large file - hence the confirm
        }

        private void BsOnMouseUp(object? sender, MouseEventArgs e)
        {
            // The context menu appears only on a right click and only while an image is loaded.
            if (e.Button != MouseButtons.Right || _bsImg == null) return;
            var hit = _bsTree.HitTest(e.Location);
            // A right click on an unselected row makes that row the only selection, so the menu
            // acts on the row under the pointer; a right click inside an existing multi-selection
            // keeps it.
            if (hit.Item != null && !hit.Item.Selected)
            { _bsTree.SelectedItems.Clear(); hit.Item.Selected = true; }

            bool any  = _bsTree.SelectedItems.Count > 0;
            bool wr   = any && _bsImg.Writable;
            // Ticks are counted over all of _bsRows, so rows hidden by the search filter still
            // count toward "Save (n checked)".
            int ck    = _bsRows.Count(r => r.Checked);
            _bsMiSave.Enabled    = any || ck > 0;
            _bsMiSave.Text       = ck > 0 ? $"Save ({ck} checked)" : "Save";
            // Replace and Erase need both a selection and a writable image, while Open needs only
            // a selection.
            _bsMiReplace.Enabled = wr;
            _bsMiOpen.Enabled    = any;
            _bsMiErase.Enabled   = wr;
            _bsMenu.Show(_bsTree, e.Location);
        }

        // ------------------------------------------------ background workers
        private void BsThread(Action fn)
        {
            // Busy is set on the UI thread before the task starts, so a second action that checks
            // _bsBusy is refused at once.
            BsSetBusy(true);
            Task.Run(() =>
            {
                // An ImageError shows only its message, and any other exception shows its full
                // text with the stack trace; in both cases the text is copied into a local before
                // the Ui closure, and finally clears the busy state even after a failure or a
                // cancel.
                try { fn(); }
                catch (ImageError ex) { var m = ex.Message; Ui(() => BsError(m)); Ui(() => BsSay("Failed.")); Ui(() => BsBarSet(0)); }
                catch (Exception ex) { var tb = ex.ToString(); Ui(() => BsError(tb)); Ui(() => BsSay("Error.")); Ui(() => BsBarSet(0)); }
                finally { Ui(() => BsSetBusy(false)); }
            });
        }

        // --------------------------------------------------- save / replace / map I/O
        private static string BsFname(BsPart p) => $"{p.Label}_{Bs.Safe(p.Name)}.img";
        /// <summary>
        /// This name is used for the backup copy that BsSave writes next to each extracted file.
        /// </summary>
        private static string BsFnameOriginal(BsPart p) => $"{p.Label}_{Bs.Safe(p.Name)}.ORIGINAL.img";

        private string BsAutoFolder()
        {
            // The folder is named after the dump, so a dump at dumps\tv.bin gives
            // dumps\tv_partitions; "." is used when the path has no directory part.
            var stem = Path.GetFileNameWithoutExtension(_bsImg!.Path);
            var fld = Path.Combine(Path.GetDirectoryName(_bsImg.Path) ?? ".", stem + "_partitions");
            // CreateDirectory does not fail when the folder already exists, so repeated saves
            // reuse it.
            Directory.CreateDirectory(fld);
            return fld;
        }

        private void BsOpenFolder(string folder)
        {
            if (!_bsOpenFolder.Checked) return;
            // Failures to open the folder are ignored, since opening it happens only after the
            // files have been written.
            try { ShellOpen(folder); } catch { }
        }

        private void BsSave(List<BsPart> parts, bool askFolder, string note = "")
        {
            if (_bsBusy || _bsImg == null) return;
            // A null list is treated as empty and null entries are dropped before the empty check.
            parts = (parts ?? new List<BsPart>()).Where(p => p != null).ToList();
            if (parts.Count == 0)
            { BsInfo("Tick the box next to the partitions you want,\nor right-click a row."); return; }

            string folder;
            if (askFolder)
            {
                using var dlg = new FolderBrowserDialog { Description = "Save partitions into folder" };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                folder = dlg.SelectedPath;
            }
            else
            {
                // Only IO and access errors are caught and shown here; other exceptions propagate
                // to the caller.
                try { folder = BsAutoFolder(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { BsError("Cannot create folder:\n" + ex.Message); return; }
            }

            // capture UI-derived values for the worker thread
            var img = _bsImg;
            // Each partition counts only the bytes present in the file: its size is clipped to
            // what is left after its offset, and the result is zero when the offset lies past the
            // end. For example, a 0x1000-byte file with a partition at 0xC00 of size 0x800 adds
            // 0x400.
            long total = parts.Sum(p => Math.Min(p.Size, Math.Max(0, img.FileSize - p.Offset)));
            BsThread(() =>
            {
                long done = 0;
                for (int i = 1; i <= parts.Count; i++)
                {
                    // Cancel is checked before each partition starts; the partition being
                    // extracted sees a cancel through the delegate passed to Extract. Each status
                    // message copies the loop index into its own local so the queued text shows
                    // the right number.
                    if (_bsCancel) break;
                    var p = parts[i - 1];
                    { int ii = i; Ui(() => BsSay($"Saving {ii}/{parts.Count}  {p.Label} '{p.Name}'  ({Bs.Human(p.Size)})")); }
                    // The progress callback runs later on the UI thread, so it uses this snapshot
                    // and not the changing done. Math.Max keeps the division valid when every
                    // partition lies outside the file and total is 0.
                    long baseDone = done;
                    var dest = Path.Combine(folder, BsFname(p));
                    img.Extract(p, dest, (a, b) => Ui(() => BsBarSet((baseDone + a) * 100.0 / Math.Max(total, 1), null)),
                                () => _bsCancel);
                    try
                    {
                        var copy = Path.Combine(folder, BsFnameOriginal(p));
                        // The .ORIGINAL copy is written only when none exists, so saving again
                        // keeps the first extract as the backup; copy errors are ignored.
                        if (!File.Exists(copy)) File.Copy(dest, copy);
                    }
                    catch { }
                    // Progress advances by the same clipped size used for total, so the bar ends
                    // at 100 after the last partition.
                    done = baseDone + Math.Min(p.Size, Math.Max(0, img.FileSize - p.Offset));
                }
                // On cancel the message says "some", because the number of finished partitions is
                // not tracked.
                var tail = _bsCancel ? "some" : parts.Count.ToString(CultureInfo.InvariantCulture);
                Ui(() => BsBarSet(100, $"Saved {tail} partition(s) (+ .ORIGINAL backups) -> {folder}{note}"));
                Ui(() => BsOpenFolder(folder));
            });
        }

        private void BsRefreshAfterEdit()
        {
            if (_bsImg == null) return;
            // Indexes are renumbered 1..n in list order, so additions and replacements leave no
            // gaps or duplicates.
            for (int i = 0; i < _bsImg.Partitions.Count; i++) _bsImg.Partitions[i].Index = i + 1;
            // The load time argument is 0 because nothing was timed for an edit.
            BsFillTree(_bsImg, 0);
        }

        // ------------------------------------------------------ add / map I/O
        // Accepts 0x..., 0X..., or bare hex, with an optional sign.
        private static long BsParseHex(string s)
        {
            s = (s ?? "").PyStrip();
            bool neg = false;
            // One leading sign is removed and remembered, and it is applied after parsing.
            if (s.StartsWith("+", StringComparison.Ordinal) || s.StartsWith("-", StringComparison.Ordinal)) { neg = s[0] == '-'; s = s.Substring(1); }
            // Underscores right after a 0x prefix are trimmed, so "0x_1F" reaches the check below
            // as "1F".
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2).TrimStart('_');
            // A single "_" is allowed as a digit separator; leading, trailing and doubled "_" are rejected.
            if (s.Length == 0 || s.StartsWith("_") || s.EndsWith("_") || s.Contains("__"))
                throw new FormatException();
            // Base-16 Convert.ToInt64 throws FormatException on a non-hex digit and
            // OverflowException above 16 digits, and it reads 16-digit values with the top bit set
            // as negative. As an example, "-0x1_000" becomes "1000", which is 4096, and then
            // -4096.
            long v = System.Convert.ToInt64(s.Replace("_", ""), 16);
            return neg ? -v : v;
        }

        private void BsAddPartition()
        {
            if (_bsImg == null) { BsInfo("Open a dump or Read Live first."); return; }
            var name = BsAsk("Add partition", "Name:");
            if (string.IsNullOrEmpty(name)) return;
            var osS = BsAsk("Add partition", "Offset (hex, e.g. 0x1B10000):");
            if (string.IsNullOrEmpty(osS)) return;
            var szS = BsAsk("Add partition", "Size (hex bytes, e.g. 0x2000000):");
            if (string.IsNullOrEmpty(szS)) return;
            long off, sz;
            // Any parse failure, overflow included, is reported with the same hex message.
            try { off = BsParseHex(osS); sz = BsParseHex(szS); }
            catch (Exception) { BsError("Offset/size must be hex."); return; }
            // A zero or negative size cancels the add without any message.
            if (sz <= 0) return;
            // With 512-byte sectors, offset 0x1B10000 and size 0x2000000 give StartLba 0xD880 and
            // EndLba 0x3B10000/512 - 1 = 0x1D87F. Truncated is set when the end passes the file
            // size.
            _bsImg.Partitions.Add(new BsPart
            {
                Index = _bsImg.Partitions.Count + 1, Name = name,
                PType = "manual", TypeId = "manual",
                StartLba = BsFloorDiv(off, 512), EndLba = BsFloorDiv(off + sz, 512) - 1,
                Sector = 512, Offset = off, Size = sz, Scheme = BsBrand, Truncated = off + sz > _bsImg.FileSize,
            });
            BsRefreshAfterEdit();
            BsSay($"Added '{name}' @ 0x{Bs.Hex(off)} ({Bs.Human(sz)}).");
        }

        // Floor division. C# `/` truncates toward zero, which is wrong once
        // the operand goes negative.
        private static long BsFloorDiv(long a, long b)
        {
            long q = a / b;
            // For a = -1 and b = 512, `/` gives 0 and the remainder -1 is non-zero with differing
            // signs, so the result becomes -1.
            if (a % b != 0 && ((a < 0) != (b < 0))) q--;
            return q;
        }

        private void BsSaveMap()
        {
            if (_bsImg == null || _bsImg.Partitions.Count == 0)
            { BsInfo("Nothing to save."); return; }
            using var dlg = new SaveFileDialog
            {
                Title = "Save partition map",
                DefaultExt = "json", AddExtension = true,
                FileName = "MSTAR_map.json",
                Filter = "Partition map (*.json)|*.json|All (*.*)|*.*",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Each partition is written with only name, offset and size, plus brand and scheme for
            // the whole map; BsLoadMap reads back these fields, and any others such as LBAs and
            // types are rebuilt on load.
            var list = new System.Text.Json.Nodes.JsonArray();
            foreach (var p in _bsImg.Partitions)
                list.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["name"] = p.Name, ["offset"] = p.Offset, ["size"] = p.Size,
                });
            var payload = new System.Text.Json.Nodes.JsonObject
            {
                ["brand"] = BsBrand, ["scheme"] = _bsImg.Scheme, ["partitions"] = list,
            };
            // The map is written with the indent argument 2, and any write failure is shown as an
            // error instead of propagating.
            try { PyJson.Write(dlg.FileName, payload, 2); BsSay($"Saved map: {list.Count} partitions."); }
            catch (Exception ex) { BsError("Save failed: " + ex.Message); }
        }

        private static List<Tuple<string, long, long>> BsParseSkandump(string path)
        {
            var entries = new List<Tuple<string, long, long>>();
            // Undecodable bytes are handled by Bs.Utf8Ignore, and \r\n, a lone \r and \n all count
            // as line breaks.
            foreach (var line in Bs.Utf8Ignore.GetString(File.ReadAllBytes(path))
                         .Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                // Lines that do not match SkanRow are skipped; groups 1 to 4 give the id, the hex
                // start offset, the hex length and the description.
                var m = SkanRow.Match(line);
                if (!m.Success) continue;
                var pid = m.Groups[1].Value;
                long soff = Convert.ToInt64(m.Groups[2].Value, 16);
                long sl = Convert.ToInt64(m.Groups[3].Value, 16);
                var desc = m.Groups[4].Value.PyStrip();
                string name;
                // Ext2/3/4 rows use what remains after SkanExt is removed, or ext_<id> when
                // nothing is left; FAT and AVB rows get fixed names.
                if (desc.Contains("Ext2/3/4"))
                { var l = SkanExt.Replace(desc, "").PyStrip(); name = l.Length > 0 ? l : "ext_" + pid; }
                else if (desc.Contains("FAT")) name = "FAT";
                else if (desc.Contains("AVB")) name = "AVB";
                else
                {
                    var t = desc.PyStrip();
                    // Other descriptions are kept as names only when they have a letter or digit,
                    // dots make up under half their length, and they match SkanName; for example,
                    // "......x" has 6 dots out of 7 and becomes part_<id>.
                    name = (t.Count(char.IsLetterOrDigit) >= 1 && t.Count(c => c == '.') < t.Length * 0.5 && SkanName.IsMatch(t))
                           ? t : "part_" + pid;
                }
                // Rows with zero length are dropped, and so are lengths that parse as negative.
                if (sl > 0) entries.Add(Tuple.Create(name, soff, sl));
            }
            return entries;
        }

        // int that accepts "0x", decimal, and quoted strings
        private static long BsPyInt(System.Text.Json.Nodes.JsonNode? n)
        {
            // Only values that hold a JsonElement, as parsed JSON does, are converted; null,
            // objects and arrays fall through to the FormatException.
            if (n is System.Text.Json.Nodes.JsonValue jv && jv.TryGetValue<System.Text.Json.JsonElement>(out var el))
            {
                if (el.ValueKind == System.Text.Json.JsonValueKind.Number)
                    return el.TryGetInt64(out var l) ? l : (long)Math.Truncate(el.GetDouble());
                // Booleans map to 1 and 0.
                if (el.ValueKind == System.Text.Json.JsonValueKind.True) return 1;
                if (el.ValueKind == System.Text.Json.JsonValueKind.False) return 0;
                if (el.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    // Underscores are removed first, and the 0x test ignores a sign, so "-0x10"
                    // gives -16; other strings must be plain decimal with an optional sign, so
                    // "1,000" throws.
                    var s = (el.GetString() ?? "").PyStrip().Replace("_", "");
                    if (s.TrimStart('+', '-').StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return BsParseHex(s);
                    return long.Parse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                }
            }
            throw new FormatException("invalid literal for int(): " + (n?.ToJsonString() ?? "None"));
        }

        private void BsLoadMap()
        {
            if (_bsImg == null) { BsInfo("Open a dump or Read Live first."); return; }
            using var dlg = new OpenFileDialog
            {
                Title = "Load partition map (JSON or Skan_dump Part_*.txt)",
                Filter = "Partition map / layout (*.json;*.txt)|*.json;*.txt|All (*.*)|*.*",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                List<Tuple<string, long, long>> entries;
                string brand;
                System.Text.Json.Nodes.JsonObject? root = null;
                try
                {
                    // Strict UTF-8 makes a file that is not valid UTF-8 fail here. Any parse
                    // failure, or an object with no "partitions" key, falls back to the Skan_dump
                    // parser.
                    var strict = new UTF8Encoding(false, throwOnInvalidBytes: true);
                    root = System.Text.Json.Nodes.JsonNode.Parse(strict.GetString(File.ReadAllBytes(dlg.FileName))) as System.Text.Json.Nodes.JsonObject;
                    if (root == null || !root.ContainsKey("partitions")) root = null;
                }
                catch (Exception) { root = null; }
                if (root != null)
                {
                    brand = root!.ContainsKey("brand") ? root["brand"]!.PyStr() : "";
                    if (root["partitions"] is not System.Text.Json.Nodes.JsonArray pl)
                        throw new FormatException("'partitions' is not a list");
                    entries = new List<Tuple<string, long, long>>();
                    foreach (System.Text.Json.Nodes.JsonNode? n in pl)
                    {
                        if (n is not System.Text.Json.Nodes.JsonObject item)
                            throw new FormatException("a partition entry is not an object");
                        // A missing offset or size aborts the whole load through the outer catch,
                        // and the image's partitions stay unchanged.
                        if (!item.ContainsKey("offset")) throw new KeyNotFoundException("'offset'");
                        if (!item.ContainsKey("size")) throw new KeyNotFoundException("'size'");
                        var nm = item.ContainsKey("name") && item["name"] != null ? item["name"]!.PyStr() : "";
                        entries.Add(Tuple.Create(nm, BsPyInt(item["offset"]), BsPyInt(item["size"])));
                    }
                }
                else
                {
                    entries = BsParseSkandump(dlg.FileName);
                    brand = "Skan_dump";
                }
                // When the file yields no entries, the image keeps its current partitions.
                if (entries.Count == 0) { BsInfo("No partitions found in that file."); return; }

                var parts = new List<BsPart>();
                for (int i = 1; i <= entries.Count; i++)
                {
                    var e = entries[i - 1];
                    // Unnamed entries become P1, P2 and so on by position, and the LBAs use the
                    // same floor arithmetic as BsAddPartition.
                    parts.Add(new BsPart
                    {
                        Index = i, Name = e.Item1.Length > 0 ? e.Item1 : "P" + i,
                        PType = "map", TypeId = "map",
                        StartLba = BsFloorDiv(e.Item2, 512), EndLba = BsFloorDiv(e.Item2 + e.Item3, 512) - 1,
                        Sector = 512, Offset = e.Item2, Size = e.Item3,
                        Scheme = brand.Length > 0 ? brand : "map",
                        Truncated = e.Item2 + e.Item3 > _bsImg.FileSize,
                    });
                }
                // The imported map replaces the whole partition list; nothing is merged with the
                // old one.
                _bsImg.Partitions = parts;
                // The scheme then reads, for example, "imported map (Skan_dump)"; an empty brand
                // gives "imported map ()".
                _bsImg.Scheme = $"imported map ({brand})".PyStrip();
                BsRefreshAfterEdit();
                BsSay($"Loaded map: {parts.Count} partitions ({brand}).");
            }
            catch (Exception ex) { BsError("Load failed: " + ex.Message); }
        }

        // ------------------------------------------------- tree population
        private void BsFilter()
        {
            // Matching is a case-insensitive substring test against each row's precomputed Search
            // text.
            var q = _bsSearch.Text.PyStrip().ToLowerInvariant();
            // BeginUpdate/EndUpdate batch the list rebuild so the control does not redraw for each
            // added item.
            _bsTree.BeginUpdate();
            _bsTree.Items.Clear();
            int n = 0;
            foreach (var r in _bsRows)
            {
                // Ticks live on BsRow, so rows hidden by a search keep their Checked state when
                // the filter changes.
                if (q.Length > 0 && !r.Search.Contains(q)) continue;
                var it = new ListViewItem(BsCells(r)) { Tag = r };
                _bsTree.Items.Add(it);
                n++;
            }
            _bsTree.EndUpdate();
            if (q.Length > 0) BsSay($"Search '{q}': {n} match(es).");
        }

        // ------------------------------------------------------------- file pickers
        private void BsBrowse(bool deep)
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Select eMMC dump",
                Filter = "Disk images|*.bin;*.img;*.raw;*.dump;*.emmc;*.mmc;*.iso;*.dd;*.ext4|All files|*.*",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _bsPath = dlg.FileName;
            BsLoad(deep);
        }

        private void BsBrowseReport()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Select a layout report",
                Filter = "Layout report|*.txt|All files|*.*",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The report is parsed here only to check that it has rows; only its path is kept in
            // _bsMap for BsLoad to pass to EmmcImage.
            var rows = LayoutReport.ParseTextMap(dlg.FileName);
            if (rows.Count == 0)
            {
                BsError("No partition rows found in\n" + Path.GetFileName(dlg.FileName) +
                        "\n\nExpected lines like:\n  # 4   0x0000D00000   0x0001400000   //  boot");
                return;
            }
            _bsMap = dlg.FileName;
            BsSay($"{rows.Count} partitions in {Path.GetFileName(dlg.FileName)}");
            // The dump is reloaded at once only if a dump path has already been chosen; otherwise
            // the map waits for the next load.
            if (_bsPath.Trim().Length > 0) BsLoad(deep: false);
        }

        private void BsBrowseMap()
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Select partition map file",
                Filter = "Map / table files|*.bin;*.map;*.pit;*.img|All files|*.*",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _bsMap = dlg.FileName;
            if (_bsPath.Trim().Length > 0) BsLoad(deep: false);
        }

        // --------------------------------------------------------------- load
        private void BsFillTree(EmmcImage img, double ms)
        {
            // New BsRow objects are created, so every tick is cleared whenever the list is
            // refilled.
            _bsRows.Clear();
            // The type column is shown only when the partitions are not all of one type.
            bool unknown = img.Partitions.Select(p => p.PType).Distinct().Count() > 1;
            BsSetColumns(unknown);
            for (int i = 0; i < img.Partitions.Count; i++)
            {
                var p = img.Partitions[i];
                _bsRows.Add(new BsRow
                {
                    Part = p, Odd = i % 2 == 1, Search = (p.Name + " " + p.PType + " " + p.Content).ToLowerInvariant(),
                });
            }
            BsFilter();
            BsRefreshCount();
            string info =
                $"{Path.GetFileName(img.Path)}  |  {Bs.Human(img.FileSize)}  |  {img.Scheme}  |  " +
                $"sector {img.Sector} B  |  {img.Partitions.Count} partitions  |  " +
                (img.Writable ? "read/write" : "READ-ONLY");
            if (img.Notes.Count > 0) info += "  |  " + string.Join("; ", img.Notes);
            _bsInfo.Text = info;
            _bsSaveChecked.Enabled = _bsSaveAll.Enabled = true;
            BsBarSet(100, $"Loaded {img.Partitions.Count} partitions in {ms.PyFixed(0)} ms. Tick the boxes, then right-click to save.");

            // The warnings depend on marker text in Scheme, which is set when the image loads;
            // "does NOT match" is checked first, so it wins over "SCAN".
            if (img.Scheme.Contains("does NOT match"))
                MessageBox.Show(this,
                    "This layout report does NOT match the dump.\n\nNone of its partitions starts with "
                    + "a filesystem or image here - it was probably made from another firmware's partition "
                    + "list (UFI copies one out of old kernel logs).\n\nDo NOT use Replace or Erase with it "
                    + "- it can write to the wrong place. Press Deep scan (Ctrl+D) to see where the data really is.",
                    "EDIO BIN STUDIO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (img.Scheme.Contains("SCAN"))
                MessageBox.Show(this,
                    "This layout came from a CONTENT SCAN, not a partition table.\n\nThe offsets show where data was found, not the real partition boundaries. "
                    + "Saving is fine for looking at things, but do NOT use Replace or Erase with this map - it can write to the wrong place.\n\n"
                    + (img.Scheme.StartsWith("SIGNATURE", StringComparison.Ordinal)
                        ? "The whole dump was searched - no partition table or partition list is stored anywhere in it."
                        : "Press Deep scan (Ctrl+D): it reads the whole dump and uses the TV's real partition list if a copy is stored anywhere in it (many Sony / MediaTek TVs keep one). Or use a proper Part_<name>.txt partition table."),
                    "EDIO BIN STUDIO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void BsLoad(bool deep)
        {
            // Surrounding quotes are stripped so a pasted quoted path works.
            string path = _bsPath.Trim().Trim('"');
            if (path.Length == 0) { BsWarn("Choose an image file first."); return; }
            if (_bsBusy) return;
            string map = _bsMap.Trim().Trim('"');
            EmmcImage img;
            // The image is constructed on the UI thread, so a bad path or map is reported before
            // the current view is cleared.
            try { img = new SmartClone.Bin.EmmcImage(path, map.Length > 0 ? map : null); }
            catch (ImageError ex) { BsError(ex.Message); return; }

            _bsTree.Items.Clear();
            _bsRows.Clear();
            BsRefreshCount();
            FbClose();
            // _bsImg stays null until the load finishes, so the context menu and the add and map
            // commands refuse to act meanwhile, and the save buttons are disabled.
            _bsImg = null;
            _bsSaveChecked.Enabled = _bsSaveAll.Enabled = false;
            BsBarSet(2, deep ? "Deep scanning..." : "Reading partition table...");

            // The checkbox is read on the UI thread before the worker starts.
            bool wantReport = _bsAutoReport.Checked;
            BsThread(() =>
            {
                var sw = Stopwatch.StartNew();
                // Whole-dump scan progress fills the 60 to 80 percent band, so halfway shows 70;
                // the last callback passes its percent and text straight to the bar.
                img.Load(deep,
                    (done, total) => Ui(() => BsBarSet(60 + (done * 20.0 / Math.Max(total, 1)),
                        $"Scanning the whole dump: {Bs.Human(done)} / {Bs.Human(total)}   (Cancel to stop)")),
                    () => _bsCancel,
                    (pct, txt) => Ui(() => BsBarSet(pct, txt)));
                double ms = sw.Elapsed.TotalMilliseconds;
                // _bsImg is assigned only after Load returns; if Load throws, it stays null and
                // the list stays empty.
                Ui(() => { _bsImg = img; BsFillTree(img, ms); });

                // Write the layout reports alongside the dump when asked to.
                if (wantReport)
                {
                    try
                    {
                        // Reports are written on the worker thread. Only IO and access errors are
                        // caught here; any other error reaches BsThread's handler even though the
                        // partitions are already shown.
                        var (jpath, tpath) = BsReports.Write(img);
                        Ui(() => BsSay($"Loaded {img.Partitions.Count} partitions in {ms.PyFixed(0)} ms.   " +
                                       $"Reports written: {Path.GetFileName(jpath)} + {Path.GetFileName(tpath)}"));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { var why = ex.Message; Ui(() => BsSay($"Loaded, but reports could not be written here ({why}).")); }
                }
            });
        }

        private void BsDiagnose()
        {
            string path = _bsPath.Trim().Trim('"');
            if (path.Length == 0) { BsWarn("Choose an image file first."); return; }
            if (_bsBusy) return;
            BsBarSet(10, "Diagnosing...");
            BsThread(() =>
            {
                // Diagnose works on a new EmmcImage built from the path alone, with no map,
                // independent of _bsImg.
                var img = new SmartClone.Bin.EmmcImage(path);
                string rep = img.Diagnose(() => _bsCancel);
                Ui(() => BsShowReport(rep));
            });
        }
    }
}
