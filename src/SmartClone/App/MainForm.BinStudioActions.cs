/*
 * Performs the per-partition actions of the partition workbench on the loaded image in _bsImg:
 * save, replace, open as a folder, erase, factory reset and report writing. It also provides the
 * report window, the message and prompt dialogs and the keyboard shortcuts. Most actions resolve a
 * target partition with BsCtxPart or BsCheckedParts and stop early when no image is loaded.
 * Actions that write to the image also stop when _bsBusy is set or the image is not Writable.
 * Writes run inside BsThread on a local copy of the image reference, poll _bsCancel, and finish
 * with BsRefreshRow so the list and file browser match the new bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SmartClone.Bin;
namespace SmartClone.App;
public partial class MainForm : Form
{
    /// <summary>
    /// Opens a resizable, non-modal window that shows the report text and offers copy and save.
    /// Because it uses Show(this) rather than ShowDialog, the caller returns at once and marks the
    /// progress bar as ready while the window stays open.
    /// </summary>
    private void BsShowReport(string text)
    {
        Form form = new Form();
        form.Text = "Diagnostic report";
        form.ClientSize = new Size(820, 560);
        form.StartPosition = FormStartPosition.CenterParent;
        form.BackColor = Theme.Bg;
        form.ForeColor = BsText;
        form.ShowInTaskbar = false;
        Form win = form;
        // A multiline TextBox only breaks lines on CRLF, so bare LF is widened here. MaxLength 0
        // lifts the default 32767-character limit so long reports are not cut off.
        TextBox box = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            MaxLength = 0,
            Font = Theme.F("Consolas", 9f),
            BackColor = BsPanel,
            ForeColor = BsText,
            BorderStyle = BorderStyle.None,
            Text = text.Replace("\n", "\r\n")
        };
        FlowLayoutPanel row = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            BackColor = Theme.Bg,
            Padding = new Padding(6)
        };
        ToolButton copy = MakeButton("Copy to clipboard", "ghost");
        copy.Click += delegate
        {
            // A clipboard failure is swallowed so the button handler never throws.
            try
            {
                Clipboard.SetText(text);
            }
            catch
            {
            }
            BsSay("Report copied to clipboard.");
        };
        ToolButton save = MakeButton("Save as .txt", "ghost");
        save.Click += delegate
        {
            using SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = "txt";
            dlg.AddExtension = true;
            dlg.FileName = "emmc_diag.txt";
            if (dlg.ShowDialog(win) == DialogResult.OK)
            {
                // The code-page provider must be registered before code page 1252 can be
                // requested. With the replacement fallbacks, characters outside that code page are
                // replaced instead of raising an exception.
                LayoutReportEncoding();
                File.WriteAllText(dlg.FileName, text.Replace("\n", "\r\n"), Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback));
                BsSay("Report saved -> " + dlg.FileName);
            }
        };
        row.Controls.Add(copy);
        row.Controls.Add(save);
        win.Controls.Add(box);
        win.Controls.Add(row);
        win.Show(this);
        BsBarSet(100.0, "Diagnostic ready.");
    }
    /// <summary>
    /// Registers the code-page encodings used by the report save path. It is called right before
    /// each save, so the save never depends on an earlier registration.
    /// </summary>
    private static void LayoutReportEncoding()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
    /// <summary>
    /// Saves every ticked partition. When none is ticked it saves the partition under the context
    /// menu, and when there is none it passes an empty list. The output folder is not asked for.
    /// </summary>
    private void BsActSave()
    {
        if (_bsImg != null)
        {
            List<BsPart> parts = BsCheckedParts();
            if (parts.Count == 0)
            {
                BsPart p = BsCtxPart();
                parts = ((p != null) ? new List<BsPart> { p } : new List<BsPart>());
            }
            BsSave(parts, askFolder: false, "");
        }
    }
    /// <summary>
    /// Writes a user-chosen file over one partition in place. It refuses when a job is running,
    /// when nothing is targeted, when the image is read-only or when the file is too large.
    /// </summary>
    private void BsActReplace()
    {
        if (_bsBusy || _bsImg == null)
        {
            return;
        }
        BsPart p = BsCtxPart();
        if (p == null)
        {
            return;
        }
        if (!_bsImg.Writable)
        {
            BsError("Image file is read-only.");
            return;
        }
        string src;
        long pmax;
        using (OpenFileDialog ofd = new OpenFileDialog
        {
            Title = "Write which file into " + p.Label + " '" + p.Name + "'  (max " + Bs.Human(p.Size) + ") ?",
            Filter = "All files|*.*"
        })
        {
            if (ofd.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            src = ofd.FileName;
        }
        long neu = new FileInfo(src).Length;
        // The writable room is the partition size clipped to the end of the image file. For
        // example, a 64 MiB partition at 0x10000000 in a 0x12000000-byte file leaves 0x2000000
        // bytes, which is 32 MiB. A partition that starts past the end of the file gets 0.
        pmax = Math.Min(p.Size, Math.Max(0L, _bsImg.FileSize - p.Offset));
        if (neu > pmax)
        {
            BsError("That file does not fit in " + p.Label + " '" + p.Name + "'.\n\npartition : " + Bs.Human(pmax) + "\nfile      : " + Bs.Human(neu) + "\ntoo big by: " + Bs.Human(neu - pmax));
            return;
        }
        // The image reference is captured before the worker starts, so the background job keeps
        // using this image even if _bsImg is replaced later.
        EmmcImage img = _bsImg;
        BsThread(delegate
        {
            Ui(delegate
            {
                BsBarSet(0.0, "Writing " + Path.GetFileName(src) + " -> " + p.Label + " '" + p.Name + "'");
            });
            // Progress callbacks report done and total byte counts. The last lambda lets the write
            // poll _bsCancel between steps.
            img.Replace(p, src, zeroFill: true, null, delegate (long d, long t)
            {
                Ui(delegate
                {
                    BsProg(d, t);
                });
            }, () => _bsCancel);
            Ui(delegate
            {
                BsBarSet(100.0, p.Label + " '" + p.Name + "' written (" + Bs.Human(neu) + ").");
            });
            Ui(delegate
            {
                BsRefreshRow(p);
            });
        });
    }
    /// <summary>
    /// Tries to browse the context partition as a folder and returns true on success. FbOpenPart
    /// returns null when it succeeds, otherwise a reason string. When quiet is true, a failure only
    /// goes to the status line and no message box is shown.
    /// </summary>
    private bool BsActOpen(bool quiet)
    {
        if (_bsImg == null)
        {
            return false;
        }
        BsPart p = BsCtxPart();
        if (p == null)
        {
            return false;
        }
        BsSay("Opening " + p.Label + " '" + p.Name + "'...");
        string why = FbOpenPart(_bsImg, p);
        if (why != null)
        {
            BsSay(p.Label + " '" + p.Name + "': " + why);
            if (!quiet)
            {
                BsInfo(p.Label + " '" + p.Name + "' cannot be opened as a folder.\n\n" + why + "\n\nOnly ext2/3/4 partitions can be browsed. Use Save to pull the whole partition out instead.");
            }
            return false;
        }
        BsSay(p.Label + " '" + p.Name + "' opened - double-click a file to extract it.");
        return true;
    }
    /// <summary>
    /// Fills the context partition with zeros after the user confirms. The confirmation shows the
    /// clipped length that will be erased and the image offset of the partition.
    /// </summary>
    private void BsActErase()
    {
        if (_bsBusy || _bsImg == null)
        {
            return;
        }
        BsPart p = BsCtxPart();
        if (p == null)
        {
            return;
        }
        if (!_bsImg.Writable)
        {
            BsError("Image file is read-only.");
            return;
        }
        long n = Math.Min(p.Size, Math.Max(0L, _bsImg.FileSize - p.Offset));
        // Button2 (No) is the default button, so pressing Enter cancels instead of erasing.
        if (MessageBox.Show(this, "Erase " + p.Label + "  '" + p.Name + "' ?\n\n" + Bs.Human(n) + " will be filled with zeros.\nimage offset 0x" + Bs.Hex(p.Offset) + "\n\nEverything in this partition is lost. Continue?", "EDIO BIN STUDIO", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        EmmcImage img = _bsImg;
        BsThread(delegate
        {
            Ui(delegate
            {
                BsBarSet(0.0, "Erasing " + p.Label + " '" + p.Name + "'...");
            });
            // Erase returns the number of bytes it zeroed, and that number is shown in the final
            // status line.
            long d = img.Erase(p, delegate (long a, long b)
            {
                Ui(delegate
                {
                    BsProg(a, b);
                });
            }, () => _bsCancel);
            Ui(delegate
            {
                BsBarSet(100.0, p.Label + " '" + p.Name + "' erased (" + Bs.Human(d) + ").");
            });
            Ui(delegate
            {
                BsRefreshRow(p);
            });
        });
    }
    /// <summary>
    /// Writes the two report files for the loaded image and opens the folder of the first one. Only
    /// IO and access errors are caught and shown to the user; any other exception goes to the
    /// caller.
    /// </summary>
    private void BsMakeReports()
    {
        if (_bsImg == null)
        {
            BsInfo("Load an image first.");
            return;
        }
        Tuple<string, string> w;
        try
        {
            w = BsReports.Write(_bsImg, null);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            BsError("Could not write the reports:\n" + ex.Message);
            return;
        }
        BsBarSet(100.0, "Reports written next to the image: " + Path.GetFileName(w.Item1) + "  +  " + Path.GetFileName(w.Item2));
        BsOpenFolder(Path.GetDirectoryName(w.Item1));
    }
    /// <summary>
    /// Zeros the user-data partitions chosen by name so the device rebuilds them. Firmware
    /// partitions are left alone because they do not match the name set.
    /// </summary>
    private void BsActFactoryReset()
    {
        if (_bsBusy || _bsImg == null)
        {
            BsInfo("Load a dump first.");
        }
        else if (!_bsImg.Writable)
        {
            BsError("Image file is read-only.");
        }
        else
        {
            // Names are matched without regard to case, so "UserData" and "USERDATA" both qualify.
            HashSet<string> reset = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "userdata", "data", "cache", "misc", "metadata" };
            // Partitions with scheme "SUPER" are skipped even when their name matches. Partitions
            // whose clipped length is 0, for example because they lie beyond the end of the file,
            // are also dropped. This keeps them out of both the list and the total.
            List<BsPart> targets = _bsImg.Partitions
                .Where((BsPart p) => p.Scheme != "SUPER" && reset.Contains(p.Name))
                .Where((BsPart p) => Math.Min(p.Size, Math.Max(0L, _bsImg.FileSize - p.Offset)) > 0)
                .ToList();
            if (targets.Count == 0)
            {
                BsInfo("No data / cache / misc / metadata partition found in this dump.");
            }
            else
            {
                long total = targets.Sum((BsPart p) => Math.Min(p.Size, Math.Max(0L, _bsImg.FileSize - p.Offset)));
                string list = string.Join("\n", targets.Select((BsPart p) => "  - " + p.Name + "   " + Bs.Human(Math.Min(p.Size, Math.Max(0L, _bsImg.FileSize - p.Offset))) + "   @0x" + Bs.Hex(p.Offset)));
                if (MessageBox.Show(this, "FACTORY RESET - fill these with zeros so the TV reformats them on first boot:\n\n" + list + "\n\nTotal " + Bs.Human(total) + ".\nFirmware & identity (bootloader, factory, system, vendor, reserved...) are NOT touched.\n\nAll user data / cache is lost. Then write this image back to the eMMC. Continue?", "EDIO BIN STUDIO", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    EmmcImage img = _bsImg;
                    BsThread(delegate
                    {
                        // Partitions are erased one after another on a single worker. _bsCancel is
                        // checked before each one, so a cancel stops the loop at the next
                        // partition.
                        int idx = 0;
                        long cleared = 0L;
                        foreach (BsPart p in targets)
                        {
                            // The loop variable is copied into a local so each queued callback
                            // uses its own partition.
                            BsPart part = p;
                            if (_bsCancel)
                            {
                                break;
                            }
                            idx++;
                            // idx keeps changing after the callback is queued, so a snapshot is
                            // taken here. Without it, a callback that runs late could show a later
                            // count.
                            int idx2 = idx;
                            Ui(delegate
                            {
                                BsBarSet(0.0, "Factory reset: erasing '" + part.Name + "'  (" + idx2 + "/" + targets.Count + ")...");
                            });
                            cleared += img.Erase(part, delegate (long a, long b)
                            {
                                Ui(delegate
                                {
                                    BsProg(a, b);
                                });
                            }, () => _bsCancel);
                            Ui(delegate
                            {
                                BsRefreshRow(part);
                            });
                        }
                        // The total is copied into a local before it is captured by the final
                        // status callback.
                        long ok = cleared;
                        Ui(delegate
                        {
                            BsBarSet(100.0, _bsCancel ? "Factory reset cancelled." : ("Factory reset done - " + Bs.Human(ok) + " cleared (data/cache/misc). Write this image back to the eMMC."));
                        });
                    });
                }
            }
        }
    }
    /// <summary>
    /// Re-reads up to 4096 bytes from the start of a partition and runs them through content
    /// sniffing. The new content text is then written into that partition's row.
    /// </summary>
    private void BsRefreshRow(BsPart part)
    {
        try
        {
            byte[] head;
            // Read returns fewer bytes than asked at the end of the file, so the loop keeps
            // reading until the buffer is full or a read returns 0. The buffer is then cut to the
            // bytes actually read.
            using (Stream s2 = _bsImg.OpenData(write: false))
            {
                s2.Position = part.Offset;
                head = new byte[4096];
                int got2 = 0;
                while (got2 < head.Length)
                {
                    int n = s2.Read(head, got2, head.Length - got2);
                    if (n <= 0)
                    {
                        break;
                    }
                    got2 += n;
                }
                head = Bs.Slice(head, 0, got2);
            }
            part.Content = Bs.SniffContent(head);
        }
        catch (Exception)
        {
            // If any exception occurs while reading, the method returns before changing the row,
            // so the old content text stays.
            return;
        }
        foreach (ListViewItem li in _bsTree.Items)
        {
            // Rows are matched by partition Label, and only the first matching row is updated.
            if (!(((BsRow)li.Tag).Part.Label != part.Label))
            {
                // The content column is found by its Tag rather than by position, so the update
                // keeps working if columns are reordered. If no column has that tag, nothing is
                // written to the row.
                int ci = Enumerable.ToList(_bsTree.Columns.Cast<ColumnHeader>()).FindIndex((ColumnHeader c) => (string)c.Tag == "content");
                if (ci >= 0)
                {
                    li.SubItems[ci].Text = part.Content;
                }
                _bsTree.Invalidate();
                break;
            }
        }
        // If the file browser shows this partition, it is closed because its contents may no
        // longer match what was just written.
        if (_fbPart != null && _fbPart.Offset == part.Offset)
        {
            FbClose();
        }
    }
    private void BsShowAbout()
    {
        MessageBox.Show(this, "EDIO BIN STUDIO  v3.0\neMMC / UFS partition workbench\n\nOpens raw eMMC / UFS / NAND dumps and lists their partitions\nin milliseconds - it reads only the partition table, never\nthe whole image.\n\nTables:  GPT - MBR/EBR - MStar/SigmaStar - Allwinner sunxi -\nRockchip PARM - Samsung PIT - backup GPT - signature scan -\nPart_<name>.txt layout reports (Sony user areas)\n\nPer partition:  Save - Replace - Open (ext2/3/4) - Erase\n\nSingle file, pure Python, no installation needed.", "EDIO BIN STUDIO", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }
    private void BsShowHelp()
    {
        MessageBox.Show(this, "Ctrl+O   open an image\nF5       reload      Ctrl+D  deep scan\nSpace    tick / untick the selected row\nClick the box column, or the header box for all\n\nRight-click a partition:\n   Save      -> straight into <image>_partitions\\\n   Replace   -> pick a file, it is written at once\n   Open      -> browse inside (ext2/3/4)\n   Erase     -> fill the partition with zeros\n\nFiles panel:\n   double-click a file to extract it\n   right-click a folder to extract that whole folder", "EDIO BIN STUDIO - shortcuts", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }
    /// <summary>
    /// Handles the studio's hotkeys while the studio is visible and returns true when a key is
    /// used. The default branch comes before F1 in the source, but a C# switch matches by value, so
    /// F1 still reaches the help.
    /// </summary>
    private bool BsShortcut(Keys k)
    {
        if (_bsStudio == null || !_bsStudio.Visible)
        {
            return false;
        }
        switch (k)
        {
            case Keys.F5:
                // F5 reloads normally and Ctrl+D reloads with true, which the help text lists as
                // deep scan.
                BsLoad(false);
                return true;
            case Keys.D | Keys.Control:
                BsLoad(true);
                return true;
            case Keys.O | Keys.Control:
                BsBrowse(false);
                return true;
            default:
                return false;
            case Keys.F1:
                BsShowHelp();
                return true;
        }
    }
    /// <summary>
    /// Information, warning, error and yes/no boxes all share one caption. They differ only in icon
    /// and buttons.
    /// </summary>
    private void BsInfo(string msg)
    {
        MessageBox.Show(this, msg, "EDIO BIN STUDIO", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }
    private void BsWarn(string msg)
    {
        MessageBox.Show(this, msg, "EDIO BIN STUDIO", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
    }
    private void BsError(string msg)
    {
        MessageBox.Show(this, msg, "EDIO BIN STUDIO", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }
    private bool BsYesNo(string msg)
    {
        return MessageBox.Show(this, msg, "EDIO BIN STUDIO", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }
    /// <summary>
    /// Shows a small modal prompt with one text field. It returns the typed text on OK, which may
    /// be empty, or null on Cancel or close.
    /// </summary>
    private string BsAsk(string title, string prompt)
    {
        Form form = new Form();
        form.Text = title;
        form.ClientSize = new Size(380, 120);
        form.StartPosition = FormStartPosition.CenterParent;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.BackColor = Theme.Bg;
        form.ForeColor = BsText;
        form.Font = BsFont;
        using Form dlg = form;
        Label lab = new Label
        {
            Text = prompt,
            AutoSize = true,
            Location = new Point(12, 12),
            ForeColor = BsText
        };
        TextBox box = new TextBox
        {
            Location = new Point(12, 36),
            Width = 356,
            BackColor = Theme.HexBg,
            ForeColor = BsText,
            BorderStyle = BorderStyle.FixedSingle
        };
        Button ok = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(206, 78),
            Width = 76,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Accent,
            ForeColor = Color.White
        };
        Button cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(292, 78),
            Width = 76,
            FlatStyle = FlatStyle.Flat,
            BackColor = BsPanel2,
            ForeColor = BsText
        };
        // The dialog has AcceptButton and CancelButton set, so Enter and Escape act like the two
        // buttons.
        dlg.Controls.AddRange(new Control[4] { lab, box, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // The return value is read before the using statement disposes the dialog, so box.Text is
        // still available.
        return (dlg.ShowDialog(this) == DialogResult.OK) ? box.Text : null;
    }
}
