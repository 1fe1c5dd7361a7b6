/*
 * Places a TerminalSurface in a star-sized column beside a 12-pixel vertical ScrollBar and keeps
 * the two in step in both directions. Surface scroll events run Sync, which copies history length,
 * visible rows and scroll position into the bar. Value changes made on the bar write the rounded
 * value back into the view and repaint. The _syncing flag keeps Sync's own assignment of Value
 * from echoing back into the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using SelnoNex.Terminal;

namespace BelviVan.App.Controls;

/// <summary>Терминал с выделенным Avalonia-скроллбаром.</summary>
internal sealed class TerminalPane : Grid
{
    private readonly ScrollBar _scroll;
    /// <summary>
    /// Set only while Sync writes to the bar, so the handler ignores the Value change that Sync
    /// itself triggers.
    /// </summary>
    private bool _syncing;

    public TerminalSurface Surface { get; }

    public TerminalPane()
    {
        ColumnDefinitions = new ColumnDefinitions("*,12");
        Surface = new TerminalSurface();
        _scroll = new ScrollBar
        {
            Orientation = Orientation.Vertical,
            AllowAutoHide = false,
            Minimum = 0,
            SmallChange = 1,
            LargeChange = 10,
            Background = Avalonia.Media.Brushes.Transparent,
        };
        Grid.SetColumn(_scroll, 1);
        Children.Add(Surface);
        Children.Add(_scroll);
        Surface.ScrollChanged += Sync;
        _scroll.PropertyChanged += (s, e) =>
        {
            if (_syncing || e.Property != RangeBase.ValueProperty) return;
            Surface.View.ScrollValue = (int)System.Math.Round(_scroll.Value);
            Surface.InvalidateVisual();
        };
        // Initial sync so the bar reflects the view's starting state before any output arrives.
        Sync();
    }

    private void Sync()
    {
        _syncing = true;
        try
        {
            var v = Surface.View;
            _scroll.Maximum = v.Buffer.HistoryCount;
            _scroll.ViewportSize = System.Math.Max(1, v.Rows);
            _scroll.LargeChange = System.Math.Max(1, v.Rows - 1);
            _scroll.Value = v.ScrollValue;
            // The bar stays hidden until the buffer has scrollback history.
            _scroll.IsVisible = v.Buffer.HistoryCount > 0;
        }
        finally { _syncing = false; }
    }

    public void ApplyTheme(TermTheme theme)
    {
        Surface.ApplyTheme(theme);
        Background = new Avalonia.Media.SolidColorBrush(Skin.ToAvalonia(theme.Background));
    }
}
