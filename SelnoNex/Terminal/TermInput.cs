namespace SelnoNex.Terminal;

/// <summary>
/// Translates keystrokes into the byte sequences a POSIX terminal expects:
/// UTF-8 for text and xterm control sequences for keys.
/// </summary>
public static class TermInput
{
    /// <summary>Maps a key (with modifiers) to its escape sequence, or null if the key
    /// has no terminal meaning.</summary>
    public static string? Map(TermKey key, bool shift, bool applicationCursorKeys)
    {
        bool app = applicationCursorKeys;
        return key switch
        {
            TermKey.Backspace => "\x7F",
            TermKey.Tab => shift ? "\x1b[Z" : "\t",   // Shift-Tab = back-tab
            TermKey.Escape => "\x1b",
            TermKey.Enter => "\r",
            TermKey.Up => app ? "\x1bOA" : "\x1b[A",
            TermKey.Down => app ? "\x1bOB" : "\x1b[B",
            TermKey.Right => app ? "\x1bOC" : "\x1b[C",
            TermKey.Left => app ? "\x1bOD" : "\x1b[D",
            TermKey.Home => app ? "\x1bOH" : "\x1b[H",
            TermKey.End => app ? "\x1bOF" : "\x1b[F",
            TermKey.Insert => shift ? null : "\x1b[2~", // Shift-Insert = paste
            TermKey.Delete => "\x1b[3~",
            TermKey.PageUp => "\x1b[5~",
            TermKey.PageDown => "\x1b[6~",
            TermKey.F1 => "\x1bOP",
            TermKey.F2 => "\x1bOQ",
            TermKey.F3 => "\x1bOR",
            TermKey.F4 => "\x1bOS",
            TermKey.F5 => "\x1b[15~",
            TermKey.F6 => "\x1b[17~",
            TermKey.F7 => "\x1b[18~",
            TermKey.F8 => "\x1b[19~",
            TermKey.F9 => "\x1b[20~",
            TermKey.F10 => "\x1b[21~",
            TermKey.F11 => "\x1b[23~",
            TermKey.F12 => "\x1b[24~",
            _ => null,
        };
    }

    /// <summary>Ctrl+<c>: the control code for a letter/punctuation key, or null.</summary>
    public static byte[]? CtrlChar(char c)
    {
        if (c >= 'a' && c <= 'z') c = (char)(c - 32);
        if (c >= 'A' && c <= 'Z') return [(byte)(c - 'A' + 1)];
        return c switch
        {
            ' ' or '2' or '@' => [0x00],
            '[' => [0x1b],
            '\\' => [0x1c],
            ']' => [0x1d],
            '6' or '^' => [0x1e],
            '-' or '_' => [0x1f],
            _ => null,
        };
    }

    /// <summary>
    /// Paste payload. With bracketed paste enabled the text is wrapped so a pasted
    /// Enter is not taken as a command execution.
    /// </summary>
    public static byte[] EncodePaste(string text, bool bracketed)
    {
        if (string.IsNullOrEmpty(text)) return [];
        // Normalise line endings: the tty expects CR for Enter.
        string normalised = text.Replace("\r\n", "\n").Replace('\n', '\r');
        // Inside the brackets ESC is dropped, so pasted text can't end the paste early.
        if (bracketed) normalised = normalised.Replace("\x1b", "");
        string payload = bracketed ? "\x1b[200~" + normalised + "\x1b[201~" : normalised;
        return System.Text.Encoding.UTF8.GetBytes(payload);
    }

    /// <summary>
    /// Typed text: UTF-8, with control characters and the function-key private-use
    /// range (U+F700..U+F8FF) dropped.
    /// </summary>
    public static byte[] EncodeTyped(string text)
    {
        if (string.IsNullOrEmpty(text)) return [];

        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char ch in text)
        {
            if (ch is >= ' ' and not '\u007f' and < '\uf700' or > '\uf8ff')
                sb.Append(ch);
        }
        return sb.Length == 0
            ? []
            : System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }
}
