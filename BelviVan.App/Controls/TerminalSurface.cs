/*
 * Draws a TermView grid with Avalonia and turns pointer, wheel, key and text input into terminal
 * bytes. Output enters through Feed, which updates the view, raises ScrollChanged and repaints,
 * while input leaves only through Send, which raises DataReady. Font metrics fix the cell size,
 * and RecalcGrid divides the padded bounds by it to get columns and rows, reporting a new size
 * through SizeChangedPty either at once or after a 40 ms debounce. Every change of scroll position
 * raises ScrollChanged so an owner can mirror it. Selection lives in the view, driven by the
 * pointer handlers and copied to the clipboard according to the copy options.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using SelnoNex.Core;
using SelnoNex.Terminal;

namespace BelviVan.App.Controls;

/// <summary>
/// Отрисовка и ввод терминала на Avalonia:
/// - скролл колесом мыши/тачпадом (дельта копится до целой строки);
/// - перерасчёт сетки по размеру контрола и по явному вызову; ресайз PTY дебаунсится;
/// - символы без глифа в шрифте рисуются по отдельности, по центру ячейки;
/// - копирование по отпуску, правым кликом (Ctrl+Click на macOS); вставка из системного буфера;
/// - сочетания ⌘C/V/A/K и ⌘-стрелки на macOS.
/// </summary>
internal sealed class TerminalSurface : Control
{
    /// <summary>
    /// Padding in pixels on every side of the grid; Render, RecalcGrid and CellAt all offset by it,
    /// so the three must stay in agreement.
    /// </summary>
    public const double Pad = 12;

    /// <summary>
    /// Raised with bytes meant for the remote side; Send drops null or empty arrays before raising
    /// it.
    /// </summary>
    public event Action<byte[]>? DataReady;
    /// <summary>
    /// Reports columns and rows; RecalcGrid raises it directly, or through _ptyTimer when
    /// debouncing.
    /// </summary>
    public event Action<int, int>? SizeChangedPty;
    /// <summary>Обратная связь в UI (скопировано и т.п.).</summary>
    public event Action<string>? Notice;

    public bool CopyOnSelect { get; set; }
    public bool CopyRightClick { get; set; } = true;
    public bool CopyCtrlShift { get; set; } = true;
    public bool CopyCtrlC { get; set; }
    /// <summary>
    /// The cursor, and its blinking, is drawn only while this is true and the control has focus.
    /// </summary>
    public bool Connected { get; set; }
    public event Action? ScrollChanged;

    /// <summary>
    /// Starts at 80 columns by 24 rows until a RecalcGrid with usable bounds resizes it.
    /// </summary>
    public TermView View { get; } = new(80, 24);
    private TermTheme _theme = TermThemes.All[0];
    private double _fontSize = 14;
    private double _cellW = 8, _cellH = 16;
    private Typeface _face = Typeface.Default, _bold = Typeface.Default;
    private IGlyphTypeface? _glyphs;
    /// <summary>
    /// Per-character results of glyph lookups for HasGlyph; cleared on every font change so answers
    /// for the old face are not reused.
    /// </summary>
    private readonly Dictionary<char, bool> _hasGlyph = new();
    private bool _blink = true;
    private readonly DispatcherTimer _blinkTimer;
    private readonly DispatcherTimer _ptyTimer;
    /// <summary>
    /// Brushes keyed by colour, so Render does not allocate a new brush for every run on every
    /// frame.
    /// </summary>
    private readonly Dictionary<Color, IBrush> _brushes = new();
    /// <summary>
    /// True between a single left press and its release; pointer moves extend the selection only
    /// while it is set.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Carries the fractional part of wheel deltas between events, so slow trackpad motion still
    /// adds up to whole lines.
    /// </summary>
    private double _wheelAcc;

    public int Cols => View.Cols;
    public int Rows => View.Rows;

    public TerminalSurface()
    {
        Focusable = true;
        ClipToBounds = true;
        AutomationProperties.SetName(this, "Терминал");
        Cursor = new Cursor(StandardCursorType.Ibeam);
        // Runs before the timers exist; this works because Bounds are empty at construction, so
        // RecalcGrid returns early without touching _ptyTimer.
        ApplyFont(Skin.Mono, 11);
        _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
        // Flips the blink phase on every tick but repaints only when the cursor could be shown at
        // all.
        _blinkTimer.Tick += (_, _) => { _blink = !_blink; if (IsFocused && Connected) InvalidateVisual(); };
        _ptyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        // One-shot timer: stopping it inside the tick, together with the restarts in RecalcGrid,
        // collapses a burst of resizes into one report 40 ms after the last.
        _ptyTimer.Tick += (_, _) => { _ptyTimer.Stop(); SizeChangedPty?.Invoke(View.Cols, View.Rows); };
        AttachedToVisualTree += (_, _) => _blinkTimer.Start();
        // Both timers are stopped on detach so no ticks fire while the control is out of the
        // visual tree.
        DetachedFromVisualTree += (_, _) => { _blinkTimer.Stop(); _ptyTimer.Stop(); };
    }

    public void ApplyCopySettings(AppSettings s)
    {
        // A null settings object leaves the current copy options unchanged.
        if (s == null) return;
        CopyOnSelect = s.CopyOnSelect;
        CopyRightClick = s.CopyRightClick;
        CopyCtrlShift = s.CopyCtrlShift;
        CopyCtrlC = s.CopyCtrlC;
    }

    public void ApplyTheme(TermTheme theme)
    {
        // A null theme falls back to the first built-in theme.
        _theme = theme ?? TermThemes.All[0];
        InvalidateVisual();
    }

    public void ApplyFont(FontFamily family, int sizePt)
    {
        // Point size is raised to at least 9 and multiplied by 1.25 to get the drawing size; 11
        // gives 13.75.
        _fontSize = Math.Max(9, sizePt) * 1.25;
        _face = new Typeface(family, FontStyle.Normal, FontWeight.Regular, FontStretch.Normal);
        _bold = new Typeface(family, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);
        _glyphs = null;
        // A typeface without a glyph table leaves _glyphs null, and HasGlyph then treats every
        // non-ASCII char as missing.
        try { _glyphs = _face.GlyphTypeface; } catch { }
        _hasGlyph.Clear();
        // Cell width is the average advance over 100 'X' characters, which spreads out per-glyph
        // rounding; a measured width of 825 gives 8.25-pixel cells. Height is the text height
        // rounded up plus one pixel, and floors of 5 and 10 pixels bound both.
        var probe = Text(new string('X', 100), _face, Brushes.White);
        _cellW = Math.Max(5, probe.WidthIncludingTrailingWhitespace / 100.0);
        _cellH = Math.Max(10, Math.Ceiling(probe.Height) + 1);
        // Re-fits columns and rows to the new cell size without debounce, so a changed size is
        // reported at once.
        RecalcGrid(false, false);
        InvalidateVisual();
    }

    private FormattedText Text(string s, Typeface face, IBrush brush)
    {
        // Invariant culture and left-to-right flow keep text measurement independent of the user's
        // locale.
        return new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, _fontSize, brush);
    }

    private IBrush Brush(Color c)
    {
        if (!_brushes.TryGetValue(c, out var b)) { b = new SolidColorBrush(c); _brushes[c] = b; }
        return b;
    }

    /// <summary>
    /// Every output chunk raises ScrollChanged because new lines can grow the history and so change
    /// the scroll range.
    /// </summary>
    public void Feed(byte[] data, int count) { View.Feed(data, count); ScrollChanged?.Invoke(); InvalidateVisual(); }
    public void Clear() { View.Clear(); ScrollChanged?.Invoke(); InvalidateVisual(); }

    private void Send(byte[] data)
    {
        if (data == null || data.Length == 0) return;
        DataReady?.Invoke(data);
    }

    /// <summary>
    /// Recomputes even below the minimum bounds, and reports the size whether or not it changed.
    /// </summary>
    public void ForceGrid() => RecalcGrid(false, true);

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // Resizes during a window drag are debounced, so the PTY gets one report instead of one
        // per layout pass.
        RecalcGrid(true, false);
    }

    /// <summary>Пересборка сетки по текущему размеру контрола.</summary>
    private void RecalcGrid(bool debounce, bool force)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        if (!force)
        {
            // Unless forced, tiny or not yet laid-out bounds are skipped, so a zero-size first
            // layout cannot shrink the grid.
            if (w < 80 || h < 48) return;
        }
        // Pad comes off both sides; at least 20 columns and 8 rows are kept. A 824-pixel width with
        // 8-pixel cells gives 100 columns.
        var cols = Math.Max(20, (int)(Math.Max(40, w - 2 * Pad) / _cellW));
        // Rows likewise: a 536-pixel height with 16-pixel cells gives (536 - 24) / 16 = 32 rows.
        // Under force with tiny bounds, the inner 40-pixel floor and the outer minimums still
        // yield at least 20 by 8.
        var rows = Math.Max(8, (int)(Math.Max(40, h - 2 * Pad) / _cellH));

        // When Resize returns true, or under force, the size is reported and the scrollbar is
        // resynced; otherwise only a repaint follows.
        if (View.Resize(cols, rows) || force)
        {
            // Each restart pushes the report back a further 40 ms.
            if (debounce) { _ptyTimer.Stop(); _ptyTimer.Start(); }
            else SizeChangedPty?.Invoke(View.Cols, View.Rows);
            ScrollChanged?.Invoke();
        }
        InvalidateVisual();
    }

    private bool HasGlyph(char ch)
    {
        // Codes below 127 count as present without any lookup, so plain ASCII never reaches the
        // cache or the font.
        if (ch < 127) return true;
        if (_hasGlyph.TryGetValue(ch, out var v)) return v;
        v = false;
        try
        {
            // A glyph index of 0 counts as missing. A lookup that throws also counts as missing,
            // and the result is cached like any other answer.
            if (_glyphs != null && _glyphs.TryGetGlyph(ch, out var g) && g != 0) v = true;
        }
        catch { }
        _hasGlyph[ch] = v;
        return v;
    }

    public override void Render(DrawingContext ctx)
    {
        var bg = Skin.ToAvalonia(_theme.Background);
        // The whole control is filled with the theme background first, so cells whose background
        // matches it need no rectangle of their own.
        ctx.FillRectangle(Brush(bg), new Rect(Bounds.Size));
        var v = View;
        var reverse = v.Buffer.ReverseVideo;
        var sb = new System.Text.StringBuilder(256);

        for (var y = 0; y < v.Rows; y++)
        {
            var py = Pad + y * _cellH;
            var x = 0;
            // Each row is split into runs of cells sharing selection, bold, underline and resolved
            // colours; each run gets at most one background rectangle and as few text draws as its
            // glyphs allow.
            while (x < v.Cols)
            {
                var c = v.CellAtView(x, y);
                var selected = v.InSelection(x, y);
                ResolveColors(c, selected, reverse, out var fg, out var bgc);
                int len = 1;
                while (x + len < v.Cols)
                {
                    var c2 = v.CellAtView(x + len, y);
                    var selected2 = v.InSelection(x + len, y);
                    // Attribute checks are cheap and run first; colours are resolved only when
                    // those match.
                    if (selected2 != selected || c2.Bold != c.Bold || c2.Underline != c.Underline) break;
                    ResolveColors(c2, selected2, reverse, out var f2, out var b2);
                    if (f2 != fg || b2 != bgc) break;
                    len++;
                }
                var px = Pad + x * _cellW;
                if (bgc != bg)
                    ctx.FillRectangle(Brush(bgc), new Rect(px, py, len * _cellW + 0.5, _cellH));
                var face = c.Bold ? _bold : _face;
                var brush = Brush(fg);
                // Подряд идущие символы с глифами в шрифте выводятся одной строкой; остальные рисуются по отдельности.
                sb.Clear();
                int runStart = -1;
                // k runs one past len so that pending text is flushed at k == len. A run of text
                // closes at a continuation cell, at a surrogate pair (Low set) or at a character
                // without a glyph; NUL cells count as spaces.
                for (int k = 0; k <= len; k++)
                {
                    bool close = k == len;
                    TermCell tc = default;
                    if (!close)
                    {
                        tc = v.CellAtView(x + k, y);
                        if (tc.Cont) close = true;
                        else if (tc.Low != 0 || !HasGlyph(tc.Char == '\0' ? ' ' : tc.Char)) close = true;
                    }
                    if (close)
                    {
                        // Runs made only of whitespace are skipped, since the background is
                        // already filled; text starts at runStart's column so it lines up with the
                        // grid.
                        if (sb.Length > 0 && sb.ToString().Trim().Length > 0)
                            ctx.DrawText(Text(sb.ToString(), face, brush), new Point(Pad + (x + runStart) * _cellW, py));
                        sb.Clear(); runStart = -1;
                        if (k == len) break;
                        // Continuation cells draw nothing; the character before them already spans
                        // both cells.
                        if (!tc.Cont)
                        {
                            // Отдельный символ (суррогатная пара или без глифа): по центру занимаемых ячеек
                            var gs = tc.Low != 0 ? new string(new[] { tc.Char, tc.Low }) : tc.Char.ToString();
                            // A following continuation cell marks a double-width character,
                            // centred over two cells, otherwise over one. With 8-pixel cells a
                            // 12-pixel glyph over two cells is shifted (16 - 12) / 2 = 2 pixels; a
                            // glyph wider than its cells is not shifted left.
                            int wcells = (x + k + 1 < v.Cols && v.CellAtView(x + k + 1, y).Cont) ? 2 : 1;
                            if (gs.Trim().Length > 0)
                            {
                                var ft = Text(gs, face, brush);
                                var dx = Pad + (x + k) * _cellW + Math.Max(0, (wcells * _cellW - ft.WidthIncludingTrailingWhitespace) / 2);
                                ctx.DrawText(ft, new Point(dx, py));
                            }
                        }
                    }
                    else
                    {
                        if (runStart < 0) runStart = k;
                        sb.Append(tc.Char == '\0' ? ' ' : tc.Char);
                    }
                }
                // Underline is a 1-pixel line two pixels above the cell bottom, spanning the whole
                // run in its foreground brush.
                if (c.Underline)
                    ctx.FillRectangle(brush, new Rect(px, py + _cellH - 2, len * _cellW, 1));
                x += len;
            }
        }

        // The cursor shows only when it lies within the visible rows, the control is focused, the
        // session is connected and the blink phase is on.
        if (v.CursorOnScreen && IsFocused && Connected && _blink)
        {
            var cur = Skin.ToAvalonia(_theme.Cursor);
            // A bar a fifth of a cell wide, at least 2 pixels, drawn at the buffer's cursor
            // position in a slightly translucent cursor colour.
            var cb = new Avalonia.Rect(Pad + v.Buffer.CursorX * _cellW, Pad + v.Buffer.CursorY * _cellH,
                Math.Max(2, _cellW / 5), _cellH - 2);
            ctx.FillRectangle(Brush(Color.FromArgb(220, cur.R, cur.G, cur.B)), cb);
        }
    }

    private void ResolveColors(TermCell cell, bool sel, bool reverse, out Color fg, out Color bg)
    {
        int fgi = cell.Fg, bgi = cell.Bg;
        // Cell inverse and screen-wide reverse video each swap colours, so both together cancel out,
        // before selection colours override both.
        if (cell.Inverse != reverse)
        {
            var t = fgi; fgi = bgi; bgi = t;
        }
        // Selection overrides both swaps with the theme foreground on the selection colour.
        if (sel) { fg = Skin.ToAvalonia(_theme.Foreground); bg = Skin.ToAvalonia(_theme.Selection); return; }
        // Bold can pick a different foreground entry from the theme; the background never uses the
        // bold variant.
        fg = Skin.ToAvalonia(_theme.Get(fgi, cell.Bold));
        bg = Skin.ToAvalonia(_theme.Get(bgi, false));
    }

    private (int x, int y) CellAt(Point p)
    {
        // Maps a pixel back through the same Pad and cell size that Render uses, then clamps to
        // the grid so drags outside the control still land on an edge cell.
        var x = (int)Math.Floor((p.X - Pad) / _cellW);
        var y = (int)Math.Floor((p.Y - Pad) / _cellH);
        return (Math.Max(0, Math.Min(View.Cols - 1, x)), Math.Max(0, Math.Min(View.Rows - 1, y)));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        var pt = e.GetCurrentPoint(this);
        var (cx, cy) = CellAt(pt.Position);
        // On macOS, Ctrl with a left click is excluded here so that it falls to the right-click
        // branch.
        if (pt.Properties.IsLeftButtonPressed && !(Skin.Mac && e.KeyModifiers.HasFlag(KeyModifiers.Control)))
        {
            // A double click selects a word and copies it at once, whatever CopyOnSelect says, and
            // ends any drag.
            if (e.ClickCount >= 2)
            {
                if (View.SelectWord(cx, cy)) CopySelection();
                _selecting = false;
            }
            else { View.BeginSelection(cx, cy); _selecting = true; e.Pointer.Capture(this); }
            InvalidateVisual();
            e.Handled = true;
        }
        else if (pt.Properties.IsRightButtonPressed || (Skin.Mac && e.KeyModifiers.HasFlag(KeyModifiers.Control)))
        {
            // Right click copies when that option is on and there is non-empty selected text; in
            // every other case it pastes.
            if (CopyRightClick && View.HasSelection && View.SelectedText.Length > 0) _ = CopySelection();
            else _ = Paste();
            e.Handled = true;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_selecting) return;
        var (cx, cy) = CellAt(e.GetPosition(this));
        View.ExtendSelection(cx, cy);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_selecting) return;
        _selecting = false;
        e.Pointer.Capture(null);
        // Press and release on the same cell is a click, not a selection, so the empty selection
        // is cleared and nothing is copied.
        if (View.SelStartX == View.SelEndX && View.SelStartY == View.SelEndY)
        {
            View.ClearSelection();
            InvalidateVisual();
            return;
        }
        if (CopyOnSelect) _ = CopySelection();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        e.Handled = true;
        // On the alternate screen, wheel motion becomes cursor-key input for the program instead
        // of moving the view.
        if (View.Buffer.AltScreen)
        {
            // В alt-screen приложениях дельта копится и уходит стрелками вверх/вниз.
            _wheelAcc += e.Delta.Y;
            // The cast truncates toward zero, so the remainder keeps its sign; a total of 2.5
            // sends two up keys and leaves 0.5.
            var lines = (int)_wheelAcc;
            _wheelAcc -= lines;
            // Positive totals send up and negative ones down; the O form is used when the program
            // has enabled application cursor keys.
            var key = lines > 0
                ? (View.Buffer.ApplicationCursorKeys ? "\x1bOA" : "\x1b[A")
                : (View.Buffer.ApplicationCursorKeys ? "\x1bOB" : "\x1b[B");
            for (var i = 0; i < Math.Abs(lines); i++)
                Send(System.Text.Encoding.UTF8.GetBytes(key));
            return;
        }
        // Обычный режим: 5 строк на шаг колеса.
        const int linesPerNotch = 5;
        // A trackpad delta of 0.3 adds 1.5, which scrolls one line now and carries 0.5 to the next
        // event.
        _wheelAcc += e.Delta.Y * linesPerNotch;
        var lines2 = (int)_wheelAcc; // дробь остаётся в аккумуляторе
        _wheelAcc -= lines2;
        if (lines2 == 0) return;
        // Positive counts move back into history, the same direction as the Up and PageUp bindings
        // below.
        View.ScrollView(lines2);
        ScrollChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Null when the control is not in a top-level window; copy and paste then return without doing
    /// anything.
    /// </summary>
    private IClipboard? Clipboard => TopLevel.GetTopLevel(this)?.Clipboard;

    public bool HasSelection => View.HasSelection && View.SelectedText.Length > 0;

    public async Task CopySelection()
    {
        var text = View.SelectedText;
        if (string.IsNullOrEmpty(text) || Clipboard == null) return;
        // Clipboard failures are swallowed; Notice fires only after a successful write.
        try { await Clipboard.SetTextAsync(text); Notice?.Invoke("Скопировано: " + text.Length + " симв."); } catch { }
    }

    public async Task Paste()
    {
        if (Clipboard == null) return;
        try
        {
            var text = await Clipboard.GetTextAsync();
            if (string.IsNullOrEmpty(text)) return;
            // Pasting first returns the view to the live screen and resyncs the scrollbar; the
            // encoding depends on the buffer's bracketed-paste mode.
            View.ScrollToBottom();
            ScrollChanged?.Invoke();
            Send(TermInput.EncodePaste(text, View.Buffer.BracketedPaste));
        }
        catch { }
    }

    /// <summary>
    /// Selects from the first to the last visible cell coordinates and repaints without copying.
    /// </summary>
    public void SelectAll() { View.BeginSelection(0, 0); View.ExtendSelection(View.Cols - 1, View.Rows - 1); InvalidateVisual(); }

    /// <summary>
    /// Keys not listed map to None, which OnKeyDown treats as having no escape string; F1 to F12
    /// are mapped by offset, relying on both enums listing them consecutively.
    /// </summary>
    private static TermKey ToTermKey(Key k) => k switch
    {
        Key.Back => TermKey.Backspace, Key.Tab => TermKey.Tab, Key.Escape => TermKey.Escape,
        Key.Return => TermKey.Enter, Key.Up => TermKey.Up, Key.Down => TermKey.Down,
        Key.Left => TermKey.Left, Key.Right => TermKey.Right, Key.Home => TermKey.Home,
        Key.End => TermKey.End, Key.Insert => TermKey.Insert, Key.Delete => TermKey.Delete,
        Key.PageUp => TermKey.PageUp, Key.PageDown => TermKey.PageDown,
        _ => (k >= Key.F1 && k <= Key.F12) ? (TermKey)((int)TermKey.F1 + (k - Key.F1)) : TermKey.None,
    };

    /// <summary>
    /// Letters map to lowercase by offset and the listed keys to fixed characters; other keys take
    /// the first character of KeySymbol, or NUL when it is empty, which OnKeyDown treats as nothing
    /// to send.
    /// </summary>
    private static char CtrlSymbol(Key k, string? symbol)
    {
        if (k >= Key.A && k <= Key.Z) return (char)('a' + (k - Key.A));
        return k switch
        {
            Key.Space => ' ', Key.OemOpenBrackets => '[', Key.OemCloseBrackets => ']',
            Key.OemBackslash or Key.Oem5 => '\\', Key.D2 => '2', Key.D6 => '6', Key.OemMinus => '-',
            _ => string.IsNullOrEmpty(symbol) ? '\0' : symbol![0],
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var mods = e.KeyModifiers;
        bool ctrl = mods.HasFlag(KeyModifiers.Control);
        bool shift = mods.HasFlag(KeyModifiers.Shift);
        bool alt = mods.HasFlag(KeyModifiers.Alt);
        bool meta = mods.HasFlag(KeyModifiers.Meta);

        // Command shortcuts are handled first and never reach the terminal-key mapping below;
        // unmatched ones go to the base handler.
        if (meta) // macOS ⌘-сочетания
        {
            switch (e.Key)
            {
                case Key.C: _ = CopySelection(); e.Handled = true; break;
                case Key.V: _ = Paste(); e.Handled = true; break;
                case Key.A: SelectAll(); e.Handled = true; break;
                // Clears the local view and also sends a single control byte to the remote side.
                case Key.K: Clear(); Send(new[] { (byte)0x0C }); e.Handled = true; break;
                case Key.Up or Key.PageUp:
                    // Up moves one line back; PageUp moves a screen less one line, so one line of
                    // the previous page stays in view.
                    View.ScrollView(e.Key == Key.Up ? 1 : View.Rows - 1);
                    ScrollChanged?.Invoke(); InvalidateVisual(); e.Handled = true; break;
                case Key.Down or Key.PageDown:
                    View.ScrollView(e.Key == Key.Down ? -1 : 1 - View.Rows);
                    ScrollChanged?.Invoke(); InvalidateVisual(); e.Handled = true; break;
                // Left, Right and Backspace each send a single control byte instead of a mapped
                // escape string.
                case Key.Left: Send(new[] { (byte)0x01 }); e.Handled = true; break;
                case Key.Right: Send(new[] { (byte)0x05 }); e.Handled = true; break;
                case Key.Back: Send(new[] { (byte)0x15 }); e.Handled = true; break;
            }
            if (!e.Handled) base.OnKeyDown(e);
            return;
        }

        // Copy and paste shortcuts are checked before key mapping, so Ctrl+Shift+C and Ctrl+Insert
        // never reach the terminal as keys.
        if (CopyCtrlShift && ctrl && shift && e.Key == Key.C) { CopySelection(); e.Handled = true; return; }
        if (CopyCtrlShift && ctrl && shift && e.Key == Key.V) { _ = Paste(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.Insert) { CopySelection(); e.Handled = true; return; }
        if (shift && e.Key == Key.Insert) { _ = Paste(); e.Handled = true; return; }
        // Plain Ctrl+C copies only with that option on and text selected; otherwise it falls
        // through and is sent as a control character.
        if (CopyCtrlC && ctrl && !shift && e.Key == Key.C && HasSelection) { CopySelection(); e.Handled = true; return; } // Ctrl+C при выделении = копия
        if (shift && e.Key == Key.PageUp) { View.ScrollView(View.Rows - 1); ScrollChanged?.Invoke(); InvalidateVisual(); e.Handled = true; return; }
        if (shift && e.Key == Key.PageDown) { View.ScrollView(1 - View.Rows); ScrollChanged?.Invoke(); InvalidateVisual(); e.Handled = true; return; }

        var tk = ToTermKey(e.Key);
        // Mapped keys get an escape string from TermInput, which also takes Shift and the
        // application cursor mode into account.
        var esc = tk != TermKey.None ? TermInput.Map(tk, shift, View.Buffer.ApplicationCursorKeys) : null;
        byte[]? bytes = null;
        if (esc != null)
        {
            bytes = System.Text.Encoding.UTF8.GetBytes(esc);
            // Alt overrides the mapped string: Alt+Backspace sends a single control byte, and
            // Alt+Left/Right send the word-motion escapes.
            if (alt && tk == TermKey.Backspace) bytes = new byte[] { 0x17 };
            else if (alt && (tk == TermKey.Left || tk == TermKey.Right))
                bytes = System.Text.Encoding.UTF8.GetBytes(tk == TermKey.Left ? "\x1bb" : "\x1bf"); // Word-navigation
        }
        else if (ctrl && !alt)
        {
            // Ctrl without Alt turns letters and the listed symbols into control characters;
            // Ctrl+Alt combinations fall through to the base handler.
            char sym = CtrlSymbol(e.Key, e.KeySymbol);
            if (sym != '\0') bytes = TermInput.CtrlChar(sym); // Ctrl+клавиша → управляющий символ
        }

        if (bytes != null)
        {
            // Any sent input snaps back to the live screen, drops a finished selection and
            // restarts the blink on its visible phase.
            if (View.ViewOffset != 0) { View.ScrollToBottom(); ScrollChanged?.Invoke(); }
            if (View.HasSelection && !_selecting) View.ClearSelection();
            _blink = true;
            Send(bytes);
            InvalidateVisual();
            e.Handled = true;
        }
        else base.OnKeyDown(e);
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        // Printable text arrives here separately from OnKeyDown; an empty encoding sends nothing
        // and leaves the view as it is.
        var bytes = TermInput.EncodeTyped(e.Text);
        if (bytes.Length == 0) return;
        if (View.ViewOffset != 0) { View.ScrollToBottom(); ScrollChanged?.Invoke(); }
        if (View.HasSelection && !_selecting) View.ClearSelection();
        _blink = true;
        Send(bytes);
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Focus changes repaint because the cursor is drawn only while focused; gaining focus also
    /// shows it at once.
    /// </summary>
    protected override void OnGotFocus(GotFocusEventArgs e) { base.OnGotFocus(e); _blink = true; InvalidateVisual(); }
    protected override void OnLostFocus(Avalonia.Interactivity.RoutedEventArgs e) { base.OnLostFocus(e); InvalidateVisual(); }
}
