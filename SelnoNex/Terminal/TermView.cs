using System;

namespace SelnoNex.Terminal;

/// <summary>
/// Everything about a terminal session except pixels: the screen model, the parser
/// wired to it, and the selection model.
/// </summary>
internal sealed class TermView
{
    private readonly TerminalBuffer _buf;
    private readonly AnsiParser _parser;

    public TerminalBuffer Buffer => _buf;

    /// <summary>How many lines the viewport is scrolled back into history
    /// (0 = following the bottom).</summary>
    public int ViewOffset { get; private set; }

    public TermView(int cols = 80, int rows = 24)
    {
        _buf = new TerminalBuffer(cols, rows);
        _parser = new AnsiParser(_buf);
    }

    public int Cols => _buf.Cols;
    public int Rows => _buf.Rows;

    /// <summary>Copies received bytes into the parser: while scrolled into history
    /// new output must not yank the view away.</summary>
    public void Feed(byte[] data, int count)
    {
        bool followBottom = ViewOffset == 0;
        int pushed = _buf.HistoryPushed;
        _parser.Feed(data, count);
        // Scrolled back, the offset grows by the lines pushed into history so the view stays put.
        if (followBottom) ViewOffset = 0;
        else ViewOffset += _buf.HistoryPushed - pushed;
        ClampView();
    }

    /// <summary>String overload, mostly for tests and UI messages.</summary>
    public void Feed(string text)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(text ?? "");
        Feed(data, data.Length);
    }

    /// <summary>Re-lays out the screen. Returns true if the grid changed and the
    /// remote PTY should be told.</summary>
    public bool Resize(int cols, int rows)
    {
        cols = Math.Max(20, cols);
        rows = Math.Max(8, rows);
        if (cols == _buf.Cols && rows == _buf.Rows) return false;
        _buf.Resize(cols, rows);
        ClearSelection();
        ClampView();
        return true;
    }

    /// <summary>Terminal:Clear -- also drops history, since revealing ancient output
    /// after a clear would be nonsense.</summary>
    public void Clear()
    {
        _buf.Reset();
        ViewOffset = 0;
        ClearSelection();
    }

    // ---- View scrolling ----

    /// <summary>Scrolls the viewport by <paramref name="lines"/> (positive = back into
    /// history).</summary>
    public void ScrollView(int lines) =>
        ViewOffset = Math.Max(0, Math.Min(_buf.HistoryCount, ViewOffset + lines));

    public void ScrollToBottom() => ViewOffset = 0;

    /// <summary>Scrollbar-style position: value 0 = top of history, HistoryCount =
    /// bottom.</summary>
    public int ScrollValue
    {
        get => _buf.HistoryCount - ViewOffset;
        set => ViewOffset = Math.Max(0, Math.Min(_buf.HistoryCount, _buf.HistoryCount - value));
    }

    private void ClampView()
    {
        if (ViewOffset > _buf.HistoryCount) ViewOffset = _buf.HistoryCount;
    }

    // ---- Rendering support: cell lookup in "view space" ----

    /// <summary>The cell to render at visible row <paramref name="y"/>, column
    /// <paramref name="x"/>, accounting for scrolled-back history.</summary>
    public TermCell CellAtView(int x, int y)
    {
        int absRow = _buf.HistoryCount - ViewOffset + y;
        if (absRow < _buf.HistoryCount) return _buf.HistoryCell(absRow, x);
        int screenRow = absRow - _buf.HistoryCount;
        if (screenRow < 0 || screenRow >= _buf.Rows || x < 0 || x >= _buf.Cols)
            return new TermCell { Char = ' ', Fg = 7, Bg = 0 };
        return _buf.Get(x, screenRow);
    }

    /// <summary>True when the live cursor row is currently on screen.</summary>
    public bool CursorOnScreen => ViewOffset == 0 && _buf.CursorVisible;

    // ---- Selection ----

    public int SelStartX { get; private set; } = -1;
    public int SelStartY { get; private set; } = -1;
    public int SelEndX { get; private set; } = -1;
    public int SelEndY { get; private set; } = -1;
    public bool HasSelection => SelStartX >= 0 && SelEndX >= 0;

    public void BeginSelection(int x, int y)
    {
        SelStartX = SelEndX = Clamp(x, 0, _buf.Cols - 1);
        SelStartY = SelEndY = Clamp(y, 0, _buf.Rows - 1);
    }

    public void ExtendSelection(int x, int y)
    {
        if (SelStartX < 0)
        {
            BeginSelection(x, y);
            return;
        }
        SelEndX = Clamp(x, 0, _buf.Cols - 1);
        SelEndY = Clamp(y, 0, _buf.Rows - 1);
    }

    public void ClearSelection()
    {
        SelStartX = SelStartY = SelEndX = SelEndY = -1;
    }

    /// <summary>Hit test in view space, used by renderer highlighting and copy.</summary>
    public bool InSelection(int x, int y)
    {
        if (!HasSelection) return false;
        long sp = (long)SelStartY * _buf.Cols + SelStartX;
        long ep = (long)SelEndY * _buf.Cols + SelEndX;
        if (sp > ep)
        {
            (sp, ep) = (ep, sp);
        }
        long p = (long)y * _buf.Cols + x;
        return p >= sp && p <= ep;
    }

    /// <summary>Double-click: select the word under the cursor, where a "word" is a
    /// run of non-blank characters. Returns false when the cell is blank.</summary>
    public bool SelectWord(int x, int y)
    {
        x = Clamp(x, 0, _buf.Cols - 1);
        y = Clamp(y, 0, _buf.Rows - 1);
        if (IsBlank(CellAtView(x, y))) return false;

        int left = x;
        while (left > 0 && !IsBlank(CellAtView(left - 1, y))) left--;
        int right = x;
        while (right < _buf.Cols - 1 && !IsBlank(CellAtView(right + 1, y))) right++;

        SelStartX = left;
        SelStartY = y;
        SelEndX = right;
        SelEndY = y;
        return true;
    }

    private static bool IsBlank(TermCell c) => !c.Cont && (c.Char == ' ' || c.Char == '\0');

    /// <summary>The selected text for copying: rows joined with newlines, trailing
    /// whitespace trimmed per row.</summary>
    public string SelectedText
    {
        get
        {
            if (!HasSelection) return "";
            int cols = _buf.Cols;
            long sp = (long)SelStartY * cols + SelStartX;
            long ep = (long)SelEndY * cols + SelEndX;
            if (sp > ep) (sp, ep) = (ep, sp);

            var sb = new System.Text.StringBuilder();
            var rowText = new System.Text.StringBuilder();
            for (long p = sp; p <= ep; p++)
            {
                int x = (int)(p % cols), y = (int)(p / cols);
                if (y >= _buf.Rows) break;
                TermCell c = CellAtView(x, y);
                if (!c.Cont)
                {
                    rowText.Append(c.Char == '\0' ? ' ' : c.Char);
                    // A cell holding a surrogate pair keeps the low half in Low;
                    // emit both so the selection copy is lossless.
                    if (c.Low != 0) rowText.Append(c.Low);
                }
                if (x == cols - 1 && p != ep)
                {
                    sb.Append(rowText.ToString().TrimEnd()).Append('\n');
                    rowText.Clear();
                }
            }
            sb.Append(rowText);
            return sb.ToString().TrimEnd();
        }
    }

    private static int Clamp(int v, int a, int b) => v < a ? a : (v > b ? b : v);
}
