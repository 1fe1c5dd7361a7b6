/*
 * Sets the data root, then starts Avalonia with the App class under the classic desktop lifetime.
 * That call blocks until the app shuts down, and Main then returns 0.
 */
using Avalonia;
using System;
using SelnoNex.Core;

namespace BelviVan.App;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        AppPaths.Root = AppInfo.DefaultRoot();   // путь данных — в единый AppInfo
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new MacOSPlatformOptions { DisableDefaultApplicationMenuItems = false })
            .LogToTrace();
}
