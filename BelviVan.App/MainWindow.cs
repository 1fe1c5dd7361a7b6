/*
 * Hosts the app's two screens by swapping Content between an unlock view and a Workspace, both
 * using the same VaultStore. Menu, hotkey and auto-lock actions are sent to whichever screen is
 * active. ShowUnlock drops the workspace and creates a fresh store. The unlock view's callback
 * runs ShowWorkspace, which builds a Workspace on that store and starts it. Lock reverses this: it
 * closes owned windows, tears down the workspace, locks the store and shows the unlock view again.
 * After each switch, SyncMenu toggles the menu items that need a vault.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelviVan.App.Controls;
using BelviVan.App.Dialogs;
using BelviVan.App.Views;
using SelnoNex.Core;

namespace BelviVan.App;

public sealed class MainWindow : Window
{
    private VaultStore? _store;
    private Workspace? _ws;
    private readonly DispatcherTimer _lockTimer;
    private NativeMenu? _menu;
    /// <summary>
    /// Item adds every item built with needVault true. SyncMenu enables these only while a
    /// workspace exists.
    /// </summary>
    private readonly List<NativeMenuItem> _needVault = new();

    public MainWindow()
    {
        Title = AppInfo.Title;
        Width = 1280; Height = 820; MinWidth = 980; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Skin.B(Skin.Bg);
        try { if (Skin.Logo != null) Icon = new WindowIcon(Skin.Logo); } catch { }
        App.TrackActivity(this);
        BuildMenu();
        // Menu gestures default to Meta, so other platforms also get Ctrl hotkeys as window key
        // bindings.
        if (!Skin.Mac) BuildKeyBindings();

        // The timer polls every 15 seconds, so a lock can fire up to about 15 seconds after the
        // idle limit passes.
        _lockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _lockTimer.Tick += (_, _) => CheckAutoLock();
        _lockTimer.Start();

        Closing += (_, _) => TearDownAll();
        ShowUnlock();
    }

    internal VaultStore? Store => _store;
    internal Workspace? Workspace => _ws;

    private void ShowUnlock()
    {
        _ws = null;
        _store = new VaultStore();
        Content = new UnlockView(_store, () => ShowWorkspace());
        Title = AppInfo.Title;
        SyncMenu();
    }

    private void ShowWorkspace()
    {
        App.Touch();
        _ws = new Workspace(this, _store!);
        Content = _ws;
        SyncMenu();
        // Start runs after Content is set and the menu is enabled, so the workspace is already in
        // the window when it starts.
        _ws.Start();
    }

    internal void TearDownAll()
    {
        try { _ws?.TearDownAll(); } catch { }
    }

    internal void Lock()
    {
        if (_ws == null) return;
        // Owned windows are copied to a list first so that closing them does not change the
        // collection being enumerated. A failed close is ignored, so locking still goes ahead.
        foreach (var w in OwnedWindows.ToList()) { try { w.Close(); } catch { } }
        TearDownAll();
        _store!.Lock();
        ShowUnlock();
    }

    private void CheckAutoLock()
    {
        if (_ws == null) return;
        if (_store?.Vault == null) return;
        // A missing settings object, or a value of zero or less, turns auto-lock off. Example:
        // with 5 minutes set and the last input 5.2 minutes ago, the next tick locks the vault.
        int mins = _store.Vault.Settings?.AutoLockMinutes ?? 0;
        if (mins <= 0) return;
        if (DialogWindow.OpenCount > 0) return; // не блокируем под диалогом
        if ((DateTime.UtcNow - App.LastInputUtc).TotalMinutes >= mins) Lock();
    }

    // Платформенное меню (Avalonia): на macOS — нативная строка меню.
    private NativeMenuItem Item(string text, Action a, Key key = Key.None,
        KeyModifiers mods = KeyModifiers.Meta, bool needVault = true)
    {
        var it = new NativeMenuItem(text);
        // Exceptions from any menu action are caught and shown as an error message instead of
        // escaping the click handler.
        it.Click += (_, _) => { try { a(); } catch (Exception e) { Msg.Show(this, e.Message, "Ошибка", danger: true); } };
        if (key != Key.None) it.Gesture = new KeyGesture(key, mods);
        if (needVault) _needVault.Add(it);
        return it;
    }

    private static NativeMenuItem Sub(string text, params NativeMenuItemBase[] items)
    {
        var m = new NativeMenu();
        foreach (var i in items) m.Add(i);
        return new NativeMenuItem(text) { Menu = m };
    }

    private void BuildMenu()
    {
        // Adding Shift to Meta separates pairs such as Meta+Shift+F for the SFTP panel from Meta+F
        // for host search.
        var mods = KeyModifiers.Meta | KeyModifiers.Shift;
        _menu = new NativeMenu();
        _menu.Add(Sub("Файл",
            Item("Новый хост…",            () => _ws?.EditHost(null),           Key.N),
            Item("Подключить выбранный хост",() => _ws?.ConnectSelected(),       Key.O),
            Item("Найти хост",             () => _ws?.FocusSearch(),            Key.F),
            new NativeMenuItemSeparator(),
            Item("Закрыть вкладку",        () => _ws?.CloseCurrentTab(),        Key.W),
            new NativeMenuItemSeparator(),
            Item("Ключи…",                 () => _ws?.OpenKeys(),               Key.K, mods),
            Item("Сниппеты…",              () => _ws?.EditSnippets()),
            Item("Экспорт backup…",        () => _ws?.ExportBackup()),
            Item("Показать папку данных в Finder", () => Links.Reveal(AppPaths.DataDirectory), needVault: false),
            new NativeMenuItemSeparator(),
            Item("Заблокировать",          Lock,                                Key.L)));

        _menu.Add(Sub("Правка",
            Item("Копировать",             () => _ = EditCommand("copy"),  Key.C, needVault: false),
            Item("Вставить",               () => _ = EditCommand("paste"), Key.V, needVault: false),
            Item("Вырезать",               () => _ = EditCommand("cut"),   Key.X, needVault: false),
            Item("Выделить всё",           () => _ = EditCommand("all"),   Key.A, needVault: false),
            new NativeMenuItemSeparator(),
            Item("Очистить экран",         () => _ws?.ClearTerminal(),          Key.K)));

        _menu.Add(Sub("Сессия",
            Item("Переподключить",         () => _ws?.Reconnect(),              Key.R, mods),
            Item("SFTP-панель",            () => _ws?.ToggleSftp(),             Key.F, mods),
            Item("Record (запись в лог)",  () => _ws?.ToggleRecord(),           Key.E, mods),
            Item("Показать логи в Finder",() => Links.Reveal(AppPaths.LogsDirectory), needVault: false),
            new NativeMenuItemSeparator(),
            Item("Следующая вкладка",      () => _ws?.NextTab(1),               Key.OemCloseBrackets, mods),
            Item("Предыдущая вкладка",     () => _ws?.NextTab(-1),              Key.OemOpenBrackets, mods)));

        _menu.Add(Sub("Справка",
            Item("calvivio.dev", () => Links.Open("https://calvivio.dev"), needVault: false),
            Item("О программе BelviVan", () => ShowAbout(), needVault: false)));

        NativeMenu.SetMenu(this, _menu);
    }

    private void SyncMenu()
    {
        bool on = _ws != null;
        foreach (var it in _needVault) it.IsEnabled = on;
    }

    private async Task EditCommand(string cmd)
    {
        // Edit commands act on the focused element of the active owned window, or of this window
        // if none is active. A text box takes all four commands. A terminal surface takes copy,
        // paste and select-all. Anything else is ignored.
        var focus = (OwnedWindows.FirstOrDefault(w => w.IsActive) ?? this)
            .FocusManager?.GetFocusedElement();
        if (focus is TextBox tb)
        {
            switch (cmd)
            {
                case "copy": tb.Copy(); break;
                case "paste": tb.Paste(); break;
                case "cut": tb.Cut(); break;
                case "all": tb.SelectAll(); break;
            }
            return;
        }
        if (focus is TerminalSurface ts)
        {
            switch (cmd)
            {
                case "copy": await ts.CopySelection(); break;
                case "paste": await ts.Paste(); break;
                case "all": ts.SelectAll(); break;
            }
        }
    }

    // Дополнительные хоткеи — на окне (общая логика обработчиков).
    private void BuildKeyBindings()
    {
        void Bind(Key k, KeyModifiers m, Action a)
            => KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(k, m), Command = new Cmd(a) });
        Bind(Key.N, KeyModifiers.Control, () => _ws?.EditHost(null));
        Bind(Key.L, KeyModifiers.Control, Lock);
        Bind(Key.W, KeyModifiers.Control, () => _ws?.CloseCurrentTab());
    }

    internal void OpenSettings() => _ws?.OpenSettings();

    internal void ShowAbout() => new AboutDialog().ShowDialog(this);

    /// <summary>
    /// Wraps an Action as an ICommand for key bindings. It can always execute, so CanExecuteChanged
    /// is never raised.
    /// </summary>
    private sealed class Cmd : System.Windows.Input.ICommand
    {
        private readonly Action _a;
        public Cmd(Action a) { _a = a; }
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => _a();
    }
}
