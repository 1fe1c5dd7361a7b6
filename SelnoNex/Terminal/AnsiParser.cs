using System;
using System.Collections.Generic;

namespace SelnoNex.Terminal;

/// <summary>
/// Streaming ANSI/VT parser driving a TerminalBuffer.
///
/// State machine: Ground -> ESC -> [ (CSI params) / ] (OSC) / P (DCS) / charset (ESC ( X)
/// </summary>
internal sealed class AnsiParser
{
    private enum State
    {
        Ground, Escape, Csi, Osc, Charset, Dcs
    }

    private readonly TerminalBuffer _buf;
    private State _state = State.Ground;

    // CSI accumulation
    private readonly List<int> _params = new();
    private int _curParam = -1;
    private bool _csiQ;        // '?' prefix seen
    private char _csiPrivate;  // '>' or '=' prefix, or an intermediate byte (' ', '!', '$', ...)
    private bool _csiSub;      // inside colon sub-parameters (SGR 4:3, 38:2::r:g:b)
    private readonly System.Text.StringBuilder _osc = new();

    // Streaming UTF-8 decode: an SSH channel read can end mid-codepoint and
    // Encoding.UTF8.GetChars(byte[], n) does not preserve decoder state across
    // calls, so a split codepoint would emit two replacement chars. Decoding
    // byte-by-byte sidesteps that without a stateful System.Text.Decoder.
    private int _utfCp;
    private int _utfLen;   // total length of the sequence in progress (2..4)
    private int _utfNeed;  // continuation bytes still expected

    public AnsiParser(TerminalBuffer buffer) => _buf = buffer;

    /// <summary>Feeds raw bytes from the SSH channel.</summary>
    public void Feed(byte[] data, int count)
    {
        for (int i = 0; i < count; i++)
            FeedByte(data[i]);
    }

    private void FeedByte(byte b)
    {
        if (_utfNeed > 0)
        {
            // Inside a multi-byte sequence only continuation bytes are valid; any
            // other byte aborts it and is re-fed on its own.
            if ((b & 0xC0) != 0x80)
            {
                _utfNeed = 0;
                FeedByte(b);
                return;
            }
            _utfCp = (_utfCp << 6) | (b & 0x3F);
            if (--_utfNeed == 0)
            {
                int cp = _utfCp;
                int min = _utfLen == 2 ? 0x80 : (_utfLen == 3 ? 0x800 : 0x10000);
                // Reject overlongs, C1 controls (0x80-0x9F) -- 0x9B in particular
                // would trigger the parser's 7-bit C1 CSI handling and eat text
                // -- and surrogate-half code points.
                if (cp >= min && cp >= 0xA0 && cp <= 0x10FFFF && !(cp >= 0xD800 && cp <= 0xDFFF))
                {
                    // An OSC string (window title) takes the character instead of the screen.
                    if (_state != State.Osc) _buf.PutCodepoint(cp);
                    else if (_osc.Length < 2048) _osc.Append(char.ConvertFromUtf32(cp));
                }
            }
            return;
        }
        if (_state is State.Ground or State.Osc && b is >= 0xC2 and <= 0xF4)
        {
            _utfLen = b < 0xE0 ? 2 : (b < 0xF0 ? 3 : 4);
            _utfNeed = _utfLen - 1;
            // 0xC0/0xC1 (overlong leads) fall outside the range above.
            _utfCp = b & Utf8LeadMask(_utfLen);
            return;
        }
        switch (_state)
        {
            case State.Ground:
                Ground(b);
                break;
            case State.Escape:
                Escape(b);
                break;
            case State.Csi:
                Csi(b);
                break;
            case State.Osc:
                Osc(b);
                break;
            case State.Charset:
                // ESC ( B, ESC ) 0, etc -- designate G0/G1; we render everything as
                // ASCII/UTF-8 so the designation byte is simply consumed.
                _state = State.Ground;
                break;
            case State.Dcs:
                // Device control strings (sixel, DECRQSS replies): swallow until ST.
                if (b == 0x1B) _state = State.Escape;
                else if (b == 0x07) _state = State.Ground;
                break;
        }
    }

    // Payload mask for a UTF-8 lead byte, by the length of its sequence.
    private static int Utf8LeadMask(int len) => len == 2 ? 0x1F : (len == 3 ? 0x0F : 0x07);

    private void Ground(byte b)
    {
        switch (b)
        {
            case 0x08: _buf.Backspace(); return;            // BS
            case 0x09: _buf.Tab(); return;                  // HT
            case 0x0A or 0x0B or 0x0C: _buf.LineFeed(); return;  // LF VT FF
            case 0x0D: _buf.CarriageReturn(); return;       // CR
            case 0x07: return;                              // BEL (we don't beep)
            case 0x0E or 0x0F: return;                      // SO/SI charset shifts
            case 0x1B: _state = State.Escape; return;       // ESC
        }
        if (b >= 0x20)
            _buf.PutChar((char)b);
        // Other C0 controls are ignored.
    }

    private void Escape(byte b)
    {
        switch ((char)b)
        {
            case '[':
                _state = State.Csi;
                _params.Clear();
                _curParam = -1;
                _csiQ = false;
                _csiPrivate = '\0';
                _csiSub = false;
                return;
            case ']':
                _state = State.Osc;
                _osc.Clear();
                return;
            case 'P':
                _state = State.Dcs;
                return;
            case '\\':  // String Terminator: ESC \ only ends OSC/DCS strings, therefore no-op here
                _state = State.Ground;
                return;
            case '(' or ')' or '*' or '+':
                _state = State.Charset;
                return;
            case '7':
                _buf.SaveCursor();
                _state = State.Ground;
                return;
            case '8':
                _buf.RestoreCursor();
                _state = State.Ground;
                return;
            case 'D':  // Index
                _buf.LineFeed();
                _state = State.Ground;
                return;
            case 'M':  // Reverse index
                _buf.ReverseIndex();
                _state = State.Ground;
                return;
            case 'E':  // Next line
                _buf.CarriageReturn();
                _buf.LineFeed();
                _state = State.Ground;
                return;
            case 'c':  // RIS: full reset
                _buf.Reset();
                _state = State.Ground;
                return;
            case '=':
                _buf.ApplicationKeypad = true;
                _state = State.Ground;
                return;
            case '>':
                _buf.ApplicationKeypad = false;
                _state = State.Ground;
                return;
            default:
                _state = State.Ground;
                return;
        }
    }

    private void Osc(byte b)
    {
        // BEL or 8-bit ST ends the string.
        if (b == 0x07 || b == 0x9C)
        {
            ApplyOsc();
            _state = State.Ground;
            return;
        }
        if (b == 0x1B)
        {
            // ESC starts the 7-bit ST (ESC \); the Escape state consumes the backslash.
            ApplyOsc();
            _state = State.Escape;
            return;
        }
        if (_osc.Length < 2048)
            _osc.Append((char)b);
    }

    /// <summary>OSC 0/2: window title. Everything else (color queries, OSC 4/10/11) is ignored.</summary>
    private void ApplyOsc()
    {
        string s = _osc.ToString();
        int semi = s.IndexOf(';');
        if (semi < 0) return;
        _ = int.TryParse(s[..semi], out int ps);
        if (ps == 0 || ps == 2)
            _buf.WindowTitle = s[(semi + 1)..];
    }

    private void Csi(byte b)
    {
        char ch = (char)b;
        if (ch == '?')
        {
            _csiQ = true;
            return;
        }
        if (ch == '>')
        {
            // CSI > ... (secondary DA, modifyOtherKeys): ignored
            _csiPrivate = ch;
            return;
        }
        // Intermediate bytes (0x20-0x2F: cursor shape "CSI 2 SP q", DECSTR "CSI ! p") mark a
        // sequence that is ignored like the private ones; the final byte still ends it.
        if (ch is '=' or (>= ' ' and <= '/'))
        {
            _csiPrivate = ch;
            return;
        }
        if (ch == ':')
        {
            _csiSub = true;
            return;
        }
        if (ch is >= '0' and <= '9')
        {
            if (_csiSub) return;   // sub-parameters are skipped, the main parameter stays
            if (_curParam < 0) _curParam = 0;
            _curParam = _curParam * 10 + (ch - '0');
            return;
        }
        if (ch == ';')
        {
            _params.Add(_curParam < 0 ? -1 : _curParam);
            _curParam = -1;
            _csiSub = false;
            return;
        }
        // Final byte: commit the current parameter and dispatch. Empty params stay -1 ("default").
        _params.Add(_curParam < 0 ? -1 : _curParam);
        _curParam = -1;
        DispatchCsi(ch);
        _state = State.Ground;
    }

    private int P(int index, int fallback)
    {
        if (index >= _params.Count) return fallback;
        int v = _params[index];
        return v < 0 ? fallback : v;
    }

    private void DispatchCsi(char cmd)
    {
        if (_csiPrivate != '\0') return;
        if (_csiQ)
        {
            Private(cmd);
            return;
        }
        switch (cmd)
        {
            case 'A':
                _buf.MoveCursor(0, -Math.Max(1, P(0, 1)));        // CUU
                break;
            case 'B':
                _buf.MoveCursor(0, Math.Max(1, P(0, 1)));         // CUD
                break;
            case 'C':
                _buf.MoveCursor(Math.Max(1, P(0, 1)), 0);         // CUF
                break;
            case 'D':
                _buf.MoveCursor(-Math.Max(1, P(0, 1)), 0);        // CUB
                break;
            case 'E':
                _buf.MoveCursor(0, Math.Max(1, P(0, 1)));         // CNL
                _buf.CarriageReturn();
                break;
            case 'F':
                _buf.MoveCursor(0, -Math.Max(1, P(0, 1)));        // CPL
                _buf.CarriageReturn();
                break;
            case 'G':
                _buf.CursorX = Math.Max(0, Math.Min(_buf.Cols - 1, P(0, 1) - 1)); // CHA
                break;
            case 'H' or 'f':
                _buf.SetCursor(Math.Max(0, P(0, 1) - 1), Math.Max(0, P(1, 1) - 1)); // CUP
                break;
            case 'd':
                _buf.SetCursor(Math.Max(0, P(0, 1) - 1), _buf.CursorX); // VPA
                break;
            case 'J':
                _buf.EraseInDisplay(P(0, 0));                     // ED
                break;
            case 'K':
                _buf.EraseInLine(P(0, 0));                        // EL
                break;
            case 'L':
                _buf.InsertLines(P(0, 1));                        // IL
                break;
            case 'M':
                _buf.DeleteLines(P(0, 1));                        // DL
                break;
            case 'P':
                _buf.DeleteChars(P(0, 1));                        // DCH
                break;
            case 'X':
                _buf.EraseChars(P(0, 1));                         // ECH
                break;
            case '@':
                _buf.InsertChars(P(0, 1));                        // ICH
                break;
            case 'S':
                _buf.ScrollUp(P(0, 1));                           // SU
                break;
            case 'T':
                _buf.ScrollDown(P(0, 1));                         // SD
                break;
            case 'r':                                         // DECSTBM
                _buf.SetScrollRegion(Math.Max(0, P(0, 1) - 1), Math.Max(0, P(1, _buf.Rows) - 1));
                break;
            case 'm':                                         // SGR
                Sgr();
                break;
            case 's':                                         // DECSC
                _buf.SaveCursor();
                break;
            case 'u':                                         // DECRC
                _buf.RestoreCursor();
                break;
            case 'h' when P(0, 0) == 4:                       // IRM insert mode
                _buf.InsertMode = true;
                break;
            case 'l' when P(0, 0) == 4:
                _buf.InsertMode = false;
                break;
                // Cursor style / keyboard / reports: harmless no-ops.
            case 'h' or 'l' or 'n' or 'c' or 't' or 'e' or 'a' or 'g' or 'i': break;
        }
    }

    /// <summary>CSI ? Pm h/l: DEC private modes: alternate screen, bracketed paste,
    /// application cursor keys and autowrap.</summary>
    private void Private(char cmd)
    {
        bool enable = cmd == 'h';
        switch (cmd)
        {
            case 'h' or 'l':
                foreach (int raw in _params)
                {
                    int p = raw < 0 ? 0 : raw;
                    switch (p)
                    {
                        case 1:  // DECCKM cursor keys mode
                            _buf.ApplicationCursorKeys = enable; break;
                        case 7:  // DECAWM autowrap
                            _buf.AutoWrap = enable; break;
                        case 25: // DECTCEM cursor visible
                            _buf.CursorVisible = enable; break;
                        case 47 or 1047 or 1049:
                            // Alternate screen, with the cursor saved on entry and
                            // restored on exit for all three modes.
                            if (enable) _buf.SaveCursor();
                            _buf.UseAltScreen(enable);
                            if (!enable) _buf.RestoreCursor();
                            break;
                        case 2004: // bracketed paste
                            _buf.BracketedPaste = enable; break;
                        case 12: // cursor blink
                            break;
                    }
                }
                break;
        }
    }

    /// <summary>Select Graphic Rendition: colors, bold, underline and inverse.</summary>
    private void Sgr()
    {
        if (_params.Count == 0 || (_params.Count == 1 && _params[0] < 0))
        {
            _buf.ResetSgr();
            return;
        }
        for (int i = 0; i < _params.Count; i++)
        {
            int p = _params[i] < 0 ? 0 : _params[i];
            switch (p)
            {
                case 0:
                    _buf.ResetSgr(); continue;
                case 1:
                    _buf.Bold = true; continue;
                case 2:
                    continue; // faint - ignore
                case 3:
                    continue; // italic - ignore
                case 4:
                    _buf.Underline = true; continue;
                case 7:
                    _buf.Inverse = true; continue;
                case 22:
                    _buf.Bold = false; continue;
                case 24:
                    _buf.Underline = false; continue;
                case 27:
                    _buf.Inverse = false; continue;
                case 39:
                    _buf.Fg = 7; continue;
                case 49:
                    _buf.Bg = 0; continue;
            }
            if (p >= 30 && p <= 37)
                _buf.Fg = p - 30;
            else if (p >= 40 && p <= 47)
                _buf.Bg = p - 40;
            else if (p >= 90 && p <= 97)
                _buf.Fg = p - 90 + 8;
            else if (p >= 100 && p <= 107)
                _buf.Bg = p - 100 + 8;
            else if (p == 38 || p == 48)
            {
                // Extended color: 38;5;N / 48;5;N (256-color index) or 38;2;r;g;b (direct RGB).
                bool fg = p == 38;
                // "38;5;N" indexed-color form (256-color palette):
                if (i + 1 < _params.Count && _params[i + 1] == 5 && i + 2 < _params.Count)
                {
                    int idx = _params[i + 2];
                    if (idx is >= 0 and <= 255)
                    {
                        if (fg) _buf.Fg = idx; else _buf.Bg = idx;
                    }
                    i += 2;
                } // direct RGB ignored for now: 38;2;r;g;b, skip params
                else if (i + 1 < _params.Count && _params[i + 1] == 2 && i + 4 < _params.Count)
                {
                    i += 4;
                }
            }
        }
    }
}
