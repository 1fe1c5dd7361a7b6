/*
 * Holds a terminal screen's character grid, cursor, scroll region and current text attributes, and
 * applies the editing operations a sequence parser calls: printing, cursor moves, erases,
 * inserting and deleting characters and lines, and scrolling. There are two grids, primary and
 * alternate; edits go to _screen, and _normal keeps the primary grid while the alternate one is
 * shown. Lines that scroll off the top of the primary screen, when the region starts at row 0, are
 * copied both as cell rows into a capped history and as trimmed text into Scrollback. Printed and
 * erased cells take the current Fg and Bg, so colours must be set before writing.
 */
using System.Text;

namespace SelnoNex.Terminal;

/// <summary>Modern xterm-ish screen state used by the terminal UI.</summary>
internal sealed class TerminalBuffer
{
    public int Cols { get; private set; }
    public int Rows { get; private set; }

    public int CursorX { get; set; }
    public int CursorY { get; set; }
    public bool CursorVisible { get; set; } = true;
    public bool AutoWrap { get; set; } = true;
    public bool ApplicationCursorKeys { get; set; }
    public bool ApplicationKeypad { get; set; }
    public bool OriginMode { get; set; }
    public bool InsertMode { get; set; }
    public bool ReverseVideo { get; set; }
    public bool BracketedPaste { get; set; }
    public string WindowTitle { get; set; } = "";

    public int ScrollTop { get; private set; }
    public int ScrollBottom { get; private set; }

    public int Fg = 7;
    public int Bg;
    public bool Bold, Inverse, Underline;

    /// <summary>
    /// _screen is the grid that every edit writes to; UseAltScreen swaps it between the primary and
    /// alternate grids, parking the primary one in _normal.
    /// </summary>
    private TermCell[,] _screen;
    private TermCell[,] _alt;
    private TermCell[,] _normal;
    private bool _altActive;

    public readonly StringBuilder Scrollback = new();
    /// <summary>
    /// Scrolled-off rows, oldest at index 0; Scrollback holds the same lines as text but is trimmed
    /// separately, by character count.
    /// </summary>
    private readonly List<TermCell[]> _history = new();

    private int _savedX, _savedY, _savedFg, _savedBg;
    private bool _savedBold, _savedInv, _savedUl, _savedCursorVis;

    public bool AltScreen => _altActive;
    public int HistoryCount => _history.Count;
    /// <summary>Lines pushed into history so far, trimmed ones included.</summary>
    public int HistoryPushed { get; private set; }

    /// <summary>
    /// Resize allocates the grids and sets the scroll region, so the buffer is usable as soon as it
    /// is constructed.
    /// </summary>
    public TerminalBuffer(int cols, int rows)
    {
        Resize(cols, rows);
    }

    public TermCell Get(int x, int y) => _screen[y, x];

    /// <summary>
    /// A line or column out of range yields a default blank cell instead of throwing, so a caller
    /// can index freely past the stored history.
    /// </summary>
    public TermCell HistoryCell(int line, int x)
    {
        if (line < 0 || line >= _history.Count) return new TermCell { Char = ' ', Fg = 7, Bg = 0 };
        var row = _history[line];
        if (x < 0 || x >= row.Length) return new TermCell { Char = ' ', Fg = 7, Bg = 0 };
        return row[x];
    }

    public void Resize(int cols, int rows)
    {
        // Sizes are raised to at least 20 columns by 8 rows; e.g. Resize(10, 5) gives a 20x8 grid.
        cols = Math.Max(20, cols);
        rows = Math.Max(8, rows);
        var next = NewGrid(cols, rows);
        // While the alternate screen is up, the saved primary grid is resized into a grid of its own.
        var nextNormal = _altActive ? NewGrid(cols, rows) : next;
        if (_screen != null)
        {
            // Only the overlap of the old and new sizes is kept, anchored top-left: shrinking
            // 80x24 to 60x20 copies rows 0-19 and columns 0-59, and the dropped rows do not go
            // into history.
            int copyRows = Math.Min(rows, Rows);
            int copyCols = Math.Min(cols, Cols);
            for (int y = 0; y < copyRows; y++)
                for (int x = 0; x < copyCols; x++)
                {
                    next[y, x] = _screen[y, x];
                    if (_altActive) nextNormal[y, x] = _normal[y, x];
                }
        }
        _screen = next;
        // Resize rebinds the primary grid to the resized screen, or to its resized copy while the
        // alternate screen is up; the alternate grid is only reallocated when its dimensions differ.
        _normal = nextNormal;
        if (_alt == null || _alt.GetLength(0) != rows || _alt.GetLength(1) != cols) _alt = NewGrid(cols, rows);
        Cols = cols; Rows = rows;
        // Old margins and cursor positions may lie outside the new grid, so the region is reset to
        // the whole screen and the cursor is clamped.
        ScrollTop = 0; ScrollBottom = rows - 1;
        CursorX = Math.Min(CursorX, cols - 1);
        CursorY = Math.Min(CursorY, rows - 1);
    }

    public void Reset()
    {
        // Both grids and all history are discarded, but the current size is kept.
        _screen = NewGrid(Cols, Rows);
        _normal = _screen;
        _alt = NewGrid(Cols, Rows);
        _altActive = false;
        CursorX = CursorY = 0;
        Fg = 7; Bg = 0;
        Bold = Inverse = Underline = false;
        CursorVisible = AutoWrap = true;
        ApplicationCursorKeys = ApplicationKeypad = OriginMode = InsertMode = ReverseVideo = BracketedPaste = false;
        ScrollTop = 0; ScrollBottom = Rows - 1;
        _history.Clear();
        Scrollback.Clear();
    }

    public void PutChar(char ch)
    {
        if (ch == 0) return;

        // CursorX can equal Cols after the last column is written; the wrap is deferred until the
        // next character, so text ending exactly at the right edge does not scroll early. Without
        // AutoWrap, the last column is overwritten instead.
        if (CursorX >= Cols)
        {
            if (AutoWrap) { CursorX = 0; LineFeed(); }
            else CursorX = Cols - 1;
        }

        // In insert mode the rest of the line first shifts right by one cell, and the last cell
        // falls off.
        if (InsertMode) InsertChars(1);
        BreakWide(CursorX);
        _screen[CursorY, CursorX] = new TermCell
        {
            Char = ch,
            Fg = Fg,
            Bg = Bg,
            Bold = Bold,
            Inverse = Inverse,
            Underline = Underline,
        };
        CursorX++;
    }

    /// <summary>Full Unicode path with UTF-16 surrogate pairs and width-2 cells.</summary>
    public void PutCodepoint(int cp)
    {
        // BMP code points go through PutChar as one UTF-16 unit; larger ones up to U+10FFFF are
        // split into a surrogate pair held in one cell's Char and Low.
        if (cp <= 0xffff) { PutChar((char)cp); return; }
        if (cp > 0x10ffff) return;
        // VS16/ZWJ/flags are not combined into clusters in this minimal text model;
        // the emoji and CJK ideograph planes take two cells.
        bool wide = (cp >= 0x1f000 && cp <= 0x1faff) || (cp >= 0x20000 && cp <= 0x3fffd);
        // E.g. U+1F600: v = 0xF600, hi = 0xD800 + 0x3D = 0xD83D, lo = 0xDC00 + 0x200 = 0xDE00.
        int v = cp - 0x10000;
        char hi = (char)(0xd800 + (v >> 10));
        char lo = (char)(0xdc00 + (v & 0x3ff));

        // A wide glyph needs two cells, so it also wraps when only the last column is left;
        // without AutoWrap it is placed so that both cells fit.
        if (CursorX >= Cols || (wide && CursorX >= Cols - 1))
        {
            if (AutoWrap) { CursorX = 0; LineFeed(); }
            else CursorX = Math.Max(0, Cols - (wide ? 2 : 1));
        }
        if (InsertMode) InsertChars(wide ? 2 : 1);
        BreakWide(CursorX);
        // Both cells the glyph will cover are freed from any older wide pair before writing.
        if (wide && CursorX + 1 < Cols) BreakWide(CursorX + 1);
        _screen[CursorY, CursorX] = new TermCell
        {
            Char = hi, Low = lo, Fg = Fg, Bg = Bg,
            Bold = Bold, Inverse = Inverse, Underline = Underline,
        };
        CursorX++;
        // The second cell carries Cont and the glyph's colours, which is how BreakWide later
        // recognises the pair.
        if (wide && CursorX < Cols)
        {
            _screen[CursorY, CursorX] = new TermCell { Char = ' ', Cont = true, Fg = Fg, Bg = Bg, Inverse = Inverse };
            CursorX++;
        }
    }

    /// <summary>If overwriting a continuation cell, blank its wide glyph instead
    /// of leaving one clipped side of an emoji/CJK pair behind.</summary>
    private void BreakWide(int x)
    {
        if (x < 0 || x >= Cols) return;
        // Overwriting the right half of a pair blanks the glyph on its left; overwriting a cell
        // with a Low surrogate clears the Cont flag of its right neighbour.
        if (_screen[CursorY, x].Cont && x > 0) { _screen[CursorY, x - 1].Char = ' '; _screen[CursorY, x - 1].Low = '\0'; }
        _screen[CursorY, x].Cont = false;
        if (_screen[CursorY, x].Low != 0 && x + 1 < Cols && _screen[CursorY, x + 1].Cont)
            _screen[CursorY, x + 1].Cont = false;
    }

    public void LineFeed()
    {
        // At the bottom margin the region scrolls instead of the cursor moving; below the margin
        // the cursor just moves down until the last row.
        if (CursorY == ScrollBottom) { ScrollUp(1); return; }
        if (CursorY < Rows - 1) CursorY++;
    }

    public void ReverseIndex()
    {
        if (CursorY == ScrollTop) { ScrollDown(1); return; }
        if (CursorY > 0) CursorY--;
    }

    public void CarriageReturn() => CursorX = 0;
    public void Backspace() { if (CursorX > 0) CursorX--; }
    /// <summary>
    /// Tab stops are fixed every 8 columns: from column 13 the cursor goes to 16, and it never
    /// passes the last column.
    /// </summary>
    public void Tab() => CursorX = Math.Min(Cols - 1, ((CursorX / 8) + 1) * 8);

    public void SetCursor(int row, int col)
    {
        // In origin mode the row is relative to the scroll region and clamped inside it; e.g. with
        // region 5-20, SetCursor(0, 0) puts the cursor on row 5.
        int top = OriginMode ? ScrollTop : 0;
        int bottom = OriginMode ? ScrollBottom : Rows - 1;
        CursorY = Clamp(top + row, top, bottom);
        CursorX = Clamp(col, 0, Cols - 1);
    }

    public void MoveCursor(int dx, int dy)
    {
        CursorX = Clamp(CursorX + dx, 0, Cols - 1);
        CursorY = Clamp(CursorY + dy, 0, Rows - 1);
    }

    public void EraseInDisplay(int mode)
    {
        // Mode 2 clears the screen, and mode 3 also clears the text scrollback but leaves the cell
        // history; mode 0 clears from the cursor to the end, mode 1 from the start through the
        // cursor. Any other mode does nothing.
        if (mode == 2 || mode == 3)
        {
            ClearRect(0, 0, Cols - 1, Rows - 1);
            if (mode == 3) { Scrollback.Clear(); }
        }
        else if (mode == 0)
        {
            EraseInLine(0);
            if (CursorY + 1 <= Rows - 1) ClearRect(0, CursorY + 1, Cols - 1, Rows - 1);
        }
        else if (mode == 1)
        {
            if (CursorY > 0) ClearRect(0, 0, Cols - 1, CursorY - 1);
            EraseInLine(1);
        }
    }

    public void EraseInLine(int mode)
    {
        // Mode 1 includes the cursor cell and is clamped for the deferred-wrap position CursorX ==
        // Cols; modes other than 0 and 1 erase the whole line.
        if (mode == 0) ClearRect(CursorX, CursorY, Cols - 1, CursorY);
        else if (mode == 1) ClearRect(0, CursorY, Math.Min(CursorX, Cols - 1), CursorY);
        else ClearRect(0, CursorY, Cols - 1, CursorY);
    }

    public void EraseChars(int n)
    {
        // No cells shift, and unlike DeleteChars, n of zero erases nothing.
        for (int i = 0; i < n && CursorX + i < Cols; i++)
            _screen[CursorY, CursorX + i] = Blank();
    }

    public void DeleteChars(int n)
    {
        // Cells to the right shift left by n and blanks fill the end; e.g. at x=2 with n=3, cell 5
        // moves to cell 2.
        n = Math.Max(1, n);
        for (int x = CursorX; x < Cols; x++)
        {
            int src = x + n;
            _screen[CursorY, x] = src < Cols ? _screen[CursorY, src] : Blank();
        }
    }

    public void InsertChars(int n)
    {
        n = Math.Max(1, n);
        // Copying runs right to left so that each source cell is read before it is overwritten;
        // cells shifted past the last column are lost.
        for (int x = Cols - 1; x >= CursorX + n; x--)
            _screen[CursorY, x] = _screen[CursorY, x - n];
        for (int x = CursorX; x < CursorX + n && x < Cols; x++)
            _screen[CursorY, x] = Blank();
    }

    public void DeleteLines(int n)
    {
        n = Math.Max(1, n);
        // Only rows from the cursor to ScrollBottom move; rows below the region stay where they
        // are.
        for (int y = CursorY; y <= ScrollBottom; y++)
        {
            int src = y + n;
            if (src <= ScrollBottom) CopyRow(src, y); else ClearRow(y);
        }
    }

    public void InsertLines(int n)
    {
        n = Math.Max(1, n);
        for (int y = ScrollBottom; y >= CursorY + n; y--)
            CopyRow(y - n, y);
        for (int y = CursorY; y < CursorY + n && y <= ScrollBottom; y++)
            ClearRow(y);
    }

    public void SetScrollRegion(int top, int bottom)
    {
        top = Clamp(top, 0, Rows - 1);
        bottom = Clamp(bottom, 0, Rows - 1);
        // An empty or inverted region is ignored and keeps the old margins; a valid one also homes
        // the cursor.
        if (bottom <= top) return;
        ScrollTop = top; ScrollBottom = bottom;
        CursorX = 0; CursorY = OriginMode ? ScrollTop : 0;
    }

    public void ScrollUp(int n)
    {
        n = Math.Max(1, n);
        for (int i = 0; i < n; i++)
        {
            // Record the top line in the scrollback before overwriting it, when it leaves the top
            // of the primary screen; alternate-screen and inner-region lines are not history.
            if (!_altActive && ScrollTop == 0) CaptureScrollbackLine(ScrollTop);
            for (int y = ScrollTop; y < ScrollBottom; y++) CopyRow(y + 1, y);
            ClearRow(ScrollBottom);
        }
    }

    public void ScrollDown(int n)
    {
        n = Math.Max(1, n);
        for (int i = 0; i < n; i++)
        {
            // Lines pushed off the bottom are discarded; only ScrollUp records history.
            for (int y = ScrollBottom; y > ScrollTop; y--) CopyRow(y - 1, y);
            ClearRow(ScrollTop);
        }
    }

    public void SaveCursor()
    {
        _savedX = CursorX; _savedY = CursorY;
        _savedFg = Fg; _savedBg = Bg;
        _savedBold = Bold; _savedInv = Inverse; _savedUl = Underline;
        _savedCursorVis = CursorVisible;
    }

    public void RestoreCursor()
    {
        // A resize since the save may have left the saved row below the grid.
        CursorX = _savedX; CursorY = Math.Min(_savedY, Rows - 1);
        Fg = _savedFg; Bg = _savedBg;
        Bold = _savedBold; Inverse = _savedInv; Underline = _savedUl;
        CursorVisible = _savedCursorVis;
    }

    public void UseAltScreen(bool on)
    {
        // Switching to the state already active does nothing; otherwise entering twice would
        // overwrite _normal with the alternate grid.
        if (on == _altActive) return;
        if (on)
        {
            _normal = _screen;
            _screen = _alt;
            // The alternate grid is cleared and the cursor homed on every entry; the cursor
            // position itself is not saved here.
            ClearRect(0, 0, Cols - 1, Rows - 1);
            CursorX = CursorY = 0;
        }
        else
        {
            _screen = _normal ?? _screen;
        }
        _altActive = on;
    }

    public void ResetSgr()
    {
        Fg = 7; Bg = 0; Bold = Inverse = Underline = false;
    }

    private void CaptureScrollbackLine(int y)
    {
        var row = new TermCell[Cols];
        var txt = new StringBuilder(Cols);
        for (int x = 0; x < Cols; x++)
        {
            row[x] = _screen[y, x];
            txt.Append(_screen[y, x].Char == '\0' ? ' ' : _screen[y, x].Char);
        }
        _history.Add(row);
        HistoryPushed++;
        // History is trimmed in batches: above 5000 rows the oldest are dropped down to 4000, so
        // the removal runs once per 1000 new lines, while HistoryPushed keeps counting.
        if (_history.Count > 5000) _history.RemoveRange(0, _history.Count - 4000);
        Scrollback.AppendLine(txt.ToString().TrimEnd());
        // Above 400,000 characters only the last 300,000 are kept, and the cut can fall in the
        // middle of a line.
        if (Scrollback.Length > 400_000) Scrollback.Remove(0, Scrollback.Length - 300_000);
    }

    private void CopyRow(int src, int dst)
    {
        for (int x = 0; x < Cols; x++) _screen[dst, x] = _screen[src, x];
    }

    private void ClearRow(int y) => ClearRect(0, y, Cols - 1, y);
    private void ClearRect(int x1, int y1, int x2, int y2)
    {
        var blank = Blank();
        for (int y = y1; y <= y2; y++)
            for (int x = x1; x <= x2; x++)
                _screen[y, x] = blank;
    }

    /// <summary>
    /// Erased cells take the current colours but not bold, inverse or underline.
    /// </summary>
    private TermCell Blank() => new() { Char = ' ', Fg = Fg, Bg = Bg };

    private static TermCell[,] NewGrid(int cols, int rows)
    {
        // Grids are indexed [row, column] and start filled with default blank cells.
        var g = new TermCell[rows, cols];
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
                g[y, x] = new TermCell { Char = ' ', Fg = 7, Bg = 0 };
        return g;
    }

    private static int Clamp(int v, int a, int b) => v < a ? a : (v > b ? b : v);
}
