/*
 * Draws a horizontal strip of session chips above the terminal area, backed by a list of tabs and
 * the index of the selected one. Add, Remove and Select change the list or the index, then call
 * Refresh, which rebuilds every chip from scratch, and then raise SelectionChanged. Clicking a
 * chip selects it, while a middle click or the close glyph only raises TabClose; the control
 * removes nothing on that event. A hint text sits behind the scroller and shows only while the
 * list is empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelviVan.App.Controls;

/// <summary>Полоска вкладок поверх терминальной области.</summary>
internal sealed class SessionTabs : Border
{
    private readonly List<SessionTab> _tabs = new();
    private readonly StackPanel _strip;
    private readonly TextBlock _empty;
    /// <summary>
    /// -1 means no selection; Selected yields null for any index outside the list.
    /// </summary>
    private int _selected = -1;

    public IReadOnlyList<SessionTab> Tabs => _tabs;
    public SessionTab? Selected => _selected >= 0 && _selected < _tabs.Count ? _tabs[_selected] : null;

    public event Action<SessionTab>? SelectionChanged;
    public event Action<SessionTab>? TabClose;

    public SessionTabs()
    {
        Height = 42;
        Background = Skin.B(Skin.Bg);
        BorderBrush = Skin.B(Skin.Border);
        BorderThickness = new Thickness(0, 0, 0, 1);

        _strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(12, 6, 12, 0) };
        _empty = new TextBlock
        {
            Text = "Нет сессий — выберите хост слева или создайте новый",
            Foreground = Skin.B(Skin.Muted),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0, 0, 0),
        };

        // The Grid puts the hint and the scroller in one cell, so the hint shows through only when
        // the strip has no chips.
        var host = new Grid();
        host.Children.Add(_empty);
        host.Children.Add(new ScrollViewer
        {
            Content = _strip,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        Child = host;
        // Runs once at construction so the empty hint is visible before any tab is added.
        Refresh();
    }

    public void Add(SessionTab tab)
    {
        _tabs.Add(tab);
        // A newly added tab always becomes the selected one.
        Select(_tabs.Count - 1);
    }

    public void Remove(SessionTab tab)
    {
        var i = _tabs.IndexOf(tab);
        if (i < 0) return;
        _tabs.RemoveAt(i);
        // If the removed tab was last and selected, the selection moves to the new last tab, or to
        // -1 when the list empties. If it was left of the selection, the index drops by one so the
        // same tab stays selected. With tabs 0..3 and 2 selected, removing 0 leaves 1 selected.
        if (_selected >= _tabs.Count) _selected = _tabs.Count - 1;
        else if (i < _selected) _selected--;
        Refresh();
        // Raised even when the removed tab was not selected; handlers get null once the last tab
        // is gone.
        SelectionChanged?.Invoke(Selected!);
    }

    public void Select(int i)
    {
        // Out-of-range indexes are ignored and raise no event.
        if (i < 0 || i >= _tabs.Count) return;
        _selected = i;
        Refresh();
        SelectionChanged?.Invoke(Selected!);
    }

    public void SelectNext(int delta)
    {
        if (_tabs.Count == 0) return;
        // The second modulo wraps negatives. With 3 tabs, 0 selected and delta -1: (-1 % 3 + 3) %
        // 3 = 2.
        Select(((_selected + delta) % _tabs.Count + _tabs.Count) % _tabs.Count);
    }

    public void Refresh()
    {
        // Chips are recreated on every call, so each handler's captured index always matches the
        // current list.
        _strip.Children.Clear();
        _empty.IsVisible = _tabs.Count == 0;
        for (var i = 0; i < _tabs.Count; i++)
        {
            var t = _tabs[i];
            // Copies the loop variable so each chip's handler keeps its own index.
            var idx = i;
            var active = i == _selected;

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new Ellipse
            {
                Width = 7, Height = 7,
                Fill = Skin.B(t.Alive ? Skin.Success : Skin.Muted, t.Alive ? (byte)255 : (byte)120),
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.Children.Add(new TextBlock
            {
                Text = t.Title ?? "SSH",
                FontSize = 12.5,
                Foreground = Skin.B(active ? Skin.Text : Skin.Muted),
                MaxWidth = 220,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var close = new TextBlock
            {
                Text = "×",
                FontSize = 15,
                Foreground = Skin.B(Skin.Muted),
                Background = Brushes.Transparent,
                Padding = new Thickness(4, 0, 2, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(close, "Закрыть (" + Skin.Cmd + "W)");
            close.PointerEntered += (_, _) => close.Foreground = Skin.B(Skin.Danger);
            close.PointerExited += (_, _) => close.Foreground = Skin.B(Skin.Muted);
            // Marking the press handled keeps it from reaching the chip, so closing does not also
            // select the tab.
            close.PointerPressed += (_, e) => { e.Handled = true; TabClose?.Invoke(t); };
            row.Children.Add(close);

            var chip = new Border
            {
                Child = row,
                Padding = new Thickness(12, 0, 8, 0),
                Height = 35,
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Background = Skin.B(active ? Skin.SurfaceAlt : Skin.Surface, active ? (byte)255 : (byte)160),
                BorderBrush = Skin.B(active ? Skin.Accent : Skin.Border, active ? (byte)200 : (byte)90),
                BorderThickness = new Thickness(1, active ? 2 : 1, 1, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = t,
            };
            chip.PointerPressed += (_, e) =>
            {
                var p = e.GetCurrentPoint(chip).Properties;
                // A middle click closes the tab without selecting it first.
                if (p.IsMiddleButtonPressed) { TabClose?.Invoke(t); return; }
                Select(idx);
            };
            _strip.Children.Add(chip);
        }
    }
}
