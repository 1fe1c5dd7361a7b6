using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace BelviVan.App;

// Палитра и общие элементы интерфейса; цвета те же, что T*-кисти в App.axaml.
internal static class Skin
{
    public static readonly Color Bg = Color.Parse("#05030B");
    public static readonly Color Sidebar = Color.Parse("#0A0614");
    public static readonly Color Surface = Color.Parse("#130D20");
    public static readonly Color SurfaceAlt = Color.Parse("#1D1230");
    public static readonly Color SurfaceHover = Color.Parse("#2A1A44");
    public static readonly Color Border = Color.Parse("#462860");
    public static readonly Color Text = Color.Parse("#F7F3FF");
    public static readonly Color Muted = Color.Parse("#A99FBB");
    public static readonly Color Accent = Color.Parse("#A017FF");
    public static readonly Color AccentHot = Color.Parse("#FF36D6");
    public static readonly Color Danger = Color.Parse("#FF5C82");
    public static readonly Color Warning = Color.Parse("#FFBA5A");
    public static readonly Color Success = Color.Parse("#50DCAA");
    public static readonly Color TerminalBg = Color.Parse("#04020A");

    public static bool Mac => OperatingSystem.IsMacOS();
    /// <summary>Префикс сочетаний в подсказках.</summary>
    public static string Cmd => Mac ? "⌘" : "Ctrl+";

    public static readonly FontFamily Mono = new("Menlo, Consolas, DejaVu Sans Mono, Liberation Mono, monospace");

    /// <summary>Пустое имя — встроенный моноширинный набор.</summary>
    public static FontFamily TerminalFont(string? name) =>
        string.IsNullOrWhiteSpace(name) ? Mono : new FontFamily(name + ", " + Mono);

    private static Bitmap? _logo;
    /// <summary>Логотип: пустая заглушка Assets/logo.png, пока нет настоящего рисунка.</summary>
    public static Bitmap? Logo
    {
        get
        {
            try { return _logo ??= new Bitmap(AssetLoader.Open(new Uri("avares://BelviVan/Assets/logo.png"))); }
            catch { return null; }
        }
    }

    public static IBrush B(Color c) => new SolidColorBrush(c);
    public static IBrush B(Color c, byte alpha) => new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));

    public static Color ToAvalonia(System.Drawing.Color c) => Color.FromArgb(c.A, c.R, c.G, c.B);

    public static Button Btn(string text, Action? click, string? cls = null)
    {
        var b = new Button { Content = text };
        if (!string.IsNullOrEmpty(cls)) b.Classes.Add(cls);
        if (click != null) b.Click += (_, _) => click();
        return b;
    }

    public static TextBox Input(string? placeholder = null, bool password = false)
    {
        var t = new TextBox { Watermark = placeholder };
        if (password) t.PasswordChar = '•';
        return t;
    }

    public static TextBlock Caption(string text) =>
        new() { Text = text, FontSize = 12, Foreground = B(Muted), Margin = new Thickness(0, 0, 0, 6) };

    public static TextBlock Header(string text) =>
        new() { Text = text, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = B(Text), Margin = new Thickness(0, 10, 0, 12) };

    /// <summary>Ссылка на сайт; открывается через Links.Open.</summary>
    public static TextBlock SiteLink()
    {
        var t = new TextBlock
        {
            Text = "calvivio.dev", FontSize = 12, Foreground = B(Accent),
            Cursor = new Cursor(StandardCursorType.Hand), TextDecorations = TextDecorations.Underline,
        };
        t.PointerPressed += (_, e) => { e.Handled = true; Links.Open("https://calvivio.dev"); };
        return t;
    }

    public static PathIcon Icon(string pathData, double size) =>
        new() { Data = Geometry.Parse(pathData), Width = size, Height = size };
}
