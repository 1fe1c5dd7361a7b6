/*
 * Builds the main workspace and runs every open SSH session in it: a host sidebar on the left; a
 * toolbar, tab strip and content panel on the right; and a status bar across the bottom. Each tab
 * maps through _live to a LiveSession holding its terminal, connection, optional SFTP pane and
 * recorder. The selected tab decides which session the toolbar, snippets and stats act on.
 * Connection events arrive off the UI thread and are posted back; each handler drops itself if its
 * tab was closed or its connection was replaced. The vault in _store is the shared state: host,
 * key and snippet edits change it, call Save, then refresh the sidebar or snippet list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BelviVan.App.Controls;
using BelviVan.App.Dialogs;
using SelnoNex.Core;
using SelnoNex.Ssh;
using SelnoNex.Terminal;
using Avalonia.Platform.Storage;
using Renci.SshNet;

namespace BelviVan.App;

internal sealed class Workspace : Grid
{
    private readonly MainWindow _win;
    private readonly VaultStore _store;

    private readonly HostSidebar _sidebar;
    private readonly SessionTabs _tabs;
    private readonly Panel _content;
    private readonly Control _empty;
    private readonly TextBlock _emptyTitle, _emptySub;
    private readonly TextBlock _status;
    /// <summary>
    /// Filled by RefreshStats only while the selected tab is alive; cleared to empty text
    /// otherwise.
    /// </summary>
    private readonly TextBlock _stats;      // time · size · encoding (left of toolbar)
    /// <summary>
    /// Shown only when _stats is hidden by LayoutToolbar and has text, so the stats stay visible
    /// somewhere.
    /// </summary>
    private readonly TextBlock _statsMirror;     // status-bar mirror when toolbar is too narrow
    private readonly ComboBox _snippets;
    private readonly Button _recBtn;
    private readonly Border _toolbar;
    private readonly StackPanel _toolButtons;
    /// <summary>
    /// Guard flag set while the code itself resets the snippet combo's selection, so SendSnippet
    /// ignores those self-made changes.
    /// </summary>
    private bool _snipBusy;
    /// <summary>
    /// Sentinel item appended as the last entry of the snippet list; SendSnippet compares against
    /// this exact string to open the editor instead of sending.
    /// </summary>
    private const string EditSnippetsItem = "Изменить сниппеты…";

    /// <summary>Одна подключённая SSH-сессия — у каждой свой кадр, терминал, SFTP, Record.</summary>
    private readonly Dictionary<string, LiveSession> _live = new();

    public Workspace(MainWindow win, VaultStore store)
    {
        _win = win;
        _store = store;
        // A fixed 300 px column for the sidebar and the rest for sessions; the bottom row is a 32
        // px status bar spanning both columns.
        ColumnDefinitions = new ColumnDefinitions("300,*");
        RowDefinitions = new RowDefinitions("*,32");

        _sidebar = new HostSidebar();
        // Passing null opens the host dialog in create mode; EditHost appends the result only in
        // that case.
        _sidebar.AddHost += () => EditHost(null);
        _sidebar.ConnectHost += h => OpenSsh(h);
        _sidebar.EditHost += h => EditHost(h);
        // DeleteHost is async; the returned task is discarded because the event handler cannot
        // await it.
        _sidebar.DeleteHost += h => { _ = DeleteHost(h); };
        _sidebar.DuplicateHost += DuplicateHost;
        _sidebar.OpenSftp += h => OpenSftp(h);
        Children.Add(_sidebar);

        // ---- сессии ----
        var right = new DockPanel { Background = Skin.B(Skin.Bg) };
        Grid.SetColumn(right, 1);
        Children.Add(right);

        // размер прижат к правому краю (HorizontalAlignment=Right поверх растянутой строки)
        _toolButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        // Each button is added in order to _toolButtons, and LayoutToolbar sizes them by that
        // child count.
        AddToolButton("SFTP",    () => ToggleSftp(), "Панель файлов справа от терминала (⇧" + Skin.Cmd + "F)");
        AddToolButton("Reconnect", () => Reconnect(), "Переподключить текущую вкладку (⇧" + Skin.Cmd + "R)");
        _recBtn = AddToolButton("Record", () => ToggleRecord(), "Писать вывод сессии в лог (⇧" + Skin.Cmd + "E)");
        AddToolButton("Ключи", () => OpenKeys(), "SSH-ключи в хранилище (⇧" + Skin.Cmd + "K)");
        AddToolButton("Настройки", () => OpenSettings(), "Настройки (" + Skin.Cmd + ",)");
        AddToolButton("Блок", () => _win.Lock(), "Закрыть сессии и запереть хранилище (" + Skin.Cmd + "L)", "warn");

        _snippets = new ComboBox { Width = 188, Height = 40, VerticalAlignment = VerticalAlignment.Center, MaxDropDownHeight = 420 };
        _snippets.Name = "Snippets";
        // SendSnippet treats every selection as an action and then resets the combo to index 0.
        _snippets.SelectionChanged += (_, _) => SendSnippet();

        _stats = new TextBlock { FontSize = 12, Foreground = Skin.B(Skin.Muted), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0) };

        var tb = new DockPanel { Margin = new Thickness(16, 0) };
        DockPanel.SetDock(_toolButtons, Dock.Left);
        DockPanel.SetDock(_snippets, Dock.Right);
        tb.Children.Add(_toolButtons);
        tb.Children.Add(_snippets);
        _stats.HorizontalAlignment = HorizontalAlignment.Right;
        // Added last, so the DockPanel gives _stats the space left between buttons and snippets;
        // right alignment keeps it next to the combo.
        tb.Children.Add(_stats);

        _toolbar = new Border { Height = 60, Child = tb, BorderBrush = Skin.B(Skin.Border), BorderThickness = new Thickness(0, 0, 0, 1) };
        // Recomputes button spacing and whether the stats line fits each time the toolbar is
        // resized.
        _toolbar.SizeChanged += (_, _) => LayoutToolbar();
        DockPanel.SetDock(_toolbar, Dock.Top);
        right.Children.Add(_toolbar);

        _tabs = new SessionTabs();
        // Selecting a tab swaps the visible session area, refreshes stats and the Record button,
        // and retitles the window.
        _tabs.SelectionChanged += OnTabSelected;
        _tabs.TabClose += CloseTab;
        DockPanel.SetDock(_tabs, Dock.Top);
        right.Children.Add(_tabs);

        // Holds the empty-state backdrop plus one Area grid per session; ShowContent keeps exactly
        // the chosen child visible.
        _content = new Panel { Background = Skin.B(Skin.TerminalBg) };
        // empty state as a terminal start screen (like Termius): logo + how it works
        var siteLink = Skin.SiteLink();
        siteLink.HorizontalAlignment = HorizontalAlignment.Center;
        var emptyPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 560,
            Children =
            {
                new Image { Source = Skin.Logo, Width = 72, Height = 72, Margin = new Thickness(0, 0, 0, 22) },
                (_emptyTitle = new TextBlock { FontSize = 24, FontWeight = FontWeight.Bold, Foreground = Skin.B(Skin.Text), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = Avalonia.Media.TextAlignment.Center }),
                (_emptySub = new TextBlock { FontSize = 13.5, Foreground = Skin.B(Skin.Muted), TextWrapping = Avalonia.Media.TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center, Margin = new Thickness(0, 12, 0, 14) }),
                siteLink,
            },
        };
        // Shown when no tab is selected; its texts are set by RefreshHosts depending on whether
        // any host exists.
        _empty = new Backdrop { Children = { emptyPanel } };
        _content.Children.Add(_empty);
        right.Children.Add(_content);

        // status bar
        var sb = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Background = Skin.B(Skin.Sidebar) };
        _status = new TextBlock { FontSize = 11.5, Foreground = Skin.B(Skin.Muted), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        _status.Name = "StatusText";
        _statsMirror = new TextBlock { FontSize = 11.5, Foreground = Skin.B(Skin.Muted), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0), IsVisible = false };
        Grid.SetColumn(_statsMirror, 1);
        sb.Children.Add(_status);
        sb.Children.Add(_statsMirror);
        var sbBorder = new Border { Child = sb, BorderBrush = Skin.B(Skin.Border), BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetRow(sbBorder, 1);
        Grid.SetColumnSpan(sbBorder, 2);
        Children.Add(sbBorder);
    }

    public void Start()
    {
        // Fills the snippet combo and sidebar from the unlocked vault before any session can
        // start.
        RefreshSnippets();
        RefreshHosts();
        UpdateStatus("Готово · " + _store.DataDirectory);

        // Global switch first, then per-host AutoConnect; the Where result is copied with ToList
        // before OpenSsh runs for each host.
        if (_store.Vault.Settings.AutoConnectOnStart)
        {
            foreach (var h in _store.Vault.Hosts.Where(x => x.AutoConnect).ToList())
                OpenSsh(h);
        }
    }

    private void LayoutToolbar()
    {
        // Когда панель слишком узкая, мета-строка прячется, а
        // статус-бар зеркалит её (иначе статус/размер разъезжались).
        double w = _toolbar.Bounds.Width;
        int btnCount = _toolButtons.Children.Count;
        double need = btnCount * 106 + 32 + 188 + 16;
        bool metaFits = w >= need + 240; // + минимальный статус-текст
        _stats.IsVisible = metaFits;
        // Below the needed width the buttons lose their 96 px minimum, and spacing and padding
        // shrink, so they can compress instead of overlapping the combo.
        _toolButtons.Spacing = w >= need ? 10 : 5;
        foreach (var b in _toolButtons.Children.OfType<Button>())
        {
            b.MinWidth = w >= need ? 96 : 0;
            b.Padding = new Avalonia.Thickness(w >= need ? 14 : 10, 0);
        }
        // Called after visibility changes so the status-bar copy takes over exactly when the
        // toolbar copy is hidden.
        SyncStatsMirror();
    }

    private void SyncStatsMirror()
    {
        _statsMirror.Text = _stats.Text;
        _statsMirror.Foreground = _stats.Foreground;
        // Mirror is visible only while the toolbar stats are hidden and there is something to
        // show.
        _statsMirror.IsVisible = !_stats.IsVisible && !string.IsNullOrEmpty(_stats.Text);
    }

    private void RefreshHosts()
    {
        _sidebar.SetHosts(_store.Vault.Hosts);
        // Picks empty-state wording: a first-host prompt when the vault has no hosts, otherwise a
        // hint about connecting.
        var empty = _store.Vault.Hosts.Count == 0;
        _emptyTitle.Text = empty ? "Добавьте первый хост" : "Нет открытых сессий";
        _emptySub.Text = empty
            ? "Слева внизу — «Новый хост». Всё сохранится в зашифрованном хранилище на этом Mac."
            : "Двойной клик по хосту слева — подключение. Хосты с кольцом подключаются автоматически.";
    }

    public void FocusSearch() => _sidebar.FocusSearch();

    public void ConnectSelected()
    {
        // Does nothing when the sidebar has no selection.
        var h = _sidebar.SelectedHost;
        if (h != null) OpenSsh(h);
    }

    // ==================== хосты ====================

    public async void EditHost(SshHost? existing)
    {
        var dlg = new HostEditDialog(_store.Vault, existing);
        // The dialog result is read as object and accepted only when it is boolean true; a closed
        // window yields a non-bool and counts as cancel.
        var fromDlg = await dlg.ShowDialog<object>(_win);
        if (fromDlg is not bool ok || !ok) return;
        // Only a new host is appended; for an existing one the code just saves and refreshes, so
        // any edit has to be on that same object.
        if (existing == null) _store.Vault.Hosts.Add(dlg.Host);
        _store.Save();
        RefreshHosts();
    }

    /// <summary>Скопировать хост: добавляет копию в список хостов.</summary>
    private void DuplicateHost(SshHost host)
    {
        // The clone is appended at the end of the host list, and the source host is left as it is.
        _store.Vault.Hosts.Add(host.Clone());
        _store.Save();
        RefreshHosts();
    }

    /// <summary>Подтверждение удаления.</summary>
    private async Task DeleteHost(SshHost host)
    {
        // Asks a yes/no question with danger styling; a negative answer leaves the vault
        // untouched.
        var ok = await Msg.Show(_win, "Удалить «" + host.DisplayName + "»?", "Хост", yesNo: true, danger: true);
        if (!ok) return;
        // Open sessions for the removed host are not closed here; only the stored list changes.
        _store.Vault.Hosts.Remove(host);
        _store.Save();
        RefreshHosts();
    }

    // ==================== сниппеты ====================

    private void RefreshSnippets()
    {
        // Изменить сниппеты… прямо в списке: один клик вместо поиска в тулбаре
        _snipBusy = true;
        // Index 0 is a placeholder header, indices 1..n are the vault's snippets, and the last
        // index is the editor entry.
        var items = new List<object> { "Сниппеты…" };
        items.AddRange(_store.Vault.Snippets);
        items.Add(EditSnippetsItem);
        _snippets.ItemsSource = items;
        // Resetting to the placeholder fires SelectionChanged; _snipBusy makes SendSnippet ignore
        // it.
        _snippets.SelectedIndex = 0;
        _snipBusy = false;
    }

    private void SendSnippet()
    {
        if (_snipBusy) return; // сброс selection в RefreshSnippets — выбор пришёл на Dispatcher, поздние события
        var sel = _snippets.SelectedItem;
        // Index 0 is the placeholder, so selecting it (or a cleared selection) sends nothing.
        if (sel == null || _snippets.SelectedIndex <= 0) return;
        _snipBusy = true;
        // Snaps the combo back to the placeholder at once, so the same snippet can be chosen
        // again; the flag keeps this reset from recursing into SendSnippet.
        _snippets.SelectedIndex = 0;
        _snipBusy = false;
        if (object.Equals(sel, EditSnippetsItem))
        {
            // Posted rather than called directly so the modal dialog opens after the current
            // selection event has finished.
            Avalonia.Threading.Dispatcher.UIThread.Post(EditSnippets);
            return;
        }
        var live = Current();
        // Sends only when the selected tab has a terminal and a connected SSH session; otherwise a
        // snippet just reports the problem in the status bar.
        if (sel is Snippet sn && live?.Term != null && live.Ssh != null && live.Ssh.IsConnected)
        {
            // Line endings are normalised and trailing ones stripped; for example "ls -l\r\n"
            // becomes "ls -l", and a single "\n" is appended only when SendEnter is set.
            var clean = (sn.Command ?? "").Replace("\r\n", "\n").TrimEnd('\r', '\n');
            if (clean.Length == 0) return; // пустой сниппет не даёт перевода строки
            live.Ssh.Write(System.Text.Encoding.UTF8.GetBytes(clean + (sn.SendEnter ? "\n" : "")));
            // Returns keyboard focus to the terminal the snippet went to, so typing continues
            // there.
            live.Term!.Surface.Focus(); // focus-per-tab
        }
        else if (sel is Snippet)
        {
            UpdateStatus("Сниппет: нет активной SSH-сессии");
        }
    }

    public async void EditSnippets()
    {
        // DialogResult всегда bool, значения class — явный приём
        var fromDlg = await new SnippetsDialog(_store).ShowDialog<object>(_win);
        // The list is rebuilt only on a true result; a cancelled editor leaves the combo as it
        // was.
        if (fromDlg is bool b && b) RefreshSnippets();
    }

    // ==================== сессии (множественные) ====================

    /// <summary>Сессия = вкладка + её SSH-подключение + терминал + (опц.) SFTP справа.</summary>
    internal sealed class LiveSession
    {
        public SessionTab Tab = null!;
        public SshHost Host = null!;
        /// <summary>
        /// Replaced by Reconnect; callbacks compare their captured instance with this field to tell
        /// a current connection from a stale one.
        /// </summary>
        public SshSession Ssh = null!;
        public Grid Area = null!;
        public TerminalPane Term = null!;
        public SftpPanel? Sftp;
        public GridSplitter? Splitter;
        /// <summary>
        /// Last round-trip time reported by the session; null until the first report and reset when
        /// the connection closes.
        /// </summary>
        public long? LatencyMs;
        /// <summary>
        /// Non-null only while a recording started by ToggleRecord is active for this tab.
        /// </summary>
        public SessionRecorder? Recorder;
        /// <summary>
        /// Set by TearDown and TearDownAll; every posted callback checks it so late events from a
        /// disposed connection are ignored.
        /// </summary>
        public bool Closed;
    }

    private LiveSession? Current()
    {
        // Returns null when no tab is selected or the selected tab has no entry in _live.
        var t = _tabs.Selected;
        if (t == null) return null;
        _live.TryGetValue(t.Id, out var s);
        return s;
    }

    internal LiveSession? CurrentSession => Current();
    internal IReadOnlyCollection<LiveSession> Sessions => _live.Values;

    /// <summary>Открыть новую SSH-сессию во вкладке. Несколько на один хост — нормально.</summary>
    public LiveSession OpenSsh(SshHost host)
    {
        // Every call creates a separate session, so one host can be open in several tabs at once.
        var live = new LiveSession { Host = host };
        live.Term = new TerminalPane();
        ApplyChrome(live);
        // Three columns: terminal, splitter and SFTP pane, with the last two at zero width until
        // ShowSftp widens them.
        live.Area = new Grid { ColumnDefinitions = new ColumnDefinitions("*,0,0") }; // col1=splitter, col2=SFTP
        live.Area.Children.Add(live.Term);

        live.Tab = new SessionTab { Title = host.DisplayName, Alive = false };
        live.Ssh = new SshSession(host);
        // Event handlers are bound before the tab is registered or connecting starts, so no early
        // output is lost.
        BindSession(live);

        var surface = live.Term.Surface;
        // Keystrokes are forwarded to the connection; write errors are swallowed so typing into a
        // dead session does not throw on the UI thread.
        surface.DataReady += data => { try { live.Ssh?.Write(data); } catch { } };
        surface.SizeChangedPty += (c, r) =>
        {
            // The remote PTY is resized only while the surface is marked connected; the stats line
            // is refreshed in any case.
            try { if (surface.Connected) live.Ssh?.Resize(c, r); } catch { }
            RefreshStats();
        };
        surface.Notice += m => UpdateStatus(m);

        // Registered under the tab's Id before _tabs.Add, so the selection event that adding may
        // raise can find the session.
        _live[live.Tab.Id] = live;
        _tabs.Add(live.Tab);
        ShowContent(live.Area);
        // Runs asynchronously; OpenSsh returns immediately, with the tab still marked not alive.
        StartConnect(live);
        return live;
    }

    private void ApplyChrome(LiveSession live)
    {
        var s = _store.Vault.Settings;
        var theme = TermThemes.Select(s.TerminalTheme);
        // The font size is clamped to at least 9 whatever the settings hold.
        live.Term.Surface.ApplyFont(Skin.TerminalFont(s.FontName), Math.Max(9, s.FontSize));
        live.Term.ApplyTheme(theme);
        live.Term.Surface.ApplyCopySettings(s);
    }

    private async void StartConnect(LiveSession live)
    {
        var host = live.Host;
        // FindKey is given the host's KeyId; the passphrase step below runs only when a key is
        // found and the auth kind uses keys.
        var key = _store.Vault.FindKey(host.KeyId);
        // Passphrase-protected key: ask for the passphrase before connecting.
        if (key != null && (host.Auth == AuthKind.PrivateKey || host.Auth == AuthKind.KeyThenPassword) &&
            !await EnsureKeyPassphrase(key))
        {
            UpdateStatus(host.DisplayName + " · ключ «" + key.Name + "» не открыт");
            if (host.Auth == AuthKind.PrivateKey)
            {
                live.Tab.Alive = false;
                _tabs.Refresh();
                return; // key is the only credential and the user did not unlock it
            }
            // Dropping the key makes the connection use the password credential only.
            key = null; // KeyThenPassword can continue with the password credential
        }
        // Awaits an empty job at Background priority so that pending work queued above that
        // priority, layout included, runs first and the terminal's Cols and Rows are settled for
        // ForceGrid.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
        live.Term.Surface.ForceGrid();
        int cols = live.Term.Surface.Cols, rows = live.Term.Surface.Rows;
        // Falls back to 30 seconds when the vault has no settings.
        int keep = _store.Vault.Settings?.KeepAliveSeconds ?? 30;
        UpdateStatus("Подключение к " + host.DisplayName + "…");

        var ssh = live.Ssh;
        try
        {
            // Connecting blocks, so it runs on a worker thread with the grid size measured above
            // as the initial PTY size.
            await Task.Run(() => ssh.Connect(key, keep, cols, rows));
            host.LastConnectedUtc = DateTime.UtcNow;
            // The last-connected time is saved in the background with errors ignored, so a failed
            // save never affects the session.
            _ = Task.Run(() => { try { _store.Save(); } catch { } });
            // The connect may finish after the tab was closed or reconnected; in that case nothing
            // on the tab is changed.
            if (live.Closed || !ReferenceEquals(ssh, live.Ssh)) return; // пользователь закрыл, пока шли рукопожатие/ввод пароля
            live.Tab.Alive = true;
            live.Term.Surface.Connected = true;
            live.Term.Surface.ForceGrid();
            // Sends the size again because the grid may have changed while the handshake was
            // running.
            try { live.Ssh?.Resize(live.Term.Surface.Cols, live.Term.Surface.Rows); } catch { }
            // Focus moves only if this tab is still the selected one, so a background connect does
            // not take focus from another tab.
            if (ReferenceEquals(Current(), live)) live.Term.Surface.Focus(); // focus-per-tab
            _sidebar.SetConnected(host.Id, true);
            _tabs.Refresh();
            UpdateStatus("Подключено · " + host.Username + "@" + host.Address);
            RefreshStats();
        }
        catch (Exception ex)
        {
            // A connect that Reconnect has replaced fails on its disposed session; that is not news.
            if (live.Closed || !ReferenceEquals(ssh, live.Ssh)) return;
            live.Tab.Alive = false;
            _tabs.Refresh();
            UpdateStatus("Ошибка · " + ex.Message);
            await Msg.Show(_win, ex.Message, "SSH", danger: true);
        }
    }

    /// <summary>Спросить пароль зашифрованного ключа; false — пользователь отказался.</summary>
    private async Task<bool> EnsureKeyPassphrase(StoredKey key)
    {
        // Nothing to ask when there is no key text; the caller then proceeds as if unlocked.
        if (key == null || string.IsNullOrWhiteSpace(key.PrivatePem)) return true;
        // Prompts only for a key that looks encrypted and has no stored passphrase yet.
        if (key.HasPassphrase || !KeyCodec.LooksEncrypted(key.PrivatePem)) return true;
        var pass = await PassphraseDialog.Ask(_win, key.Name, "Нужен для подключения.", p =>
        {
            // Validator for the dialog: returns null to accept the typed passphrase, or an error
            // text to show while keeping the dialog open.
            var probe = KeyCodec.Probe(key.PrivatePem, p, key.Name);
            if (probe.Status == KeyProbeStatus.Ok) return null;
            return probe.Status == KeyProbeStatus.WrongPassphrase ? "Неверный пароль ключа." : probe.Error;
        });
        // A null result means the dialog was dismissed, which the caller treats as declining.
        if (pass == null) return false;
        key.Passphrase = pass;
        if (string.IsNullOrWhiteSpace(key.PublicOpenSsh))
            key.PublicOpenSsh = KeyCodec.Probe(key.PrivatePem, pass, key.Name).PublicOpenSsh;
        _store.Save();
        return true;
    }

    /// <summary>Немодальная перезагрузка текущей сессии.</summary>
    public void Reconnect()
    {
        var live = Current();
        if (live == null) return;
        var old = live.Ssh;
        // Input stops being forwarded at once, before the old connection is gone.
        live.Term.Surface.Connected = false;          // ввод сразу в «не передаётся»
        // Dispose blocks, so it runs on a worker thread with errors swallowed.
        _ = Task.Run(() => { try { old?.Dispose(); } catch { } }); // вызывается с UI-потока — Dispose блокирует
        try { live.Sftp?.Detach(); } catch { }
        live.Term.Surface.Clear();
        // The tab, terminal and SFTP pane stay; only the connection object is replaced, which
        // makes callbacks of the old one fail their ReferenceEquals check.
        live.Ssh = new SshSession(live.Host);
        BindSession(live);
        StartConnect(live);
    }

    /// <summary>Привязать события SshSession к этой вкладке. Захватывает свой экземпляр ssh —
    /// события прежней сессии после Reconnect игнорируются.</summary>
    private void BindSession(LiveSession live)
    {
        // Captured once; handlers compare it with live.Ssh so events from a replaced connection
        // are dropped.
        var ssh = live.Ssh;
        ssh.Output += (buf, n) =>
        {
            if (n <= 0) return;
            // Copies the first n bytes so the posted UI callback works on its own array, not on
            // buf.
            var copy = new byte[n]; Buffer.BlockCopy(buf, 0, copy, 0, n);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (live.Closed || !ReferenceEquals(ssh, live.Ssh)) return;
                live.Term.Surface.Feed(copy, copy.Length);
                // Recording follows display, so the log gets bytes in the order the terminal
                // showed them; recorder errors never stop output.
                try { live.Recorder?.Write(copy, copy.Length); } catch { }
            });
        };
        ssh.Status += msg => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (live.Closed || !ReferenceEquals(ssh, live.Ssh)) return;
            UpdateStatus(live.Host.DisplayName + " · " + msg);
            _tabs.Refresh();
        });
        ssh.Closed += msg => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (live.Closed || !ReferenceEquals(ssh, live.Ssh)) return;
            live.Tab.Alive = false;
            live.Term.Surface.Connected = false;
            live.LatencyMs = null;
            try { live.Sftp?.Detach(); } catch { }
            // The sidebar dot stays lit if any other open, alive tab is connected to the same
            // host.
            _sidebar.SetConnected(live.Host.Id, _live.Values.Any(x => !ReferenceEquals(x, live) && !x.Closed && x.Host.Id == live.Host.Id && x.Tab.Alive));
            _tabs.Refresh();
            UpdateStatus(live.Host.DisplayName + " · " + msg);
            RefreshStats();
        });
        ssh.Latency += ms => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (live.Closed || !ReferenceEquals(ssh, live.Ssh)) return;
            live.LatencyMs = ms;
            // Latency is stored for every tab, but the stats line is redrawn only for the selected
            // one.
            if (ReferenceEquals(Current(), live)) RefreshStats();
        });
    }

    public void CloseCurrentTab()
    {
        var tab = _tabs.Selected;
        if (tab != null) CloseTab(tab);
    }

    public void NextTab(int delta) => _tabs.SelectNext(delta);

    private void CloseTab(SessionTab tab)
    {
        if (!_live.TryGetValue(tab.Id, out var live)) return;
        // Torn down before removal from _live; the sidebar check in TearDown excludes this session
        // by reference anyway.
        TearDown(live);
        _live.Remove(tab.Id);
        _content.Children.Remove(live.Area);
        _tabs.Remove(tab);
        // When the removed tab leaves no selection, the empty backdrop is shown again.
        if (_tabs.Selected == null) ShowContent(_empty);
    }

    private void TearDown(LiveSession live)
    {
        // Set first so any callback already posted by this session's connection becomes a no-op.
        live.Closed = true; // любой поздний Post от его бывшей сессии видит флаг и молчит
        try { live.Recorder?.Dispose(); } catch { }
        live.Recorder = null;
        try { live.Sftp?.Detach(); } catch { }
        var ssh = live.Ssh; // Dispose блокирует — не на UI-потоке
        // Captures the connection in a local before handing it to the worker thread that disposes
        // it.
        _ = Task.Run(() => { try { ssh?.Dispose(); } catch { } });
        live.Term.Surface.Connected = false;
        _sidebar.SetConnected(live.Host.Id, _live.Values.Any(x => !ReferenceEquals(x, live) && !x.Closed && x.Host.Id == live.Host.Id && x.Tab.Alive));
        // The Record button reflects the selected tab, which may now be a different session.
        SyncRecordButton();
    }

    public void TearDownAll()
    {
        foreach (var live in _live.Values.ToList())
        {
            // Disposes on the calling thread one by one, each step in its own try so one failure
            // does not stop the others.
            try { live.Closed = true; live.Recorder?.Dispose(); } catch { }
            try { live.Sftp?.Detach(); } catch { }
            try { live.Ssh?.Dispose(); } catch { }
        }
        // Only the map is cleared here; tabs and content children are not removed.
        _live.Clear();
    }

    private void OnTabSelected(SessionTab? tab)
    {
        // No selection or an unknown tab shows the empty state and resets stats and the Record
        // button.
        if (tab == null || !_live.TryGetValue(tab.Id, out var live)) { ShowContent(_empty); RefreshStats(); SyncRecordButton(); return; }
        ShowContent(live.Area);
        // Focus is posted at Input priority so it runs after the area becomes visible.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => live.Term.Surface.Focus(), Avalonia.Threading.DispatcherPriority.Input);
        RefreshStats();
        SyncRecordButton();
        _win.Title = AppInfo.Title + " — " + live.Host.DisplayName;
    }

    private void ShowContent(Control c)
    {
        // Session areas are added on first show and then only toggled, so each terminal keeps its
        // state while hidden.
        if (!_content.Children.Contains(c)) _content.Children.Add(c);
        foreach (var ch in _content.Children) ch.IsVisible = ReferenceEquals(ch, c);
        if (ReferenceEquals(c, _empty)) _win.Title = AppInfo.Title;
    }

    // ==================== панели сессии ====================

    public void ToggleSftp()
    {
        var c = Current();
        if (c?.Host == null) return;
        // A visible pane is closed; otherwise the current host's SFTP is opened, which may reuse
        // another connected tab of the same host.
        if (c.Sftp != null && c.Sftp.IsVisible) { CloseSftp(c); return; }
        OpenSftp(c.Host);
    }

    private void OpenSftp(SshHost host)
    {
        // Prefers a connected session of this host, then any open one, and only then opens a new
        // tab.
        var live = _live.Values.FirstOrDefault(x => x.Host.Id == host.Id && !x.Closed && x.Ssh != null && x.Ssh.IsConnected)
                   ?? _live.Values.FirstOrDefault(x => x.Host.Id == host.Id && !x.Closed)
                   ?? OpenSsh(host); // SFTP без открытой сессии — открываем её во вкладке
        if (live == null) return;
        if (!ReferenceEquals(Current(), live))
            _tabs.Select(_tabs.Tabs.ToList().IndexOf(live.Tab));

        UpdateStatus("SFTP · подключение…");
        _ = Task.Run(() =>
        {
            try
            {
                // auth ещё идёт: ждём до 10с (по 100мс), пока Connected=true
                for (int w = 0; w < 100 && (live.Ssh == null || !live.Ssh.IsConnected) && !live.Closed; w++)
                    System.Threading.Thread.Sleep(100);
                // Reads live.Ssh again after the wait, so a reconnect during the wait is picked
                // up.
                var sftp = live.Ssh.CreateSftp();
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // If the tab was closed meanwhile, the fresh SFTP client is disposed instead
                    // of attached.
                    if (live.Closed) { try { sftp.Dispose(); } catch { } return; }
                    EnsureSftpPanel(live);
                    live.Sftp!.Attach(sftp);
                    ShowSftp(live, true);
                    UpdateStatus("SFTP · " + live.Host.DisplayName);
                });
            }
            catch (Exception ex)
            {
                // Any failure while waiting or creating the client is reported in a dialog on the
                // UI thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Msg.Show(_win, "SFTP: " + ex.Message, "SFTP", danger: true));
            }
        });
    }

    private void EnsureSftpPanel(LiveSession live)
    {
        // Created at most once per session; later opens reuse the same pane and splitter.
        if (live.Sftp != null) return;
        live.Sftp = new SftpPanel();
        live.Sftp.CloseRequested += () => CloseSftp(live);
        live.Splitter = new GridSplitter { Width = 5, ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(live.Splitter, 1);
        Grid.SetColumn(live.Sftp, 2);
        live.Area.Children.Add(live.Splitter);
        live.Area.Children.Add(live.Sftp);
        // Starts collapsed; OpenSftp calls ShowSftp with true after attaching the client.
        ShowSftp(live, false);
    }

    private void ShowSftp(LiveSession live, bool on)
    {
        var defs = live.Area.ColumnDefinitions;
        if (on)
        {
            // Ограничиваем ширину SFTP — терминал не сжимается меньше 360 px
            double avail = live.Area.Bounds.Width;
            // Pane width is the space left after 365 px, clamped to 300..440. For a 1000 px area
            // that gives 440, for 700 px it gives 335, and for 500 px it gives 300.
            double sftpWidth = Math.Max(300, Math.Min(440, avail - 365));
            defs[0].MinWidth = 360;
            defs[1].Width = new GridLength(5);
            defs[2].Width = new GridLength(sftpWidth);
            defs[2].MinWidth = 300;
        }
        else
        {
            // Collapsing clears the minimum widths as well, otherwise the zero-width columns would
            // still take space.
            defs[0].MinWidth = 0;
            defs[1].Width = new GridLength(0);
            defs[2].MinWidth = 0;
            defs[2].Width = new GridLength(0);
        }
        // Both null-forgiving reads rely on EnsureSftpPanel having created the pane and splitter
        // first.
        live.Sftp!.IsVisible = on;
        live.Splitter!.IsVisible = on;
    }

    private void CloseSftp(LiveSession? live)
    {
        if (live?.Sftp == null) return;
        try { live.Sftp.Detach(); } catch { }
        ShowSftp(live, false);
        // Focus goes back to the terminal unless the session has been torn down.
        if (!live.Closed) live.Term.Surface.Focus();
    }

    public async void ToggleRecord()
    {
        var live = Current();
        // Needs a selected session; without one the user is told to open one first.
        if (live == null) { await Msg.Show(_win, "Сначала откройте сессию.", "Record"); return; }
        if (live.Recorder != null && live.Recorder.IsRecording)
        {
            var p = live.Recorder.FilePath;
            live.Recorder.Stop();
            // Clearing the field after Stop makes the next toggle start a new recording with a
            // fresh file.
            live.Recorder = null;
            UpdateStatus("Record остановлен · " + p);
            Links.Reveal(p); // показать файл лога
        }
        else
        {
            live.Recorder = new SessionRecorder();
            // Start returns the log path, which is shown in the status bar.
            var path = live.Recorder.Start(live.Host.DisplayName);
            UpdateStatus("Record · " + path);
        }
        SyncRecordButton();
    }

    private void SyncRecordButton()
    {
        var live = Current();
        // Reflects only the selected tab, so switching tabs can change the button between its two
        // looks.
        bool on = live?.Recorder != null && live.Recorder.IsRecording;
        _recBtn.Content = on ? "● Rec" : "Record";
        // The rec style class is added or removed to match; the button text changes in the same
        // step.
        if (on) _recBtn.Classes.Add("rec");
        else _recBtn.Classes.Remove("rec");
    }

    // ==================== ключи / настройки ====================

    public async void OpenKeys()
    {
        await new KeyManagerDialog(_store).ShowDialog<object>(_win);
    }

    public async void OpenSettings()
    {
        var dlg = new SettingsDialog(_store);
        var fromDlg = await dlg.ShowDialog<object>(_win);
        bool ok = fromDlg is bool bok && bok;
        // Runs even on cancel, since the settings dialog may have changed the snippet list either
        // way.
        RefreshSnippets(); // редактор сниппетов внутри меняет список всегда, не только по OK
        if (!ok) return;
        ApplyTerminalChrome();
        // Locks after the new settings are applied when the dialog asked for it.
        if (dlg.RelockAfter) _win.Lock();
    }

    /// <summary>Экспорт целого .tlr (copy-only) в выбранную папку.</summary>
    public async void ExportBackup()
    {
        var storage = _win.StorageProvider;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Экспорт backup",
            SuggestedFileName = "calvivio-backup.tlr",
            DefaultExtension = "tlr",
            FileTypeChoices = new[] { new FilePickerFileType("Calvivio vault") { Patterns = new[] { "*.tlr" } } },
        });
        // A cancelled picker or a location without a local path leaves nothing to export.
        var path = file?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            // The message from ExportBackup is appended to the confirmation shown to the user.
            var msg = _store.ExportBackup(path);
            await Msg.Show(_win, "Сохранено:\n" + path + "\n" + msg + "\nОба файла нужно хранить вместе.", "Backup");
        }
        catch (Exception ex) { await Msg.Show(_win, ex.Message, "Backup", danger: true); }
    }

    private void ApplyTerminalChrome()
    {
        // Reapplies font, theme and copy settings to every open terminal, not just the selected
        // one.
        foreach (var live in _live.Values)
            ApplyChrome(live);
        var theme = TermThemes.Select(_store.Vault.Settings.TerminalTheme);
        // The content panel takes the theme background so areas around the terminals match it.
        _content.Background = new SolidColorBrush(Skin.ToAvalonia(theme.Background));
    }

    public void ClearTerminal()
    {
        var live = Current();
        if (live == null) return;
        live.Term.Surface.Clear();
        // After the local clear, byte 0x0C (form feed, Ctrl+L) asks the remote side to redraw a
        // clean screen; a write error is ignored.
        try { live.Ssh?.Write(new byte[] { 0x0C }); } catch { }
    }

    internal void UpdateStatus(string text)
    {
        int hostCount = _store.Vault?.Hosts.Count ?? 0;
        // Counts only alive tabs, so connecting or dropped sessions are left out.
        int online = _live.Values.Count(x => x.Tab.Alive);
        _status.Text = text + "    ·    " + hostCount + " хостов    ·    сессий: " + online + "    ·    calvivio.dev";
        // Each status update also redraws the stats line.
        RefreshStats();
    }

    private void RefreshStats()
    {
        // Живой якорь — ping, размер, кодировка (обновляется при событиях сессии)
        var live = Current();
        // Stats are cleared for no tab, or a tab that is not alive; SyncStatsMirror then hides the
        // mirror too.
        if (live?.Term == null || live.Tab == null || !live.Tab.Alive) { _stats.Text = ""; SyncStatsMirror(); return; }
        var s = live.Term.Surface;
        // Shows a placeholder until the first latency report arrives.
        string ping = live.LatencyMs is long ms ? ms + " ms" : "… ms";
        _stats.Text = ping + "   ·   " + s.Cols + "×" + s.Rows + "   ·   UTF-8";
        // Colour by latency: none is muted, up to 40 ms success, up to 120 ms warning, anything
        // above danger; for example 85 ms is shown as a warning.
        _stats.Foreground = Skin.B(!live.LatencyMs.HasValue ? Skin.Muted : live.LatencyMs.Value <= 40 ? Skin.Success : live.LatencyMs.Value <= 120 ? Skin.Warning : Skin.Danger);
        SyncStatsMirror();
    }

    // ==================== helpers ====================

    private Button AddToolButton(string text, Action a, string tip, string? cls = null)
    {
        var b = Skin.Btn(text, a, cls);
        // The same 96 px minimum width that LayoutToolbar restores when the toolbar is wide
        // enough.
        b.MinWidth = 96; b.Height = 40;
        ToolTip.SetTip(b, tip);
        _toolButtons.Children.Add(b);
        return b;
    }
}
