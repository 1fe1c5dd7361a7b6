/*
 * Builds a read-only info window on the shared dialog frame. A header shows the logo, the name and
 * the version from AppInfo. Below it come a description line, the data directory, a row with the
 * site link and OK, and a small footer. Everything is appended to Body in constructor order, so
 * the order of the Add calls is the on-screen order.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SelnoNex.Core;

namespace BelviVan.App.Dialogs;

internal sealed class AboutDialog : DialogWindow
{
    public AboutDialog() : base("О программе", 440)
    {
        // The zero-margin header row keeps the logo and title side by side, with a 16-unit gap
        // below before the description text.
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Avalonia.Thickness(0, 0, 0, 16) };
        head.Children.Add(new Avalonia.Controls.Image { Source = Skin.Logo, Width = 64, Height = 64 });
        var wm = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        wm.Children.Add(new Avalonia.Controls.TextBlock { Text = "BelviVan", FontSize = 22, FontWeight = FontWeight.Bold });
        wm.Children.Add(new Avalonia.Controls.TextBlock { Text = "Версия " + AppInfo.Version + " · macOS", Foreground = Skin.B(Skin.Muted), FontSize = 12.5, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
        head.Children.Add(wm);
        Body.Children.Add(head);
        AddText("SSH-клиент: хосты, ключи и пароли в зашифрованном хранилище (AES-256, мастер-пароль), терминал, SFTP, сниппеты, запись сессий. Бесплатно.", Skin.Text, 13);
        AddText("Хранилище: " + AppPaths.DataDirectory);
        // The star column takes the spare width, so the link sits at the left and the OK button in
        // the Auto column stays at the right edge.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var site = Skin.SiteLink(); site.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(site);
        // OK closes with true and, as the default button, also fires on Enter; Escape is handled
        // by the base class and closes with null.
        var ok = Skin.Btn("OK", () => Close(true), "primary");
        ok.MinWidth = 110; ok.IsDefault = true;
        Avalonia.Controls.Grid.SetColumn(ok, 1);
        row.Children.Add(ok);
        Body.Children.Add(row);
        Body.Children.Add(new Avalonia.Controls.TextBlock { Text = "© 2026 calvivio.dev", FontSize = 11, Foreground = Skin.B(Skin.Muted), Margin = new Avalonia.Thickness(0, 14, 0, 0) });
    }
}
