using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace BelviVan.App;

/// <summary>
/// Application root. After UI init we show a single shell window that hosts
/// the session workspace.
///
/// The shell window and the time of the last user input live in statics so
/// any window/control can reach them.
/// </summary>
public partial class App : Application
{
    internal static MainWindow? Main { get; private set; }
    /// <summary>
    /// Starts at type initialization, so idle time counts from startup until the first input.
    /// </summary>
    internal static DateTime LastInputUtc { get; private set; } = DateTime.UtcNow;

    internal static void Touch() => LastInputUtc = DateTime.UtcNow;

    /// <summary>Attach activity tracking to any window (called from MainWindow).</summary>
    internal static void TrackActivity(Window w)
    {
        // Shared by every pointer-move call for this window; null until the first move, so the
        // first move only records a position and never counts as input.
        Avalonia.Point? last = null;
        // Tunnel with handledEventsToo, so Key / Pointer events count even
        // when a child control marks them handled.
        const Avalonia.Interactivity.RoutingStrategies r =
            Avalonia.Interactivity.RoutingStrategies.Tunnel;
        w.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, _) =>
        {
            Touch();
        }, r, handledEventsToo: true);
        w.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, _) =>
        {
            Touch();
        }, r, handledEventsToo: true);
        w.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, (_, _) =>
        {
            Touch();
        }, r, handledEventsToo: true);
        // Movement counts only on an actual delta.
        w.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent, (_, e) =>
        {
            var p = e.GetPosition(w);
            // Needs a previous position that differs, so a repeated move event at the same spot
            // leaves LastInputUtc unchanged.
            if (last.HasValue && last.Value != p) Touch();
            last = p;
        }, r, handledEventsToo: true);
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Native application menu: About and Settings (Cmd+,).
        Name = "BelviVan";
        var about = new Avalonia.Controls.NativeMenuItem("О программе BelviVan");
        about.Click += (_, _) => Main?.ShowAbout();
        var settingsMenu = new Avalonia.Controls.NativeMenuItem("Настройки…")
        {
            Gesture = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.OemComma,
                Avalonia.Input.KeyModifiers.Meta),
        };
        settingsMenu.Click += (_, _) => Main?.OpenSettings();
        var menu = new Avalonia.Controls.NativeMenu();
        menu.Add(about);
        menu.Add(new Avalonia.Controls.NativeMenuItemSeparator());
        menu.Add(settingsMenu);
        // Attached to the application object rather than a window, so the menu does not depend on
        // which window has focus.
        Avalonia.Controls.NativeMenu.SetMenu(this, menu);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Main is set only under the classic desktop lifetime; under any other lifetime it
            // stays null and the menu handlers do nothing.
            Main = new MainWindow();
            desktop.MainWindow = Main;
            // Quit when the shell is closed, and tear every session down on
            // shutdown so ssh children don't outlive us.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Runs before the lifetime exits, while Main still holds the shell window; Main is
            // never reset to null here.
            desktop.ShutdownRequested += (_, _) => Main?.TearDownAll();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
