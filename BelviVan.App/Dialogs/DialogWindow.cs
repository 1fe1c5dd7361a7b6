/*
 * Gives in-app modal dialogs a common frame. Subclasses append content to Body through AddText and
 * AddField, then call Finish once to add the error line and the Cancel/OK row at the bottom. OK
 * awaits an optional validator. A returned message, or a thrown exception's message, is shown and
 * keeps the dialog open; otherwise the dialog closes with the result callback's value or true.
 * Cancel and Escape close with null, and a static counter follows the Opened and Closed events of
 * these windows.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BelviVan.App.Dialogs;

/// <summary>Shared chrome for in-app dialogs: title, body column, error line, Cancel/OK row.</summary>
internal class DialogWindow : Window
{
    /// <summary>
    /// This panel is the only child of the padded Border, so everything subclasses add stacks top
    /// to bottom inside the padding.
    /// </summary>
    protected readonly StackPanel Body = new StackPanel { Spacing = 0 };
    /// <summary>
    /// Stays hidden until ShowError receives non-empty text; only Finish places it in the layout,
    /// just above the button row.
    /// </summary>
    private readonly TextBlock _error = new TextBlock { Foreground = Skin.B(Skin.Danger), TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Avalonia.Thickness(0, 0, 0, 10) };
    /// <summary>
    /// Assigned only by Finish, so subclasses must not touch it before calling Finish.
    /// </summary>
    protected Button OkButton { get; private set; } = null!;

    /// <summary>Number of our dialogs currently open.</summary>
    public static int OpenCount { get; private set; }

    public DialogWindow(string title, double width = 520)
    {
        Title = title;
        Width = width;
        // The width is fixed and the height follows the content, so dialogs grow as fields are
        // added.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Skin.B(Skin.Bg);
        var pad = new Border { Padding = new Thickness(28, 22, 28, 22), Child = Body };
        Content = pad;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(null); } };
        // Counting on Opened rather than in the constructor means windows that are built but never
        // shown are not counted.
        Opened += (_, _) => OpenCount++;
        Closed += (_, _) => OpenCount--;

        App.TrackActivity(this);
    }

    protected void AddText(string text, Avalonia.Media.Color? color = null, double size = 12.5)
        => Body.Children.Add(new TextBlock { Text = text, Foreground = Skin.B(color ?? Skin.Muted), FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 12) });

    protected TextBox AddField(string caption, string value, bool password = false, string? placeholder = null)
    {
        Body.Children.Add(Skin.Caption(caption));
        var t = Skin.Input(placeholder, password);
        t.Text = value ?? "";
        t.Margin = new Avalonia.Thickness(0, 0, 0, 14);
        Body.Children.Add(t);
        return t;
    }

    /// <summary>
    /// Call after all fields are added, because the error line and the buttons are appended to the
    /// end of Body.
    /// </summary>
    protected void Finish(string okText, Func<Task<string?>>? validate, Func<object?>? result = null, bool danger = false)
    {
        Body.Children.Add(_error);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*"), Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        var cancel = Skin.Btn("Отмена", () => Close(null));
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        OkButton = Skin.Btn(okText, null, danger ? "danger" : "primary");
        OkButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        OkButton.IsDefault = true;
        OkButton.Click += async (_, _) =>
        {
            // OK is disabled while the validator is awaited, so repeated clicks or Enter presses
            // cannot start a second validation.
            OkButton.IsEnabled = false;
            string? err = null;
            // For example, a validator that returns "Name required" shows that text, re-enables OK
            // and leaves the dialog open; returning null lets it close.
            try { err = validate == null ? null : await validate(); }
            catch (Exception ex) { err = ex.Message; }
            OkButton.IsEnabled = true;
            if (err != null) { ShowError(err); return; }
            // With no result callback, or one that returns null, the dialog closes with true, so a
            // caller can tell OK (non-null) from Cancel or Escape (null).
            Close(result?.Invoke() ?? true);
        };
        Grid.SetColumn(OkButton, 2);
        row.Children.Add(cancel);
        row.Children.Add(OkButton);
        Body.Children.Add(row);
    }

    protected void ShowError(string? text) { _error.Text = text; _error.IsVisible = !string.IsNullOrEmpty(text); }

    protected void FocusOnOpen(Control c, bool selectAll = false)
    {
        // Posting at Input priority defers the focus call until the opening work has been
        // processed, so focus lands on a control that is already shown.
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            c.Focus(Avalonia.Input.NavigationMethod.Unspecified);
            if (selectAll && c is TextBox tb) tb.SelectAll();
        }, DispatcherPriority.Input);
    }
}
