/*
 * Judges eMMC wear from EXT_CSD in two ways. One panel loads a saved EXT_CSD file, parses it with
 * ExtCsd.Parse and shows a verdict, a life-used bar and a table of readings. The other queries
 * bytes 267–269 from a board at the U-Boot console over UART. The file path runs EhBrowse →
 * ExtCsd.Parse → EhShow, and EhClear resets the display on any failure. The UART path runs
 * EhuCheck on a background task, which reads each byte through RoProbe via EhuReadByte and hands
 * the results to EhuShow. Background updates reach the controls through Ui.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using SmartClone.Bin;

namespace SmartClone.App;

/// <summary>
/// eMMC HEALTH CHECKUP: read the EXT_CSD a programmer dumps (RT809H / UFI / easy-JTAG
/// all save the same 512 bytes) and report how worn the chip is.
///
/// EXT_CSD[268] (life-time A) and [269] (life-time B) are counted in 10% steps of
/// the device's rated life. [267] is the pre-EOL status: Normal / Warning (80%
/// consumed) / Urgent (90% consumed).
///
/// This is a first check, not a guarantee: it only tracks wear. A chip can read
/// "Normal" and still fail from bad blocks or FTL corruption.
/// </summary>
public partial class MainForm
{
    // ── eMMC HEALTH CHECKUP ────────────────────────────────────────────────────

    private Panel BuildEmmcHealth()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg,
            Padding = new Padding(12, 6, 12, 8) };
        // The top-down flow stacks the header, file row, verdict and bar row, and sizes itself to
        // them.
        var wrap = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, BackColor = Theme.Bg };

        wrap.Controls.Add(new Label { Text = "eMMC HEALTH CHECKUP", AutoSize = true, ForeColor = Theme.Accent,
            Font = Theme.H3, Margin = new Padding(0, 0, 0, 4) });
        wrap.Controls.Add(new Label {
            Text = "Load the EXT_CSD your programmer saved (RT809H / UFI / easy-JTAG - a 512-byte .EXT_CSD file) " +
                   "and this reads the chip's health: how much of its rated life is used and the end-of-life status, " +
                   "plus the eMMC size and version.",
            AutoSize = true, MaximumSize = new Size(980, 0), ForeColor = Theme.Muted, Font = Theme.UI,
            Margin = new Padding(0, 0, 0, 10) });

        // _ehPath and _ehInfo are created here and written later by EhBrowse, so this builder must
        // run before any browse.
        _ehPath = NfPathBox();
        _ehInfo = NfInfoLabel("Not loaded.");
        wrap.Controls.Add(NfFileRow("EXT_CSD file:", _ehPath, EhBrowse));
        wrap.Controls.Add(_ehInfo);

        // The dash placeholder matches what EhClear restores.
        _ehVerdict = new Label { AutoSize = true, Font = Theme.F("Segoe UI Semibold", 15f, FontStyle.Bold),
            ForeColor = Theme.Muted, Margin = new Padding(0, 12, 0, 2), Text = "—" };
        wrap.Controls.Add(_ehVerdict);

        var lifeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Bg,
            Margin = new Padding(0, 2, 0, 4) };
        lifeRow.Controls.Add(new Label { Text = "Life used:", AutoSize = false, Width = 90, Height = 22,
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Fg, Font = Theme.UI });
        // The 0–100 range matches LifePercent, so the bar shows life used directly.
        _ehBar = new FlatBar { Width = 360, Height = 12, Maximum = 100, Margin = new Padding(0, 5, 10, 0) };
        lifeRow.Controls.Add(_ehBar);
        _ehPct = new Label { Text = "", AutoSize = true, ForeColor = Theme.Muted, Font = Theme.UIBold,
            Margin = new Padding(0, 3, 0, 0) };
        lifeRow.Controls.Add(_ehPct);
        wrap.Controls.Add(lifeRow);

        _ehList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = true,
            MultiSelect = false, BackColor = Theme.Surface, ForeColor = Theme.Fg, BorderStyle = BorderStyle.None,
            Font = Theme.UI, OwnerDraw = true };
        _ehList.Columns.Add("Reading", 230);
        _ehList.Columns.Add("Value", 520);
        // The empty-list text stays until EhShow adds rows.
        ListStyle.Apply(_ehList, "No readings yet.\nConnect a device and read eMMC Health.", 30);
        BsHeaderFill.Attach(_ehList, Theme.WellHead);

        // Controls dock by z-order, bottom-most Fill first: the ListView claims what is
        // left after the note has taken its strip off the bottom. Added the other way
        // round, the Fill would take the note's strip and the note would be left blank.
        var note = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Theme.Bg, Padding = new Padding(0, 6, 0, 0) };
        note.Controls.Add(new Label {
            Dock = DockStyle.Fill, ForeColor = Theme.Warning, Font = Theme.Small,
            Text = "Note: life-time only tracks wear. A chip can read 'Normal' and still fail from bad blocks or FTL " +
                   "corruption, which EXT_CSD does not show. Treat this as a first check, not a guarantee." });
        // The gap separates the header block from the list below it.
        var gap = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Theme.Bg };
        panel.Controls.Add(_ehList);
        // wrap is added after gap, so wrap docks first and takes the very top, with the gap just
        // under it.
        panel.Controls.Add(gap);
        panel.Controls.Add(wrap);
        panel.Controls.Add(note);
        return panel;
    }

    private void EhBrowse()
    {
        // The first filter entry covers the usual EXT_CSD extensions, and the others fall back to
        // any file.
        using var d = new OpenFileDialog { Title = "EXT_CSD file (512 bytes)",
            Filter = "EXT_CSD|*.ext_csd;*.extcsd;*.csd|Data files|*.bin;*.dump;*.*|All files|*.*" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        _ehPath.Text = d.FileName;

        byte[] ext;
        // A read failure clears any earlier readings and shows the exception's base message in
        // red.
        try { ext = File.ReadAllBytes(d.FileName); }
        catch (Exception ex) { EhClear(); _ehInfo.Text = ex.GetBaseException().Message; _ehInfo.ForeColor = Theme.Error; return; }
        // Under 512 bytes is rejected. Exactly 512 is the expected case. A longer file is accepted
        // with a warning-coloured note that the first 512 bytes are read.
        if (ext.Length < 0x200) { EhClear();
            _ehInfo.Text = "This file is " + ext.Length + " bytes - an EXT_CSD is exactly 512. Load the .EXT_CSD your programmer saved.";
            _ehInfo.ForeColor = Theme.Error; return; }
        if (ext.Length == 0x200)
        { _ehInfo.Text = Path.GetFileName(d.FileName) + "   ·   512-byte EXT_CSD"; _ehInfo.ForeColor = Theme.Success; }
        else
        { _ehInfo.Text = Path.GetFileName(d.FileName) + "   ·   " + ext.Length +
            " bytes (reading the first 512 as EXT_CSD)"; _ehInfo.ForeColor = Theme.Warning; }

        // Parse can still reject the bytes, and its Error text is shown as-is.
        var info = ExtCsd.Parse(ext);
        if (!info.Valid) { EhClear(); _ehInfo.Text = info.Error; _ehInfo.ForeColor = Theme.Error; return; }
        EhShow(info);
    }

    private void EhClear()
    {
        _ehVerdict.Text = "—"; _ehVerdict.ForeColor = Theme.Muted;
        _ehBar.Value = 0; _ehPct.Text = "";
        _ehList.Items.Clear();
    }

    private void EhShow(ExtCsdInfo i)
    {
        // Levels 2, 1 and 0 map to error, warning and success colours, and any other value falls
        // back to muted. The same colour tints the verdict, the bar and the percentage.
        var c = i.Level == 2 ? Theme.Error : i.Level == 1 ? Theme.Warning : i.Level == 0 ? Theme.Success : Theme.Muted;
        _ehVerdict.Text = i.Verdict;
        _ehVerdict.ForeColor = c;
        _ehBar.Fill = c;
        // A negative LifePercent means the chip did not report life, so the bar is drawn empty and
        // the text says so.
        _ehBar.Value = i.LifePercent >= 0 ? i.LifePercent : 0;
        // Forces a repaint so the new fill colour shows as well as the value.
        _ehBar.Invalidate();
        _ehPct.Text = i.LifePercent >= 0 ? "up to " + i.LifePercent + "% of rated life" : "life not reported";
        _ehPct.ForeColor = c;

        // Batches the row inserts into a single redraw.
        _ehList.BeginUpdate();
        _ehList.Items.Clear();
        void Row(string k, string v)
        {
            var it = new ListViewItem(k); it.SubItems.Add(v);
            it.UseItemStyleForSubItems = true; _ehList.Items.Add(it);
        }
        Row("Life used (Type A)", i.LifeAText);
        Row("Life used (Type B)", i.LifeBText);
        Row("Pre-EOL status", i.PreEolText);
        // The revision is shown as two hex digits beside the version text.
        Row("eMMC version", i.Version + "   (rev 0x" + i.Rev.ToString("X2") + ")");
        Row("User capacity", Bs.Human(i.UserBytes) + "   (" + i.SecCount.ToString("N0") + " sectors)");
        Row("Boot1 / Boot2 size", i.BootBytes > 0 ? Bs.Human(i.BootBytes) + " each" : "-");
        Row("RPMB size", i.RpmbBytes > 0 ? Bs.Human(i.RpmbBytes) : "-");
        _ehList.EndUpdate();
    }

    // ════════════════════════════════════════════════════════════════════════
    //  eMMC HEALTH CHECKUP over UART (U-Boot)
    //
    //     amlmmc ext_csd 1 267   ->  val[0x<hex>]   (pre-EOL info)
    //     amlmmc ext_csd 1 268   ->  val[0x<hex>]   (life-time est, type A)
    //     amlmmc ext_csd 1 269   ->  val[0x<hex>]   (life-time est, type B)
    //   10% of rated life per life-time step; 0x0b means the rated life is exceeded.
    //   No chip-off, no UFI. Requires the board at the U-Boot console.
    // ════════════════════════════════════════════════════════════════════════

    // Build the UART-mode health panel.
    private Panel BuildEmmcHealthUartPanel()
    {
        // Starts hidden, so the caller must show it when UART mode is chosen.
        var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Visible = false };
        var col = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true, BackColor = Theme.Surface };
        col.Controls.Add(new Label { Text = "eMMC HEALTH (Amlogic)", AutoSize = true, ForeColor = Theme.Fg,
            Font = Theme.UIBold, Margin = new Padding(0, 0, 0, 2) });
        col.Controls.Add(new Label { Text = "Read the eMMC wear from an Amlogic board over UART — no chip-off, no UFI. Break into the U-Boot console first.",
            AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Dim, Font = Theme.F("Segoe UI", 8.5f),
            Margin = new Padding(0, 0, 0, 8) });
        var btn = MakeButton("🩺  CHECK eMMC HEALTH", Theme.Info, 252); btn.Height = 34;
        btn.Click += (_, _) => EhuCheck();
        col.Controls.Add(btn);
        // Unlike the file panel's life-used bar, this bar shows life left.
        _ehuBar = new FlatBar { Size = new Size(252, 14), Maximum = 100, Fill = Theme.Success, Margin = new Padding(0, 8, 0, 2) };
        col.Controls.Add(_ehuBar);
        _ehuStatus = new Label { Text = "life left: not read yet", AutoSize = true, MaximumSize = new Size(252, 0),
            ForeColor = Theme.Accent, Font = Theme.UIBold, Margin = new Padding(0, 2, 0, 0) };
        col.Controls.Add(_ehuStatus);
        _ehuDetail = new Label { Text = "", AutoSize = true, MaximumSize = new Size(252, 0),
            ForeColor = Theme.FgDim, Font = Theme.Small, Margin = new Padding(0, 4, 0, 0) };
        col.Controls.Add(_ehuDetail);
        col.Controls.Add(new Label { Text = "Reads EXT_CSD [267] PRE-EOL, [268]/[269] life-time (device 1). Healthy chip → a vbmeta fix is permanent; worn chip → the fault returns, replace the eMMC.",
            AutoSize = true, MaximumSize = new Size(252, 0), ForeColor = Theme.Muted, Font = Theme.Small, Margin = new Padding(0, 10, 0, 0) });
        p.Controls.Add(col);
        return p;
    }
    /// <summary>
    /// Callable from the background task because the update goes through Ui. The null check covers
    /// calls made before the panel is built.
    /// </summary>
    private void EhuSay(string t, Color c) => Ui(() => { if (_ehuStatus != null) { _ehuStatus.Text = t; _ehuStatus.ForeColor = c; } });

    private void EhuCheck()
    {
        // Preconditions run in order: UART open, then console reached, then no check already
        // running. A busy check returns silently.
        if (!_uartOpen) { EhuSay("Open UART first.", Theme.Warning); return; }
        if (!_uartConsole) { EhuSay("Break the board into the U-Boot console first.", Theme.Warning); return; }
        if (_ehuBusy) return;
        EhuSay("Reading eMMC health…", Theme.Info);
        Ui(() => { if (_ehuDetail != null) _ehuDetail.Text = ""; if (_ehuBar != null) _ehuBar.Value = 0; });
        // _uartXferBusy marks the UART as taken by this read. Both flags are cleared in finally,
        // even when a probe throws.
        _ehuBusy = true; _uartXferBusy = true;
        _ = Task.Run(() =>
        {
            try
            {
                _prog.UartReadFramesFast(5);
                // An unreadable byte comes back as -1 rather than throwing, so one failed probe
                // doesn't stop the other two.
                int pre = EhuReadByte(267), la = EhuReadByte(268), lb = EhuReadByte(269);
                // EhuShow runs on the UI thread with whatever mix of values and -1s was read.
                Ui(() => EhuShow(pre, la, lb));
            }
            catch (Exception ex) { EhuSay("Read failed: " + ex.GetBaseException().Message, Theme.Error); }
            finally { _uartXferBusy = false; _ehuBusy = false; }
        });
    }

    // Returns the EXT_CSD hex byte at idx, or -1.
    private int EhuReadByte(int idx)
    {
        // An empty or null reply means nothing was read.
        var txt = RoProbe("amlmmc ext_csd 1 " + idx);
        if (string.IsNullOrEmpty(txt)) return -1;
        // First looks for val[0x..] on the line naming byte[idx], then falls back to the first
        // val[0x..] anywhere in the reply. For example, "byte[268] … val[0x02]" gives 2.
        var m = Regex.Match(txt, @"byte\[" + idx + @"\][^\n]*val\[0x([0-9a-fA-F]+)\]", RegexOptions.IgnoreCase);
        if (!m.Success) m = Regex.Match(txt, @"val\[0x([0-9a-fA-F]+)\]", RegexOptions.IgnoreCase);
        if (!m.Success) return -1;
        // Hex too large for an int also yields -1.
        try { return Convert.ToInt32(m.Groups[1].Value, 16); } catch { return -1; }
    }

    // Map a life-time hex code to the wear it represents (10% per step, 0x0b = exceeded).
    private static string EhuLifeRange(int v) => v <= 0 ? "?" : v == 1 ? "0–10% used"
        : (v >= 2 && v <= 0x0a) ? ((v - 1) * 10) + "–" + (v * 10) + "% used"
        : v == 0x0b ? "exceeded (100%+)" : "0x" + v.ToString("x") + " (reserved)";

    private void EhuShow(int pre, int la, int lb)
    {
        // Only when all three bytes failed is the board assumed not to be at the prompt. Any
        // single value read still produces a verdict.
        if (pre < 0 && la < 0 && lb < 0) { EhuSay("Couldn't read — is the board at the U-Boot prompt? (needs amlmmc ext_csd)", Theme.Warning); return; }
        // Takes the worse of types A and B. It stays -1 only when both failed, and one readable
        // value is used alone.
        int worst = Math.Max(la, lb);
        // Life left is 100 minus 10 per step, floored at 0. For example, 0x03 gives 70 and 0x0b
        // gives 0. A step of zero or an unread one leaves -1, shown with no percentage.
        int left = worst > 0 ? Math.Max(0, 100 - worst * 10) : -1;
        string eol = pre == 1 ? "Normal" : pre == 2 ? "WARNING (80% consumed)" : pre == 3 ? "URGENT (90% consumed)" : pre < 0 ? "unread" : "0x" + pre.ToString("x");
        // Worn means pre-EOL of 2 or more, or a step of 0x09 or higher. Good needs pre-EOL at most
        // 1, which includes unread, and a step of 1–4. Everything else counts as ageing. The
        // verdict below repeats these same conditions.
        var col = (pre >= 2 || worst >= 0x09) ? Theme.Error : (pre <= 1 && worst > 0 && worst <= 4) ? Theme.Success : Theme.Warning;
        string verdict = (pre >= 2 || worst >= 0x09) ? "WORN — replace eMMC" : (pre <= 1 && worst > 0 && worst <= 4) ? "GOOD" : "OK (ageing)";
        Ui(() => { if (_ehuBar != null) { _ehuBar.Fill = col; _ehuBar.Value = left >= 0 ? left : 0; } });
        EhuSay(verdict + (left >= 0 ? "   ·   ~" + left + "% life left" : ""), col);
        // Raw hex values are shown with ? for any byte that could not be read.
        Ui(() => { if (_ehuDetail != null) _ehuDetail.Text = "Life: " + EhuLifeRange(worst) + "   ·   PRE-EOL: " + eol +
            $"\n(267=0x{(pre < 0 ? "?" : pre.ToString("x"))}  268=0x{(la < 0 ? "?" : la.ToString("x"))}  269=0x{(lb < 0 ? "?" : lb.ToString("x"))})"; });
    }
}
