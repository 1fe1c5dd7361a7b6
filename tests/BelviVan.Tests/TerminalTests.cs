/*
 * Unit-tests the terminal core with no server. TermView owns a TerminalBuffer, and Feed parses
 * text or raw bytes into cells that tests read back through Buffer.Get or CellAtView. Row turns
 * one buffer line into text with trailing blanks trimmed. TermInput cases check how keys, control
 * characters, pastes and typed text are encoded as bytes for the session.
 */
using System.Text;
using SelnoNex.Terminal;

namespace BelviVan.Tests;

/// <summary>The terminal core under the tabs: parser, screen buffer, view and input encoding.</summary>
public class TerminalTests
{
    private static string Row(TerminalBuffer b, int y) =>
        new string(Enumerable.Range(0, b.Cols).Select(x => b.Get(x, y).Char).ToArray()).TrimEnd();

    private static TermView Fed(string text, int cols = 20, int rows = 8)
    {
        var v = new TermView(cols, rows);
        v.Feed(text);
        return v;
    }

    [Fact]
    public void SgrSetsColoursAndAttributesAndResets()
    {
        var b = Fed("\x1b[1;31mA\x1b[38;5;200;48;5;17mB\x1b[7;4mC\x1b[0mD\x1b[38;2;1;2;3;32mE").Buffer;
        Assert.Equal((1, true), (b.Get(0, 0).Fg, b.Get(0, 0).Bold));
        Assert.Equal((200, 17), (b.Get(1, 0).Fg, b.Get(1, 0).Bg));
        Assert.True(b.Get(2, 0).Inverse && b.Get(2, 0).Underline);
        // After SGR 0, D has the default foreground 7, background 0 and no bold.
        Assert.Equal((7, 0, false), (b.Get(3, 0).Fg, b.Get(3, 0).Bg, b.Get(3, 0).Bold));
        Assert.Equal(2, b.Get(4, 0).Fg);   // direct RGB is skipped, the colour after it applies
        b = Fed("\x1b[2 q\x1b[4:3mF").Buffer;   // cursor shape (intermediate byte), colon sub-parameter
        Assert.True(b.Get(0, 0).Char == 'F' && b.Get(0, 0).Underline);
    }

    [Fact]
    public void CursorMovesAndErasesFollowCsi()
    {
        // CUP 1;7 with EL erases " world" from column 6. On row 2, "xy" fills columns 2 and 3. CUB
        // moves back to column 3, ICH pushes 'y' to column 4, and 'Z' lands in column 3, giving "
        // xZy".
        var b = Fed("hello world\x1b[1;7H\x1b[K\x1b[2;3Hxy\x1b[D\x1b[@Z").Buffer;
        Assert.Equal("hello", Row(b, 0));
        Assert.Equal("  xZy", Row(b, 1));
        // ED 0 from the start of row 2 clears rows 2 and 3 and leaves row 1.
        var v = Fed("line1\r\nline2\r\nline3\x1b[2;1H\x1b[J");
        Assert.Equal(("line1", "", ""), (Row(v.Buffer, 0), Row(v.Buffer, 1), Row(v.Buffer, 2)));
        // The cursor goes to column 1 of row 1, and DCH 2 removes "in" from "line1", leaving
        // "le1".
        v.Feed("\x1b[1;2H\x1b[2P");
        Assert.Equal("le1", Row(v.Buffer, 0));
    }

    [Fact]
    public void Utf8SplitAcrossFeedsAndWideGlyphsAndBadBytes()
    {
        var v = new TermView(20, 8);
        byte[] bytes = Encoding.UTF8.GetBytes("я😀!");
        // The first feed holds only half of 'я', so the decoder must carry the partial byte into
        // the next Feed call.
        v.Feed(bytes.Take(1).ToArray(), 1);
        v.Feed(bytes.Skip(1).ToArray(), bytes.Length - 1);
        var b = v.Buffer;
        Assert.Equal('я', b.Get(0, 0).Char);
        // The emoji is a surrogate pair, kept as Char and Low in one cell. Being wide, it also
        // takes column 2 as a continuation cell, so '!' lands in column 3.
        Assert.Equal("😀", new string(new[] { b.Get(1, 0).Char, b.Get(1, 0).Low }));
        Assert.True(b.Get(2, 0).Cont);
        Assert.Equal('!', b.Get(3, 0).Char);
        // A C1 CSI encoded as UTF-8 prints nothing and eats no text; a cut sequence is dropped.
        v.Feed(new byte[] { 0xC2, 0x9B, (byte)'a', 0xE2, 0x82, (byte)'b' }, 6);
        v.BeginSelection(0, 0);
        v.ExtendSelection(19, 0);
        // 'a' and 'b' sit in columns 4 and 5. The selected text skips the continuation cell and
        // drops trailing blanks.
        Assert.Equal("я😀!ab", v.SelectedText);
    }

    [Fact]
    public void ScrollRegionAltScreenTitleAndModes()
    {
        // The region covers rows 2 to 4. Writing at its bottom row and sending CRLF twice scrolls
        // x, y and z up inside the region, so row 3 holds y and row 4 holds z, while "top" on row
        // 1 stays put.
        var v = Fed("\x1b]0;my title\x07top\x1b[2;4r\x1b[4;1Hx\r\ny\r\nz", rows: 12);
        var b = v.Buffer;
        Assert.Equal("my title", b.WindowTitle);
        Assert.Equal(("top", "y", "z"), (Row(b, 0), Row(b, 2), Row(b, 3)));
        v.Feed("\x1b]2;Мир\x1b\\");
        Assert.Equal("Мир", b.WindowTitle);

        // CUP to row 11 comes before 1049h so that this cursor position is saved. The alternate
        // screen then shows "ALT" on its first row.
        v.Feed("\x1b[r\x1b[11;1H\x1b[?1049h\x1b[?1h\x1b[?2004hALT");
        Assert.True(b.AltScreen && b.ApplicationCursorKeys && b.BracketedPaste);
        Assert.Equal("ALT", Row(b, 0));
        v.Feed(string.Concat(Enumerable.Repeat("\r\n", 12)));
        Assert.Equal(0, b.HistoryCount);   // neither region nor alternate-screen scrolling is history
        v.Resize(20, 8);
        v.Feed("\x1b[?1049l!");           // the cursor saved on row 11 comes back inside 8 rows
        Assert.False(b.AltScreen);
        // The saved cursor on row index 10 is clamped to index 7 in an 8-row view, so '!' lands on
        // the last row.
        Assert.Equal(("top", "!"), (Row(b, 0), Row(b, 7)));
    }

    [Fact]
    public void HistoryViewOffsetAndSelection()
    {
        var v = new TermView(20, 8);
        for (int i = 0; i < 12; i++) v.Feed("line" + i + "\r\n");
        // Twelve lines, each ending in CRLF, make 13 lines counting the empty last one. Eight fit
        // on screen, so 5 go to history.
        Assert.Equal(5, v.Buffer.HistoryCount);
        v.ScrollView(3);
        v.Feed("more\r\n");
        // The extra line pushes history to 6 and the offset from 3 to 4, so the same content stays
        // in view.
        Assert.Equal(4, v.ViewOffset);                // scrolled back: new output doesn't move the view
        // With 6 history lines and an offset of 4, the top visible row is history index 2, which
        // is "line2".
        Assert.Equal("line2", new string(Enumerable.Range(0, 5).Select(x => v.CellAtView(x, 0).Char).ToArray()));
        v.ScrollToBottom();

        v.Clear();
        v.Feed("one two\r\nthree");
        v.BeginSelection(4, 0);
        v.ExtendSelection(2, 1);
        // The selection runs from column 4 of row 0 to column 2 of row 1, inclusive: "two", then
        // "thr".
        Assert.Equal("two\nthr", v.SelectedText);
        Assert.True(v.SelectWord(1, 1));
        Assert.Equal("three", v.SelectedText);
        // Column 15 of row 0 is blank, so there is no word to select.
        Assert.False(v.SelectWord(15, 0));
        // Resize reports false when the size is unchanged. A real change returns true and drops
        // the selection.
        Assert.False(v.Resize(20, 8));
        Assert.True(v.Resize(30, 10));
        Assert.False(v.HasSelection);
    }

    [Fact]
    public void InputMapsKeysControlsPasteAndTypedText()
    {
        Assert.Equal("\x1b[A", TermInput.Map(TermKey.Up, false, false));
        // The third argument switches to application cursor mode, which turns CSI A into SS3 A.
        // The second argument is Shift, which makes Tab the back-tab CSI Z.
        Assert.Equal("\x1bOA", TermInput.Map(TermKey.Up, false, true));
        Assert.Equal("\x1b[Z", TermInput.Map(TermKey.Tab, true, false));
        Assert.Equal("\x7F", TermInput.Map(TermKey.Backspace, false, false));
        Assert.Null(TermInput.Map(TermKey.Insert, true, false));
        // 'c' is 0x63, and masking with 0x1F gives 3. '[' (0x5B) gives 0x1B, and '1' has no
        // control form.
        Assert.Equal(new byte[] { 3 }, TermInput.CtrlChar('c'));
        Assert.Equal(new byte[] { 0x1b }, TermInput.CtrlChar('['));
        Assert.Null(TermInput.CtrlChar('1'));
        // CRLF and LF become CR. Bracketed mode wraps the text in 200~ and 201~ markers.
        Assert.Equal("\x1b[200~a\rb\x1b[201~", Encoding.UTF8.GetString(TermInput.EncodePaste("a\r\nb", true)));
        Assert.Equal("a\rb", Encoding.UTF8.GetString(TermInput.EncodePaste("a\nb", false)));
        // ESC bytes inside a paste are stripped, so pasted text cannot send its own 201~ and end
        // bracketed mode early.
        Assert.Equal("\x1b[200~[31mred[0m\x1b[201~", Encoding.UTF8.GetString(TermInput.EncodePaste("\x1b[31mred\x1b[0m", true)));
        // Control characters (0x01, 0x7F) and the private-use U+F700 are dropped, while letters
        // and the space pass through.
        Assert.Equal("ok ю", Encoding.UTF8.GetString(TermInput.EncodeTyped("o\u0001k\u007f \uf700ю")));
    }
}
