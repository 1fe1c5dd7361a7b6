/*
 * Hands URLs and file-system paths to the operating system's own opener, choosing the command for
 * each platform. Both methods swallow every exception, so a failed launch gives the caller no
 * sign.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BelviVan.App;

internal static class Links
{
    public static void Open(string url)
    {
        try
        {
            // On macOS the URL goes to the open command as one argument-list entry, so no shell
            // parsing applies. On other platforms, shell execution picks the handler for the URL.
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                psi.ArgumentList.Add(url);
                Process.Start(psi);
            }
            else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    // Показать файл/папку: Finder (selectает файл в своей папке), Проводник (/select), xdg-open.
    public static void Reveal(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return;
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                if (File.Exists(path)) psi.ArgumentList.Add("-R");
                // An existing file is revealed with -R. An existing directory is opened itself. A
                // path that is neither falls back to its parent directory.
                psi.ArgumentList.Add(File.Exists(path) ? path : (Directory.Exists(path) ? path : Path.GetDirectoryName(path)!));
                Process.Start(psi);
            }
            else if (OperatingSystem.IsWindows())
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            else
            {
                var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                psi.ArgumentList.Add(Path.GetDirectoryName(path)!);
                Process.Start(psi);
            }
        }
        catch { }
    }
}
