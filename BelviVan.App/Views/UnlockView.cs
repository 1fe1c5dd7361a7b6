/*
 * Fills the window with a card that either creates a new vault or unlocks an existing one, then
 * invokes the unlocked callback. The mode is fixed once from store.Exists. First-run mode adds a
 * confirmation box, a wipe checkbox and an attempt limit, while unlock mode shows the stored wipe
 * settings and failure count. The button and Enter in either password box both go to Submit.
 * Submit runs the blocking store call on a worker task and turns each UnlockResult into a message
 * or a follow-up step.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelviVan.App.Dialogs;
using SelnoNex.Core;

namespace BelviVan.App.Views;

internal sealed class UnlockView : Backdrop
{
    private readonly VaultStore _store;
    private readonly bool _firstRun;
    /// <summary>
    /// _pass2, _attempts and _wipe are created only in first-run mode and stay null otherwise;
    /// Submit reads them only inside its first-run branch.
    /// </summary>
    private readonly TextBox _pass, _pass2, _attempts;
    private readonly CheckBox _wipe;
    private readonly TextBlock _hint;
    private readonly Button _go;
    private readonly Action _unlocked;

    public UnlockView(VaultStore store, Action unlocked)
    {
        _store = store;
        _unlocked = unlocked;
        // The mode is decided once here; the view does not switch if the vault files appear or
        // vanish later.
        _firstRun = !store.Exists;

        var card = new StackPanel { Spacing = 0 };

        // ---------- head: logo + wordmark ----------
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 4, 0, 22) };
        head.Children.Add(new Image { Source = Skin.Logo, Width = 56, Height = 56, VerticalAlignment = VerticalAlignment.Center });
        var wm = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        wm.Children.Add(new TextBlock { Text = "BelviVan", FontSize = 26, FontWeight = FontWeight.Bold, Foreground = Skin.B(Skin.Text) });
        wm.Children.Add(new TextBlock { Text = _firstRun ? "calvivio.dev · создание хранилища" : "calvivio.dev · AES-256 · локальный пароль", FontSize = 12.5, Foreground = Skin.B(Skin.Muted), Margin = new Thickness(0, 4, 0, 0) });
        Grid.SetColumn(wm, 1);
        head.Children.Add(wm);
        card.Children.Add(head);

        // ---------- form ----------
        card.Children.Add(Skin.Caption("Мастер-пароль"));
        _pass = Skin.Input(password: true);
        _pass.Name = "MasterPassword";
        _pass.Margin = new Thickness(0, 0, 0, 14);
        card.Children.Add(_pass);

        if (_firstRun)
        {
            card.Children.Add(Skin.Caption("Повторите пароль"));
            _pass2 = Skin.Input(password: true);
            _pass2.Margin = new Thickness(0, 0, 0, 14);
            card.Children.Add(_pass2);

            _wipe = new CheckBox { Content = new TextBlock { Text = "Удалить все данные после N неверных попыток", TextWrapping = TextWrapping.Wrap } };
            card.Children.Add(_wipe);

            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,120"), Margin = new Thickness(0, 8, 0, 12) };
            row.Children.Add(new TextBlock { Text = "Попыток до очистки", Foreground = Skin.B(Skin.Muted), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
            _attempts = new TextBox { Text = "5", TextAlignment = TextAlignment.Center };
            Grid.SetColumn(_attempts, 1);
            row.Children.Add(_attempts);
            card.Children.Add(row);
        }

        _hint = new TextBlock { FontSize = 12, Foreground = Skin.B(Skin.Muted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 18) };
        // First run shows the target directory and the note about the file pair; an existing vault
        // shows the header details from HintForExisting.
        _hint.Text = _firstRun
            ? $"Хранилище: {store.DataDirectory}. Ключи SSH и пароли живут только внутри шифрованного vault — без пары vault.tlr + vault.seal они бесполезны."
            : HintForExisting();
        card.Children.Add(_hint);

        _go = Skin.Btn(_firstRun ? "Создать хранилище" : "Войти", Submit, "primary");
        _go.Name = "UnlockButton";
        _go.HorizontalAlignment = HorizontalAlignment.Stretch;
        _go.Height = 46;
        card.Children.Add(_go);

        var link = Skin.SiteLink();
        link.Margin = new Thickness(0, 14, 0, 0);
        card.Children.Add(link);

        var box = new Border
        {
            Background = Skin.B(Skin.Surface),
            BorderBrush = Skin.B(Skin.Accent, 80),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(36, 28, 36, 26),
            Width = 500,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = card,
            BoxShadow = BoxShadows.Parse("0 18 60 0 #70000000"),
        };

        // The ScrollViewer lets the 500-wide card scroll vertically when the window is shorter
        // than the card.
        Children.Add(new ScrollViewer { Content = box, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });

        // Enter submits
        _pass.KeyDown += (s, e) => { if (e.Key == Key.Enter) { e.Handled = true; Submit(); } };
        // Guarded because the confirmation box exists only in first-run mode.
        if (_pass2 != null) _pass2.KeyDown += (s, e) => { if (e.Key == Key.Enter) { e.Handled = true; Submit(); } };

        // Focus is posted at Input priority so it runs after the attach has completed rather than
        // during it.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(
            () => _pass.Focus(Avalonia.Input.NavigationMethod.Unspecified), DispatcherPriority.Input);
    }

    /// <summary>
    /// Reloads the locked header on each call so the counts are current. For example, with wipe on,
    /// a maximum of 5 and 2 failures, it returns the directory, a blank line, and the limit with
    /// the failures so far. If no header is loaded, only the directory is returned.
    /// </summary>
    private string HintForExisting()
    {
        _store.LoadLockedHeader();
        var h = _store.LockedHeader;
        if (h == null) return "Файл хранилища: " + _store.DataDirectory;
        var lines = h.WipeEnabled ? $"Очистка после {h.MaxFailedAttempts} попыток · уже {h.FailedAttempts}" : "Очистка выключена";
        return _store.DataDirectory + "\n\n" + lines;
    }

    /// <summary>
    /// The window hosting this view is used as owner for message boxes; it is null while the view
    /// is not attached.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    private async void Submit()
    {
        // Drops Enter presses while a create or unlock call is running, because the button is
        // disabled during those calls.
        if (!_go.IsEnabled) return;
        var pass = _pass.Text ?? "";
        // The 4-character minimum is checked before the mode branch, so both create and unlock
        // reject short input without touching the store.
        if (pass.Length < 4) { await Msg.Show(Owner, "Пароль не короче 4 символов.", "Пароль", danger: false); return; }

        if (_firstRun)
        {
            if (pass != (_pass2.Text ?? "")) { await Msg.Show(Owner, "Пароли не совпадают.", "Пароль", danger: false); return; }
            // Empty or non-numeric text parses to 0, which becomes the default of 5; negative
            // values pass through to the clamp.
            int max; int.TryParse(_attempts.Text, out max); if (max == 0) max = 5;
            // Clamped to the range 2..20, for example "1" becomes 2, "50" becomes 20 and "-3"
            // becomes 2.
            max = System.Math.Max(2, System.Math.Min(20, max));
            try
            {
                _go.IsEnabled = false;
                // The checkbox is read on the UI thread before Task.Run, because the lambda runs
                // on a worker thread.
                bool wipe = _wipe.IsChecked == true;
                // Create runs on a worker thread; if it throws, the catch re-enables the button so
                // the user can retry.
                await System.Threading.Tasks.Task.Run(() => _store.Create(pass, wipe, max));
                _unlocked();
            }
            catch (System.Exception ex) { _go.IsEnabled = true; await Msg.Show(Owner, "Не удалось создать хранилище: " + ex.Message, "Ошибка", danger: true); }
            return;
        }

        _go.IsEnabled = false;
        _go.Content = "Проверка…";
        // Unlock runs off the UI thread, and the button is restored before the switch so every
        // outcome leaves it usable.
        var r = await System.Threading.Tasks.Task.Run(() => _store.Unlock(pass));
        _go.Content = "Войти";
        _go.IsEnabled = true;

        switch (r)
        {
            case UnlockResult.Ok: _unlocked(); break;
            case UnlockResult.WrongPassword:
                // The header is reloaded so the remaining count uses the state stored after this
                // attempt. For example, a maximum of 5 with 3 failures leaves 2, and Math.Max
                // keeps the count from going below 0.
                _store.LoadLockedHeader();
                var h = _store.LockedHeader;
                string left = (h != null && h.WipeEnabled) ? "\nОсталось попыток: " + System.Math.Max(0, h.MaxFailedAttempts - h.FailedAttempts) : "";
                await Msg.Show(Owner, "Неверный пароль." + left, "Вход", danger: true);
                // The hint is refreshed so the failure count shown under the form matches the
                // message.
                _hint.Text = HintForExisting();
                _pass.Text = "";
                _pass.Focus(Avalonia.Input.NavigationMethod.Unspecified);
                break;
            case UnlockResult.Wiped:
                await Msg.Show(Owner, "Слишком много неверных попыток. Хранилище уничтожено.", "Очистка", danger: true);
                // After a wipe there is nothing left to unlock, so the owning window is closed,
                // posted so that the message window has finished closing and the app can end.
                Dispatcher.UIThread.Post(() => Owner?.Close());
                break;
            case UnlockResult.SealMismatch:
                // Covers a missing vault.seal or one that belongs to another vault; the user is
                // told to copy the whole data folder.
                await Msg.Show(Owner, "Нет пары vault.seal или она от другого хранилища. Скопируйте всю папку data целиком.", "Связка файлов", danger: true);
                break;
            // Any other result is reported as a damaged vault.
            default:
                await Msg.Show(Owner, "Хранилище повреждено.", "Ошибка", danger: true);
                break;
        }
    }
}
