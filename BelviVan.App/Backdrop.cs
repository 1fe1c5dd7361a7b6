/*
 * Paints a fixed dark background. Backdrop is a panel whose only child is BackdropArt, which on
 * each render fills its bounds with a diagonal dark gradient and lays two translucent radial glows
 * in the accent colours over it. The art turns off hit-testing so pointer input reaches the
 * content above it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BelviVan.App;

// Фоновая графика: тёмный градиент с мягким свечением акцентных цветов
// под контентом окна. Не участвует в hit-test.
internal class Backdrop : Panel
{
    public Backdrop() => Children.Add(new BackdropArt());
}

internal sealed class BackdropArt : Control
{
    public BackdropArt() => IsHitTestVisible = false;

    public override void Render(DrawingContext ctx)
    {
        var r = new Rect(Bounds.Size);
        ctx.FillRectangle(new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(4, 2, 10), 0.0),
                new GradientStop(Color.FromRgb(9, 5, 17), 1.0)
            }
        }, r, 0);

        // The first glow is anchored to the right edge. In a 1280-wide window its rect starts at
        // x=1000 and is 420 wide, so the ellipse spills past the right and top edges.
        Glow(ctx, new Rect(r.Width - 280, -120, 420, 320), Skin.Accent, 70);
        Glow(ctx, new Rect(-80, -40, 260, 220), Skin.AccentHot, 36);
    }

    private static void Glow(DrawingContext ctx, Rect e, Color c, byte a)
    {
        var b = new RadialGradientBrush();
        b.GradientStops.Add(new GradientStop(Color.FromArgb(a, c.R, c.G, c.B), 0.0));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1.0));
        ctx.DrawEllipse(b, null, e.Center, e.Width / 2, e.Height / 2);
    }
}
