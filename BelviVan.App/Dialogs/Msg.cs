/*
 * Shows a message or yes/no question as a modal window in the app palette and reports whether the
 * user confirmed. The text and buttons go into the window's root StackPanel, and both Enter and
 * initial focus go to OK or "Да".
 */
using System.Threading.Tasks;

using Avalonia.Controls;

namespace BelviVan.App.Dialogs;

// Замена системных окон (на macOS системный MessageBox — нативный NSAlert, вне стиля
// приложения): OK / Да-Нет в окне в палитре. Фокус и Enter — на OK или «Да».
internal static class Msg
{
    public static async Task<bool> Show(Window? owner, string text, string title,
        bool yesNo = false, bool danger = false)
    {
        // Without an owner nothing is shown, and the result is false, the same as "Нет".
        if (owner is null) return false;

        var w = new DialogWindow(title, 460);
        // Relies on DialogWindow content being a Border around a StackPanel; these casts throw if
        // that layout changes.
        var root = (StackPanel)((Border)w.Content!).Child!;
        root.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = Skin.B(danger ? Skin.Danger : Skin.Text),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 13.5,
            Margin = new Avalonia.Thickness(0, 4, 0, 18)
        });

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 12
        };
        if (!yesNo)
        {
            var ok = Skin.Btn("OK", () => w.Close(true), "primary");
            ok.MinWidth = 110;
            ok.IsDefault = true;
            buttons.Children.Add(ok);
            w.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ok.Focus(), Avalonia.Threading.DispatcherPriority.Input);
        }
        else
        {
            // "Нет" closes with false; the danger flag restyles only "Да" and the text colour.
            var no = Skin.Btn("Нет", () => w.Close(false));
            no.MinWidth = 110;
            buttons.Children.Add(no);
            var yes = Skin.Btn("Да", () => w.Close(true), danger ? "danger" : "primary");
            yes.MinWidth = 110;
            yes.IsDefault = true;
            buttons.Children.Add(yes);   // Да — справа, Нет — левее
            w.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => yes.Focus(), Avalonia.Threading.DispatcherPriority.Input);
        }
        root.Children.Add(buttons);

        // Only a result of exactly true counts; closing the window any other way yields false.
        return await w.ShowDialog<object?>(owner) is true;
    }
}
