/*
 * Shows a sidebar that lists SSH hosts as cards grouped by their Group value, with a search box
 * above and an add button below. Callers pass data in through SetHosts and SetConnected. Both of
 * these, every search edit and every group-header click clear the list and rebuild it from scratch
 * in Rebuild, which creates each card through Card and refills the _cards lookup. Selection is
 * kept as a host id in _selectedId, so it survives rebuilds, and Select restyles only the old and
 * new cards. The sidebar does not act on card commands itself; it raises events that carry the
 * host.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SelnoNex.Core;

namespace BelviVan.App.Controls;

internal sealed class HostSidebar : Border
{
    private readonly TextBox _search;
    private readonly StackPanel _list;
    /// <summary>
    /// Full unfiltered host list, replaced by SetHosts; the search filter is applied to it again on
    /// every rebuild and is never stored.
    /// </summary>
    private List<SshHost> _all = new();
    /// <summary>
    /// Keys of collapsed groups, kept across rebuilds so a group stays folded after new data or a
    /// search change.
    /// </summary>
    private readonly HashSet<string> _collapsed = new();
    /// <summary>
    /// Ids reported as connected through SetConnected; a card shows the green dot when its host's
    /// id is in this set.
    /// </summary>
    private readonly HashSet<string> _connected = new();
    /// <summary>
    /// Card for each host id shown by the latest Rebuild, so Select can restyle cards without a
    /// rebuild; it is cleared at the start of every rebuild.
    /// </summary>
    private readonly Dictionary<string, Border> _cards = new();
    /// <summary>
    /// Stored as an id rather than an object, so the selection still matches after SetHosts
    /// supplies new host instances with the same Id.
    /// </summary>
    private string? _selectedId;

    public event Action<SshHost>? ConnectHost;
    public event Action<SshHost>? EditHost;
    public event Action<SshHost>? DeleteHost;
    public event Action<SshHost>? DuplicateHost;
    public event Action<SshHost>? OpenSftp;
    public event Action? AddHost;

    /// <summary>
    /// Searches _all, not the visible cards, so a host hidden by the search or by a collapsed group
    /// still counts as selected; the result is null once its id is gone from the list.
    /// </summary>
    public SshHost? SelectedHost => _all.FirstOrDefault(h => h.Id == _selectedId);

    public HostSidebar()
    {
        Width = 300;
        Background = Skin.B(Skin.Sidebar);
        BorderBrush = Skin.B(Skin.Border);
        BorderThickness = new Thickness(0, 0, 1, 0);

        var root = new DockPanel();

        // Шапка с логотипом
        var head = new StackPanel { Margin = new Thickness(16, 16, 16, 12) };
        var brandRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 0, 0, 16) };
        brandRow.Children.Add(new Image { Source = Skin.Logo, Width = 40, Height = 40 });
        var brandTxt = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        brandTxt.Children.Add(new TextBlock { Text = "BelviVan", FontWeight = FontWeight.SemiBold, FontSize = 14, Foreground = Skin.B(Skin.Text) });
        brandTxt.Children.Add(new TextBlock { Text = $"v{AppInfo.Version} · calvivio.dev", FontSize = 11.5, Foreground = Skin.B(Skin.Muted) });
        Grid.SetColumn(brandTxt, 1);
        brandRow.Children.Add(brandTxt);
        head.Children.Add(brandRow);

        _search = Skin.Input("Поиск хостов…");
        _search.Name = "HostSearch";
        // Rebuilds on every keystroke, so filtering is live.
        _search.TextChanged += (_, _) => Rebuild();
        head.Children.Add(_search);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        root.Children.Add(Line(Dock.Top));

        // Кнопка «Новый хост» снизу
        var addWrap = new Border { Padding = new Thickness(16, 14), BorderBrush = Skin.B(Skin.Border), BorderThickness = new Thickness(0, 1, 0, 0) };
        var add = Skin.Btn("+  Новый хост", () => AddHost?.Invoke(), "primary");
        add.Name = "AddHostButton";
        add.HorizontalAlignment = HorizontalAlignment.Stretch;
        add.Height = 44;
        addWrap.Child = add;
        // Both docked children are added before the scroll viewer because DockPanel stretches its
        // last child over the leftover space, which places the list between the header and the
        // button.
        DockPanel.SetDock(addWrap, Dock.Bottom);
        root.Children.Add(addWrap);

        // Список хостов
        _list = new StackPanel { Margin = new Thickness(14, 12), Spacing = 10 };
        // With horizontal scrolling disabled, long text is trimmed with an ellipsis instead of
        // widening the list.
        root.Children.Add(new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

        Child = root;
    }

    private static Control Line(Dock d)
    {
        var line = new Border { Height = 1, Background = Skin.B(Skin.Border), Margin = new Thickness(16, 0) };
        DockPanel.SetDock(line, d);
        return line;
    }

    /// <summary>
    /// ToList takes a snapshot, so later changes to the caller's sequence are not shown until
    /// SetHosts is called again.
    /// </summary>
    public void SetHosts(IEnumerable<SshHost> hosts) { _all = hosts.ToList(); Rebuild(); }

    public void SetConnected(string hostId, bool on)
    {
        // Adding an id that is already present or removing one that is absent changes nothing; the
        // list is rebuilt either way.
        if (on) _connected.Add(hostId); else _connected.Remove(hostId);
        Rebuild();
    }

    public void FocusSearch() => _search.Focus();

    private void Rebuild()
    {
        _list.Children.Clear();
        _cards.Clear();
        // Case-insensitive substring match on name, address, username and group; an empty or
        // whitespace query shows every host. For example, "  Prod" becomes "prod" and matches a
        // host whose group is "Production".
        var q = (_search.Text ?? "").Trim().ToLowerInvariant();
        var groups = _all
            .Where(h => q.Length == 0 || (h.Name ?? "").ToLowerInvariant().Contains(q) ||
                        (h.Address ?? "").ToLowerInvariant().Contains(q) ||
                        (h.Username ?? "").ToLowerInvariant().Contains(q) ||
                        (h.Group ?? "").ToLowerInvariant().Contains(q))
            .ToList()
            .GroupBy(h => string.IsNullOrWhiteSpace(h.Group) ? "Общее" : h.Group)
            .OrderBy(x => x.Key);

        foreach (var group in groups)
        {
            var key = group.Key;
            var hdr = new TextBlock
            {
                Text = (_collapsed.Contains(key) ? "▸   " : "▾   ") + key.ToUpperInvariant(),
                FontSize = 11.5, Foreground = Skin.B(Skin.Muted), Margin = new Thickness(2, 6, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand), Background = Brushes.Transparent,
            };
            hdr.PointerPressed += (_, _) =>
            {
                // HashSet.Add returns false when the key is already present, so one click toggles
                // the group between collapsed and expanded.
                if (!_collapsed.Add(key)) _collapsed.Remove(key);
                Rebuild();
            };
            _list.Children.Add(hdr);
            // A collapsed group keeps its header so it can be expanded again.
            if (_collapsed.Contains(key)) continue;
            foreach (var h in group.OrderBy(x => x.DisplayName)) _list.Children.Add(Card(h));
        }

        // This message appears only when there are no hosts at all; a search that matches nothing
        // leaves the list empty.
        if (_all.Count == 0)
            _list.Children.Add(new TextBlock { Text = "Хостов пока нет", Foreground = Skin.B(Skin.Muted), FontSize = 12, Margin = new Thickness(4, 8) });
    }

    /// <summary>
    /// Builds one card from a colour strip, the name and user@address:port lines, and a status
    /// marker, then registers the card in _cards.
    /// </summary>
    private Border Card(SshHost h)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("3,*,Auto"), Margin = new Thickness(0) };
        grid.Children.Add(new Border
        {
            Background = Skin.B(ParseColor(h.Color)),
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 4),
        });

        var txt = new StackPanel { Margin = new Thickness(13, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock { Text = h.DisplayName, FontWeight = FontWeight.SemiBold, FontSize = 13.5, Foreground = Skin.B(Skin.Text), TextTrimming = TextTrimming.CharacterEllipsis });
        txt.Children.Add(new TextBlock { Text = $"{h.Username}@{h.Address}:{h.Port}", FontSize = 11.5, Foreground = Skin.B(Skin.Muted), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0) });
        Grid.SetColumn(txt, 1);
        grid.Children.Add(txt);

        // A connected status takes precedence over auto-connect; otherwise an empty Panel fills
        // the column and shows no tooltip.
        Control dot;
        if (_connected.Contains(h.Id))
            dot = new Ellipse { Width = 8, Height = 8, Fill = Skin.B(Skin.Success) };
        else if (h.AutoConnect)
            dot = new Ellipse { Width = 9, Height = 9, Stroke = Skin.B(Skin.Accent), StrokeThickness = 1.3 };
        else
            dot = new Panel();
        dot.VerticalAlignment = VerticalAlignment.Top;
        dot.Margin = new Thickness(0, 4, 2, 0);
        ToolTip.SetTip(dot, _connected.Contains(h.Id) ? "Подключено" : h.AutoConnect ? "Автоподключение" : null);
        Grid.SetColumn(dot, 2);
        grid.Children.Add(dot);

        // Selection styling is applied while the card is built, so the highlight survives a
        // rebuild.
        var selected = h.Id == _selectedId;
        var card = new Border
        {
            Background = Skin.B(selected ? Skin.SurfaceHover : Skin.Surface),
            BorderBrush = Skin.B(selected ? Skin.Accent : Skin.Surface, selected ? (byte)110 : (byte)255),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 13),
            Child = grid,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = h,
        };
        ToolTip.SetTip(card, string.IsNullOrWhiteSpace(h.Notes) ? null : h.Notes);
        // Hover changes only unselected cards, so it never overrides the selection styling.
        card.PointerEntered += (_, _) => { if (h.Id != _selectedId) card.Background = Skin.B(Skin.SurfaceHover); };
        card.PointerExited += (_, _) => { if (h.Id != _selectedId) card.Background = Skin.B(Skin.Surface); };
        card.PointerPressed += (_, e) =>
        {
            Select(h.Id);
            // Every press selects the card; only a double press with the left button also raises
            // ConnectHost.
            if (e.ClickCount == 2 && e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
                ConnectHost?.Invoke(h);
        };

        var menu = new ContextMenu();
        menu.Items.Add(Item("Подключить", () => ConnectHost?.Invoke(h)));
        menu.Items.Add(Item("SFTP", () => OpenSftp?.Invoke(h)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Изменить", () => EditHost?.Invoke(h)));
        menu.Items.Add(Item("Дублировать", () => DuplicateHost?.Invoke(h)));
        menu.Items.Add(Item("Удалить", () => DeleteHost?.Invoke(h)));
        // Right-clicking selects the card before the menu appears, so the highlighted card is the
        // one the menu acts on.
        menu.Opening += (_, _) => Select(h.Id);
        card.ContextMenu = menu;

        _cards[h.Id] = card;
        return card;
    }

    /// <summary>
    /// If the previous card is not in _cards because it is filtered out or collapsed, there is
    /// nothing to unstyle. An id without a card is still stored and gets its styling at the next
    /// rebuild.
    /// </summary>
    private void Select(string? id)
    {
        if (_selectedId == id) return;
        // снять выделение с прежней карточки без полной перерисовки
        if (_selectedId != null && _cards.TryGetValue(_selectedId, out var prev))
        {
            prev.Background = Skin.B(Skin.Surface);
            prev.BorderBrush = Skin.B(Skin.Surface);
        }
        _selectedId = id;
        if (id != null && _cards.TryGetValue(id, out var cur))
        {
            cur.Background = Skin.B(Skin.SurfaceHover);
            cur.BorderBrush = Skin.B(Skin.Accent, 110);
        }
    }

    private static MenuItem Item(string text, Action a) { var mi = new MenuItem { Header = text }; mi.Click += (_, _) => a(); return mi; }

    /// <summary>
    /// A null or empty string, or any text Color.Parse rejects, falls back to the accent colour, so
    /// a bad stored value cannot break a card.
    /// </summary>
    public static Color ParseColor(string? hex)
    {
        try { return string.IsNullOrEmpty(hex) ? Skin.Accent : Color.Parse(hex); } catch { return Skin.Accent; }
    }
}
