/*
 * Defines terminal colour themes and maps colour indexes to Color values: 0-15 come from the
 * theme's own palette, 16-255 from one shared table, and a negative index gives the theme
 * foreground. TermThemes builds each built-in theme through Make, which derives the bright half of
 * the palette from six base colours. It keeps the active theme in Current, and Select changes it
 * by id, falling back to the first theme.
 */
using System.Drawing;

namespace SelnoNex.Terminal;

/// <summary>A named terminal colorscheme: the 16 ANSI colors plus default
/// foreground/background/cursor/selection. 256-color indices 16-255 are the
/// standard fixed xterm cube + grayscale ramp, so those stay fixed.</summary>
internal sealed class TermTheme
{
    public string Id { get; }
    public string Name { get; }
    public Color Background { get; }
    public Color Foreground { get; }
    public Color Cursor { get; }
    public Color Selection { get; }

    private readonly Color[] _ansi;   // 0-15

    /// <summary>
    /// The array passed in is stored by reference, and slots 0 and 7 are overwritten with bg and
    /// fg, so the caller's array changes too.
    /// </summary>
    public TermTheme(string id, string name, Color bg, Color fg, Color cursor, Color selection, Color[] ansi16)
    {
        Id = id; Name = name;
        Background = bg; Foreground = fg; Cursor = cursor; Selection = selection;
        _ansi = ansi16;
        _ansi[0] = bg;   // "black" is the theme background
        _ansi[7] = fg;   // "white" is the theme foreground
    }

    public Color Get(int index, bool bold = false)
    {
        if (index < 0) return Foreground; // terminal default fg
        // Bold brightens only the eight basic colours: Get(1, true) returns slot 9. Indexes of 256
        // and up fall back to Foreground.
        if (index < 8 && bold) index += 8;
        if (index < 16) return _ansi[index];
        // Slots 0-15 of Cube stay default, but they are never read because lower indexes return
        // earlier.
        if (index < 256) return TermThemes.Cube[index];
        return Foreground;
    }

    public override string ToString() => Name;
}

internal static class TermThemes
{
    // Fixed xterm-256: indices 16-231 are a 6x6x6 color cube, 232-255 a 24-step
    // grayscale ramp. Identical in every terminal, so shared rather than per-theme.
    public static readonly Color[] Cube = BuildCube();
    private static Color[] BuildCube()
    {
        var c = new Color[256];
        // Each cube channel takes one of six levels, with index = 16 + 36r + 6g + b; e.g. 196 is
        // r=5, g=0, b=0, which gives (255, 0, 0).
        int[] steps = { 0, 95, 135, 175, 215, 255 };
        int i = 16;
        for (int r = 0; r < 6; r++)
            for (int g = 0; g < 6; g++)
                for (int b = 0; b < 6; b++)
                    c[i++] = Color.FromArgb(steps[r], steps[g], steps[b]);
        for (int k = 0; k < 24; k++)
        {
            // A grey ramp from 8 to 238 in steps of 10: index 232 is (8, 8, 8) and index 255 is
            // (238, 238, 238).
            int v = 8 + k * 10;
            c[i++] = Color.FromArgb(v, v, v);
        }
        return c;
    }

    private static Color C(int r, int g, int b) => Color.FromArgb(r, g, b);

    private static TermTheme Make(string id, string name, Color bg, Color fg, Color cursor, Color sel,
        Color red, Color green, Color yellow, Color blue, Color magenta, Color cyan)
    {
        // Bright black lies one third of the way from background to foreground; e.g. bg 30 and fg
        // 212 give (60 + 212) / 3 = 90 per channel.
        Color brightBlack = Color.FromArgb((bg.R * 2 + fg.R) / 3, (bg.G * 2 + fg.G) / 3, (bg.B * 2 + fg.B) / 3);
        // Bright variants add 45 per channel, capped at 255: red (244, 71, 71) becomes (255, 116,
        // 116). Bright white is always Color.White.
        Color Lift(Color x) => Color.FromArgb(Math.Min(255, x.R + 45), Math.Min(255, x.G + 45), Math.Min(255, x.B + 45));
        var ansi = new Color[]
        {
            bg, red, green, yellow, blue, magenta, cyan, fg,
            brightBlack, Lift(red), Lift(green), Lift(yellow), Lift(blue), Lift(magenta), Lift(cyan), Color.White,
        };
        return new TermTheme(id, name, bg, fg, cursor, sel, ansi);
    }

    /// <summary>
    /// All[0] is the default, used as the starting Current and by Find when no id matches.
    /// </summary>
    public static readonly TermTheme[] All =
    {
        // Default: the app's own palette.
        Make("calvivio", "Calvivio", C(4, 2, 10), C(247, 243, 255), C(255, 54, 214), C(70, 40, 96),
            red: C(255, 92, 130), green: C(80, 220, 170), yellow: C(255, 186, 90),
            blue: C(160, 23, 255), magenta: C(255, 54, 214), cyan: C(110, 231, 255)),
        Make("cursor", "Cursor Dark", C(24, 24, 24), C(228, 228, 228), C(232, 232, 232), C(47, 53, 61),
            red: C(248, 81, 73), green: C(63, 185, 80), yellow: C(210, 153, 34),
            blue: C(88, 166, 255), magenta: C(188, 140, 255), cyan: C(57, 197, 207)),
        Make("vscode", "VS Code Dark+", C(30, 30, 30), C(212, 212, 212), C(174, 175, 173), C(38, 79, 120),
            red: C(244, 71, 71), green: C(106, 153, 85), yellow: C(220, 220, 170),
            blue: C(86, 156, 214), magenta: C(197, 134, 192), cyan: C(78, 201, 176)),
        Make("matrix", "Matrix", C(0, 8, 0), C(160, 255, 170), C(0, 255, 70), C(0, 55, 15),
            red: C(255, 50, 50), green: C(0, 220, 70), yellow: C(180, 255, 80),
            blue: C(0, 120, 50), magenta: C(40, 200, 90), cyan: C(80, 255, 180)),
        Make("dracula", "Dracula", C(40, 42, 54), C(248, 248, 242), C(248, 248, 242), C(68, 71, 90),
            red: C(255, 85, 85), green: C(80, 250, 123), yellow: C(241, 250, 140),
            blue: C(98, 114, 164), magenta: C(255, 121, 198), cyan: C(139, 233, 253)),
        Make("onedark", "One Dark", C(40, 44, 52), C(171, 178, 191), C(82, 139, 255), C(62, 68, 82),
            red: C(224, 108, 117), green: C(152, 195, 121), yellow: C(229, 192, 123),
            blue: C(97, 175, 239), magenta: C(198, 120, 221), cyan: C(86, 182, 194)),
        Make("tokyonight", "Tokyo Night", C(26, 27, 38), C(192, 202, 245), C(122, 162, 247), C(41, 46, 66),
            red: C(247, 118, 142), green: C(158, 206, 106), yellow: C(224, 175, 104),
            blue: C(122, 162, 247), magenta: C(187, 154, 247), cyan: C(125, 207, 255)),
        Make("cyberpunk", "Cyberpunk", C(13, 2, 33), C(220, 220, 255), C(255, 42, 109), C(72, 16, 90),
            red: C(255, 42, 109), green: C(5, 255, 161), yellow: C(249, 240, 2),
            blue: C(0, 243, 255), magenta: C(211, 0, 197), cyan: C(5, 217, 232)),
    };

    public static TermTheme Current { get; private set; } = All[0];

    public static TermTheme Find(string? id)
    {
        // A null, empty or unknown id falls back to the first theme, and matching ignores case.
        if (string.IsNullOrEmpty(id)) return All[0];
        foreach (var t in All)
            if (string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) return t;
        return All[0];
    }

    /// <summary>Makes <paramref name="id"/> the active theme.</summary>
    public static TermTheme Select(string? id) => Current = Find(id);
}
