/*
 * Implements a custom-painted control that shows any IByteSource as rows of 16 hex bytes, with an
 * ASCII column, and allows editing when the source is a HexDoc. When a HexDoc is attached, the
 * caret and selection are read from and written to that document; otherwise the control keeps them
 * in its own fields. The scroll position is a row index, _top, mirrored onto a vertical scrollbar
 * whose units are scaled by RowScale for huge sources. Mouse and keyboard handlers update the
 * caret and selection, scroll the caret into view, repaint and raise CursorMoved. Typed characters
 * write through HexDoc and raise Edited. Painting reads only the bytes for the rows on screen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SmartClone.App;

namespace SmartClone.Hex;

public class HexView : Control
{
    public event EventHandler CursorMoved;
    public event EventHandler Edited;
    public event EventHandler TopChanged;
    /// <summary>
    /// Raised for Ctrl combinations, F1–F12, Insert, Delete and Backspace; the control passes these
    /// keys to the host and does not act on them itself.
    /// </summary>
    public event EventHandler<KeyEventArgs> Shortcut;

    const int BPR = 16;

    IByteSource _src;
    /// <summary>
    /// Non-null only when the source is a HexDoc. Typing needs it, and it holds the caret and
    /// selection in place of _cursor, _selA and _selB.
    /// </summary>
    HexDoc _doc;
    long _cursor;
    long _top;
    /// <summary>
    /// Cell width and row height in pixels, set by MeasureCells.
    /// </summary>
    int _cw, _ch;
    bool _dragging;
    /// <summary>
    /// 0 when the next hex digit goes into the high nibble of the caret byte, 1 when it goes into
    /// the low nibble.
    /// </summary>
    int _nibble;
    /// <summary>
    /// -1, 0 or 1: the direction the auto-scroll timer moves the view while a drag is above or
    /// below the rows.
    /// </summary>
    int _autoDir;
    /// <summary>
    /// Selection anchor and moving end, both inclusive, with -1 meaning unset. An anchor with SelB
    /// at -1 is a click that has not yet become a drag.
    /// </summary>
    long _selA = -1, _selB = -1;

    public bool Editable;
    public bool AsciiColumn;
    /// <summary>
    /// Optional per-offset tests used only for cell colours; a null test is skipped.
    /// </summary>
    public Func<long, bool> IsDiff;
    public Func<long, bool> IsMarked;

    readonly VScrollBar _vs = new();
    /// <summary>
    /// While a drag is outside the rows, each 40 ms tick scrolls two rows in _autoDir.
    /// </summary>
    readonly System.Windows.Forms.Timer _autoScroll = new() { Interval = 40 };

    public HexView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        BackColor = Theme.HexBg;
        ForeColor = Theme.HexData;
        Font = Theme.Mono;
        _vs.Dock = DockStyle.Right;
        // User scrolling passes fromCode false, so SetTop does not write back into the bar that
        // raised the event.
        _vs.Scroll += (_, _) => SetTop(FromBar(_vs.Value), fromCode: false);
        Controls.Add(_vs);
        _autoScroll.Tick += (_, _) =>
        {
            if (_dragging && _autoDir != 0)
                SetTop(_top + _autoDir * 2, fromCode: true);
        };
        MeasureCells();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        MeasureCells();
    }

    void MeasureCells()
    {
        // Measuring ten characters and dividing averages out per-glyph rounding; for example, a
        // width of 90 gives _cw 9. The floors 6 and 12 keep the layout usable with tiny fonts.
        var s = TextRenderer.MeasureText("0000000000", Font, new Size(1000, 100),
            TextFormatFlags.NoPadding);
        _cw = Math.Max(6, s.Width / 10);
        _ch = Math.Max(12, s.Height + 2);
    }

    // ==================== Public API ====================

    public IByteSource Source
    {
        get => _src;
        set
        {
            _src = value;
            // Any other source type leaves _doc null, which makes OnKeyPress ignore input.
            _doc = value as HexDoc;
            _nibble = 0;
            ClampTop();
            UpdateBar();
            Invalidate();
        }
    }

    public long Length => _src?.Length ?? 0;

    public long Caret
    {
        get => _doc?.Cursor ?? _cursor;
        set
        {
            // Clamped to [0, Length-1]; with Length 0 the caret becomes 0.
            var v = Math.Max(0, Math.Min(value, Math.Max(0, Length - 1)));
            if (_doc != null) _doc.Cursor = v; else _cursor = v;
        }
    }

    long SelA { get => _doc?.SelA ?? _selA; set { if (_doc != null) _doc.SelA = value; else _selA = value; } }
    long SelB { get => _doc?.SelB ?? _selB; set { if (_doc != null) _doc.SelB = value; else _selB = value; } }

    /// <summary>
    /// Returns a half-open range whatever the drag direction: anchor 40 and end 35 give a 35 and
    /// bEx 41. Returns false while either end is unset.
    /// </summary>
    public bool TrySelection(out long a, out long bEx)
    {
        a = bEx = 0;
        if (SelA < 0 || SelB < 0) return false;
        a = Math.Min(SelA, SelB);
        bEx = Math.Max(SelA, SelB) + 1;
        return true;
    }

    public void SetSelection(long a, long bInclusive)
    {
        SelA = a; SelB = bInclusive;
        Invalidate();
    }

    public void ClearSelection()
    {
        SelA = SelB = -1;
        Invalidate();
    }

    public long TopRow => _top;
    public long TotalRows => (Length + BPR - 1) / BPR;
    public int VisibleRows => Math.Max(1, (ClientSize.Height - HeaderH) / _ch);
    int HeaderH => _ch + 4;

    // Scrollbars max out at ~2.1e9; dividing each row by `scale` keeps the bar within range
    // while still being able to reach the last row (thumb-drag precision loss only).
    long RowScale
    {
        // For 3,000,000,000 rows the scale is 4, so bar value 100 maps to row 400.
        get { long n = TotalRows; return n <= 1_000_000_000L ? 1 : n / 1_000_000_000L + 1; }
    }

    long FromBar(int v) => v * RowScale;

    void UpdateBar()
    {
        long maxRow = Math.Max(0, TotalRows - VisibleRows);
        long s = RowScale;
        _vs.Minimum = 0;
        _vs.LargeChange = Math.Max(1, (int)(VisibleRows / s));
        _vs.SmallChange = 1;
        // A WinForms scrollbar's Value can only reach Maximum-LargeChange+1, so adding
        // LargeChange-1 makes that limit equal maxRow/s. Example: 100 rows, 20 visible, scale 1
        // gives LargeChange 20, Maximum 99 and a highest Value of 80, which is maxRow.
        _vs.Maximum = (int)(maxRow / s) + _vs.LargeChange - 1;
        _vs.Value = Math.Max(0, Math.Min((int)(_top / s), _vs.Maximum - _vs.LargeChange + 1));
        _vs.Enabled = maxRow > 0;
    }

    void ClampTop()
    {
        // The top row never passes TotalRows-VisibleRows, so the last page stays full instead of
        // scrolling into blank space.
        long maxRow = Math.Max(0, TotalRows - VisibleRows);
        if (_top > maxRow) _top = maxRow;
        if (_top < 0) _top = 0;
    }

    public void SetTop(long row, bool fromCode)
    {
        long old = _top;
        _top = row;
        ClampTop();
        // Only code-driven moves push the row to the bar; TopChanged fires only when the clamped
        // row actually changes.
        if (fromCode) UpdateBar();
        if (_top != old) { Invalidate(); TopChanged?.Invoke(this, EventArgs.Empty); }
    }

    public void EnsureVisible(long off)
    {
        long row = off / BPR;
        // Scrolls the minimum distance: up to put the row at the top, or down to make it the last
        // visible row.
        if (row < _top) SetTop(row, true);
        else if (row >= _top + VisibleRows) SetTop(row - VisibleRows + 1, true);
    }

    public void GotoOffset(long off, bool centre)
    {
        Caret = off;
        _nibble = 0;
        // Aims the row at mid-view; ClampTop corrects this near the start or end.
        if (centre) SetTop(off / BPR - VisibleRows / 2, true);
        else EnsureVisible(off);
        Invalidate();
        RaiseCursor();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ClampTop();
        UpdateBar();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Moves three rows per call in the wheel's direction, whatever the size of the delta.
        SetTop(_top - Math.Sign(e.Delta) * 3, true);
    }

    // ==================== Layout math ====================

    int OffChars => Length <= 0xFFFFFFFFu ? 8 : 12;
    /// <summary>
    /// Offsets start at x 8, and hex starts after the offset digits plus two spaces. Each byte cell
    /// is three characters wide, columns 8–15 get one extra space, and ASCII begins two characters
    /// after the last hex cell.
    /// </summary>
    int XHex => 8 + (OffChars + 2) * _cw;
    int XHexCell(int col) => XHex + col * 3 * _cw + (col >= 8 ? _cw : 0);
    int XAscii => XHexCell(15) + 3 * _cw + 2 * _cw;

    // ==================== Mouse ====================

    long HitTest(Point p, out bool asciiCol, bool clampRows)
    {
        asciiCol = false;
        int rel = p.Y - HeaderH;
        // Without clamping, a point above the data area maps to the row before the top. With
        // clamping, a drag past either edge selects the edge row while the timer scrolls.
        long row = rel < 0 ? _top - (clampRows ? 0 : 1) : _top + rel / _ch;
        if (clampRows) row = Math.Max(_top, Math.Min(row, _top + VisibleRows - 1));
        int col;
        // The region starts one character early, so the gap before ASCII counts as column 0 once
        // the negative column is clamped.
        if (p.X >= XAscii - _cw) { asciiCol = true; col = (p.X - XAscii) / _cw; }
        else
        {
            int hx = p.X - XHex;
            // From byte 8 on (24 characters in), the extra gap is removed so that columns 8–15
            // divide evenly.
            if (hx >= 24 * _cw) hx -= _cw;          // midpoint space
            col = hx / (3 * _cw);
        }
        col = Math.Max(0, Math.Min(15, col));
        var off = row * BPR + col;
        // Clicks beyond the data land on the last byte.
        return Math.Max(0, Math.Min(off, Math.Max(0, Length - 1)));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (_src == null || Length == 0) return;
        var off = HitTest(e.Location, out var ascii, clampRows: true);
        if (e.Button == MouseButtons.Right)
        {
            // Preserve an existing selection that covers the click — the context menu
            // is about that selection. Only move the caret outside it.
            if (!TrySelection(out var ra, out var re) || off < ra || off >= re)
            {
                Caret = off;
                ClearSelection();
            }
            AsciiColumn = ascii;
            Invalidate();
            RaiseCursor(); // re-evaluate can-undo / can-save for the context menu's state
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        AsciiColumn = ascii;
        _nibble = 0;
        if ((ModifierKeys & Keys.Shift) != 0)
        {
            // Shift-click extends from the existing anchor, or from the caret when there is none.
            if (SelA < 0) SelA = Caret;
            SelB = off;
            Caret = off;
        }
        else
        {
            Caret = off;
            // Only the anchor is set here. SelB stays -1 until the pointer reaches another byte,
            // so a click without a drag leaves no selection.
            SelA = off; SelB = -1;
            _dragging = true;
            _autoScroll.Start();
        }
        Invalidate();
        RaiseCursor();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging) return;
        _autoDir = e.Y < HeaderH ? -1 : e.Y > ClientSize.Height ? 1 : 0;
        var off = HitTest(e.Location, out _, clampRows: true);
        // Before the drag leaves the anchor byte, moves are ignored; after that, every move
        // updates the end and the caret.
        if (off != SelA || SelB >= 0)
        {
            SelB = off;
            Caret = off;
            Invalidate();
            RaiseCursor();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A click that never became a drag drops its anchor.
        if (_dragging && SelB < 0) SelA = -1;
        _dragging = false;
        _autoScroll.Stop();
        _autoDir = 0;
        Invalidate();
    }

    // ==================== Keyboard ====================

    protected override bool IsInputKey(Keys keyData)
    {
        var k = keyData & Keys.KeyCode;
        // Claims Tab, PageUp, PageDown, End, Home and the arrow keys so they reach OnKeyDown
        // instead of moving focus.
        if (k == Keys.Tab || (k >= Keys.PageUp && k <= Keys.Down)) return true;
        return base.IsInputKey(keyData);
    }

    void MoveCursor(long delta, bool extend)
    {
        if (Length == 0) return;
        long before = Caret;
        // Extending with no anchor first anchors at the old caret; a move without extending clears
        // the selection.
        if (extend && SelA < 0) SelA = before;
        // The Caret setter clamps the new value, so moves past either end stop at 0 or Length-1.
        Caret = before + delta;
        if (extend) SelB = Caret;
        else SelA = SelB = -1;
        _nibble = 0;
        EnsureVisible(Caret);
        Invalidate();
        RaiseCursor();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        bool sh = e.Shift, ctl = e.Control;
        switch (e.KeyCode)
        {
            case Keys.Left: MoveCursor(-1, sh); e.Handled = true; break;
            case Keys.Right: MoveCursor(1, sh); e.Handled = true; break;
            case Keys.Up: MoveCursor(-BPR, sh); e.Handled = true; break;
            case Keys.Down: MoveCursor(BPR, sh); e.Handled = true; break;
            case Keys.PageUp: MoveCursor(-(long)BPR * VisibleRows, sh); e.Handled = true; break;
            case Keys.PageDown: MoveCursor((long)BPR * VisibleRows, sh); e.Handled = true; break;
            // Home goes to column 0 of the row and Ctrl+Home to offset 0. End goes to column 15
            // and Ctrl+End to the last byte. Example: from caret 0x25, Home's delta is -5 (giving
            // 0x20) and End's is 10 (giving 0x2F).
            case Keys.Home: MoveCursor(ctl ? -Caret : -(Caret % BPR), sh); e.Handled = true; break;
            case Keys.End: MoveCursor(ctl ? Length - 1 - Caret : BPR - 1 - Caret % BPR, sh); e.Handled = true; break;
            case Keys.Tab:
                AsciiColumn = !AsciiColumn; _nibble = 0; Invalidate(); e.Handled = true; break;
            default:
                if (ctl || (e.KeyCode >= Keys.F1 && e.KeyCode <= Keys.F12)
                    || e.KeyCode == Keys.Insert || e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
                    Shortcut?.Invoke(this, e);
                break;
        }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Editing needs a HexDoc, and an empty document accepts input only in insert mode.
        if (!Editable || _doc == null || (Length == 0 && !_doc.InsertMode)) return;
        char ch = e.KeyChar;
        if (char.IsControl(ch)) return;
        long off = Caret;
        if (AsciiColumn)
        {
            // Only printable ASCII is accepted, and the char is written as one byte.
            if (ch < 0x20 || ch > 0x7E) return;
            var bytes = new byte[] { (byte)ch };
            // Inserts only when the document is in insert mode and IsRam is set; otherwise the
            // byte is overwritten.
            if (_doc.InsertMode && _doc.IsRam) _doc.Insert(off, bytes);
            else _doc.SetBytes(off, bytes);
            Caret = Math.Min(Length - 1, off + 1);
        }
        else
        {
            int v = HexVal(ch);
            if (v < 0) return;
            // The current byte, or 0 when the read returns nothing.
            int cur = _doc.Read(off, 1) is { Length: > 0 } a ? a[0] : 0;
            // Two keystrokes make one byte, and the caret stays put after the first. Example: with
            // byte 0x3C in overwrite mode, typing 'A' gives 0xAC and then '5' gives 0xA5. In
            // insert mode the first digit inserts 0xA0, and the second digit reads that new byte
            // back and fills its low nibble.
            if (_nibble == 0)
            {
                if (_doc.InsertMode && _doc.IsRam) _doc.Insert(off, new[] { (byte)(v << 4) });
                else _doc.SetBytes(off, new[] { (byte)((v << 4) | (cur & 0x0F)) });
                _nibble = 1;
            }
            else
            {
                _doc.SetBytes(off, new[] { (byte)((cur & 0xF0) | v) });
                _nibble = 0;
                Caret = Math.Min(Length - 1, off + 1);
            }
        }
        SelA = SelB = -1;
        e.Handled = true;
        // An insert can change Length, so the bar is resized.
        UpdateBar();
        EnsureVisible(Caret);
        Invalidate();
        Edited?.Invoke(this, EventArgs.Empty);
        RaiseCursor();
    }

    /// <summary>
    /// Returns -1 for non-hex characters, which OnKeyPress then ignores.
    /// </summary>
    static int HexVal(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        return -1;
    }

    // ==================== Painting ====================

    static Color SelBg => Theme.AccentBg;
    static Color CurBg => Theme.Accent;          // the caret cell
    // Diff cells are a light red in light mode, a dark red in dark mode.
    static Color DiffBg => Theme.Light ? Color.FromArgb(0xFB, 0xE8, 0xE5) : Color.FromArgb(110, 36, 46);
    static Color MarkBg => Theme.WarningBg;      // marker (match highlight)

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
        int vw = ClientSize.Width - _vs.Width;
        using (var hb = new SolidBrush(Theme.Raised))
            g.FillRectangle(hb, 0, 0, vw, HeaderH);
        TextRenderer.DrawText(g, "OFFSET", Font, new Point(8, 2), Theme.HexAddr, flags);
        for (int c = 0; c < BPR; c++)
            TextRenderer.DrawText(g, c.ToString("X2"), Font, new Point(XHexCell(c), 2), Theme.HexAddr, flags);
        TextRenderer.DrawText(g, "ASCII", Font, new Point(XAscii, 2), Theme.HexAddr, flags);
        if (_src == null || Length == 0)
        {
            var hint = _src == null ? "" : "(empty)";
            TextRenderer.DrawText(g, hint, Font, new Point(8, HeaderH + 4), Theme.Dim, flags);
            return;
        }

        // One extra row covers a partly visible row at the bottom.
        int rows = VisibleRows + 1;
        long firstOff = _top * BPR;
        var data = new byte[rows * BPR];
        int got = _src.Read(firstOff, data, data.Length);
        long selA = -1, selB = -1;
        bool hasSel = TrySelection(out selA, out selB);
        long caret = Caret;
        string offFmt = "X" + OffChars;
        var ascii = new char[BPR];
        for (int r = 0; r < rows; r++)
        {
            long rowOff = firstOff + (long)r * BPR;
            if (rowOff >= Length) break;
            int y = HeaderH + r * _ch;
            // Near the end of the source, got can be smaller than the buffer; n limits each row to
            // the bytes actually read.
            int n = Math.Min(BPR, got - r * BPR);
            if (n <= 0) break;
            // cell backgrounds
            for (int c = 0; c < n; c++)
            {
                long o = rowOff + c;
                Color? bg = null;
                // Later checks override earlier ones, so the priority is caret, then selection,
                // then marker, then diff.
                if (IsDiff != null && IsDiff(o)) bg = DiffBg;
                if (IsMarked != null && IsMarked(o)) bg = MarkBg;
                if (hasSel && o >= selA && o < selB) bg = SelBg;
                if (o == caret) bg = CurBg;
                if (bg is Color bgc)
                {
                    bool isCaret = o == caret;
                    var hexBg = new Rectangle(XHexCell(c) - 2, y, 2 * _cw + 4, _ch);
                    var asciiBg = new Rectangle(XAscii + c * _cw, y, _cw, _ch);
                    // With focus, the caret is filled only in the active column and outlined in
                    // the other, showing where typing goes. Without focus, both cells are filled.
                    if (isCaret && Focused)
                    {
                        using var bgb = new SolidBrush(bgc);
                        g.FillRectangle(bgb, AsciiColumn ? asciiBg : hexBg);
                        using var ring = new Pen(bgc);
                        g.DrawRectangle(ring, AsciiColumn ? Shrink(hexBg) : Shrink(asciiBg));
                    }
                    else
                    {
                        using var bgb = new SolidBrush(bgc);
                        g.FillRectangle(bgb, hexBg);
                        g.FillRectangle(bgb, asciiBg);
                    }
                }
            }
            TextRenderer.DrawText(g, rowOff.ToString(offFmt), Font, new Point(8, y), Theme.HexAddr, flags);
            // Bytes by role: 0x00 is the most common byte in any firmware — demote it to
            // the dimmest data tone, and show 0xFF erase bytes in a restrained tone.
            for (int c = 0; c < n; c++)
            {
                byte b = data[r * BPR + c];
                var col = b == 0xFF ? Theme.Muted : b == 0x00 ? Theme.FgDim : ForeColor;
                // Diff bytes get a text colour that overrides the 0x00 and 0xFF tones.
                if (IsDiff != null && IsDiff(rowOff + c)) col = Theme.Light ? Theme.Error : Color.White;
                TextRenderer.DrawText(g, b.ToString("X2"), Font, new Point(XHexCell(c), y), col, flags);
                // Non-printable bytes show as '.'.
                ascii[c] = b >= 0x20 && b < 0x7F ? (char)b : '.';
            }
            TextRenderer.DrawText(g, new string(ascii, 0, n), Font, new Point(XAscii, y), Theme.HexAscii, flags);
        }
        if (Focused)
        {
            using var fp = new Pen(Theme.Accent);
            g.DrawRectangle(fp, 0, 0, vw - 1, ClientSize.Height - 1);
        }
    }

    /// <summary>
    /// Trims one pixel so that DrawRectangle's outline stays within the cell's fill area.
    /// </summary>
    static Rectangle Shrink(Rectangle r) => new(r.X, r.Y, r.Width - 1, r.Height - 1);

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    // ==================== Public helpers ====================

    public void RefreshAll()
    {
        // Re-applies the scroll limits and bar sizes for the current Length, then repaints.
        ClampTop();
        UpdateBar();
        Invalidate();
    }

    void RaiseCursor() => CursorMoved?.Invoke(this, EventArgs.Empty);
}
