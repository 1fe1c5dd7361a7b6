using System;
using System.IO;

namespace BelviVan.App;

internal static class AppInfo
{
    public const string Title = "BelviVan";

    public static string Version => typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Per-user data root: the system's application-data folder (on Linux $XDG_CONFIG_HOME or
    /// ~/.config, also when it does not exist yet) plus "BelviVan".
    /// </summary>
    public static string DefaultRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "BelviVan");
}
