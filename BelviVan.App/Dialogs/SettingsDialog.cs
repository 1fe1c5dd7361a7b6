/*
 * Builds a scrollable settings window over the vault's settings object. The constructor fills
 * checkboxes, number boxes and a terminal-theme picker from the stored values. It hands Finish two
 * things: Validate as the check step and Apply as the save action. In this class only Apply writes
 * the settings back: it clamps the numbers, copies the checkbox states and theme id, changes the
 * master password if a new one was typed, and saves the store. RelockAfter tells the caller
 * whether the password was changed.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SelnoNex.Core;
using SelnoNex.Terminal;

namespace BelviVan.App.Dialogs;

internal sealed class SettingsDialog : DialogWindow
{
    private readonly VaultStore _store;
    /// <summary>
    /// These controls hold the edited values between the constructor and Apply, which reads them
    /// all back into the settings object.
    /// </summary>
    private readonly CheckBox _wipe, _auto, _copySelect, _copyRight, _copyShift, _copyCtrlC;
    private readonly TextBox _attempts, _keep, _font, _lockMin, _oldPass, _newPass, _newPass2;
    private readonly ComboBox _termTheme;
    private readonly Border _preview;
    /// <summary>
    /// Set only in Apply, and only when a new password was entered; the caller reads it after the
    /// dialog closes.
    /// </summary>
    public bool RelockAfter { get; private set; }

    public SettingsDialog(VaultStore store) : base("Настройки", width: 580)
    {
        _store = store;
        var s = store.Vault.Settings;
        // длинное окно со своей прокруткой: строки не обрезаются
        SizeToContent = SizeToContent.Manual;
        Height = 820;
        MinHeight = 520;
        CanResize = true;
        ((Border)Content).Child = null;
        var border = (Border)Content;
        var scroller = new ScrollViewer { Content = Body, Padding = new Thickness(0, 0, 12, 0) };
        border.Child = scroller;

        Body.Children.Add(Skin.Header("Безопасность"));
        _wipe = Check("Удалять хранилище после N неверных паролей", s.WipeOnFailedAttempts);
        _attempts = NumberRow("N попыток", s.MaxFailedAttempts);
        _auto = Check("Автоподключение хостов с галочкой Auto", s.AutoConnectOnStart);
        _keep = NumberRow("Keep-alive, сек", s.KeepAliveSeconds);
        _font = NumberRow("Шрифт терминала, pt", s.FontSize);

        // ---- внешность терминала -----------------------------------------
        Body.Children.Add(Skin.Caption("Тема терминала"));
        _termTheme = new ComboBox();
        _termTheme.HorizontalAlignment = HorizontalAlignment.Stretch;
        _termTheme.ItemsSource = TermThemes.All.ToList();
        // Find may return null for an unknown stored id; PaintPreview and Apply both handle a null
        // selection with their own fallbacks.
        _termTheme.SelectedItem = TermThemes.Find(s.TerminalTheme);
        Body.Children.Add(_termTheme);
        _preview = new Border { Height = 38, Margin = new Thickness(0, 10, 0, 16),
            CornerRadius = new CornerRadius(6),
            BorderBrush = Skin.B(Skin.Border), BorderThickness = new Thickness(1) };
        Body.Children.Add(_preview);
        // Subscribing and then calling once draws the stored theme right away and redraws it on
        // every change.
        _termTheme.SelectionChanged += (_, _) => PaintPreview();
        PaintPreview();

        Body.Children.Add(Skin.Header("Копирование в терминале"));
        // на Mac ⌘C/⌘V — настоящие копирование и вставка
        if (Skin.Mac)
            AddText("⌘C / ⌘V копируют и вставляют всегда. Ctrl+C уходит на сервер как прерывание.", size: 12.5);
        _copyShift = Check("Ctrl+Shift+C / Ctrl+Shift+V  и  Ctrl+Insert / Shift+Insert", s.CopyCtrlShift);
        _copyRight = Check("Правый клик копирует выделенное, иначе вставляет", s.CopyRightClick);
        _copySelect = Check("Копировать сразу при выделении мышью", s.CopyOnSelect);
        _copyCtrlC = Check("Ctrl+C копирует выделенное (иначе как в SSH — прерывание)", s.CopyCtrlC);
        _lockMin = NumberRow("Автоблок, мин (0 = нет)", s.AutoLockMinutes);
        AddText("Считаются клавиатура и мышь в любом окне программы.", size: 12.5);

        Body.Children.Add(Skin.Header("Сниппеты"));
        var snipRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,170") };
        snipRow.Margin = new Thickness(0, 0, 0, 18);
        var snipInfo = new TextBlock { FontSize = 12, Foreground = Skin.B(Skin.Muted),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        ShowSnippetCount(snipInfo);
        snipRow.Children.Add(snipInfo);
        var snipBtn = Skin.Btn("Сниппеты…", async () =>
        {
            var dlg = new SnippetsDialog(_store);
            // The count is refreshed only when the snippets dialog returns true; any other result
            // leaves the old text.
            if (await dlg.ShowDialog<object?>(this) is true)
                ShowSnippetCount(snipInfo);
        });
        snipBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(snipBtn, 2);
        snipRow.Children.Add(snipBtn);
        Body.Children.Add(snipRow);

        Body.Children.Add(Skin.Header("Сменить мастер-пароль"));
        _oldPass = AddField("Текущий", "", password: true);
        _newPass = AddField("Новый", "", password: true);
        _newPass2 = AddField("Повтор", "", password: true);
        AddText($"Данные: {store.DataDirectory}\n\nНужны оба файла: vault.tlr и vault.seal. " +
                "Файлы совместимы с Windows-версией: папку data можно перенести между компьютерами.",
                Skin.Text, 12);
        // Both null-conditionals mean the click does nothing if there is no main window or
        // workspace.
        var exportBtn = Skin.Btn("Экспорт backup", () => App.Main?.Workspace?.ExportBackup());
        exportBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        exportBtn.Margin = new Thickness(0, 0, 0, 10);
        Body.Children.Add(exportBtn);

        // Validate is synchronous, so it is wrapped in an already-completed task to fit the
        // asynchronous check Finish expects.
        Finish("Сохранить", () => System.Threading.Tasks.Task.FromResult(Validate()), Apply);

        var ver = new TextBlock { Text = $"{AppInfo.Title}  ·  SSH-клиент",
            FontSize = 12, Foreground = Skin.B(Skin.Muted), Margin = new Thickness(0, 16, 0, 4) };
        Body.Children.Add(ver);
        Body.Children.Add(Skin.SiteLink());
    }

    private CheckBox Check(string text, bool on)
    {
        var c = new CheckBox
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            IsChecked = on,
            Margin = new Thickness(0, 0, 0, 8),
        };
        Body.Children.Add(c);
        return c;
    }

    private TextBox NumberRow(string caption, int value)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,120"), Margin = new Thickness(0, 4, 0, 12) };
        grid.Children.Add(new TextBlock { Text = caption, Foreground = Skin.B(Skin.Muted), FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center });
        var box = new TextBox { Text = value.ToString(), TextAlignment = Avalonia.Media.TextAlignment.Center };
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        Body.Children.Add(grid);
        return box;
    }

    // ---- предпросмотр: палитра и фон выбранной темы ------------------------
    private void PaintPreview()
    {
        // With nothing selected, the first theme in the list is previewed.
        var theme = (_termTheme.SelectedItem as TermTheme) ?? TermThemes.All[0];
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
            Margin = new Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center };
        // Palette entries 1 through 7 are drawn as swatches, followed by a sample prompt in the
        // theme's foreground colour over its background.
        for (int i = 1; i <= 7; i++)
            strip.Children.Add(new Border { Width = 18, Height = 16,
                Background = Skin.B(Skin.ToAvalonia(theme.Get(i, false))) });
        strip.Children.Add(new TextBlock { Text = "root@host:~#", FontFamily = Skin.Mono,
            FontSize = 13, Foreground = Skin.B(Skin.ToAvalonia(theme.Foreground)),
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        _preview.Background = Skin.B(Skin.ToAvalonia(theme.Background));
        // A new strip replaces the old one on each call, so no stale swatches remain.
        _preview.Child = strip;
    }

    private string? Validate()
    {
        var newP = _newPass.Text ?? "";
        // An empty new password means no password change, so validation passes without checking
        // the current one.
        if (newP.Length == 0) return null;
        if (newP.Length < 4) return "Новый пароль слишком короткий.";
        if (newP != (_newPass2.Text ?? "")) return "Новые пароли не совпадают.";
        // The stored password is checked last, only after the cheaper length and match checks have
        // passed.
        if (!_store.VerifyPassword(_oldPass.Text ?? "")) return "Текущий пароль неверен.";
        return null;
    }

    private void ShowSnippetCount(TextBlock snipInfo)
    {
        snipInfo.Text = "Команды из выпадающего списка на панели: " +
                        (_store.Vault.Snippets?.Count ?? 0) +
                        " шт. Порядок, текст и Enter после команды настраиваются в редакторе.";
    }

    private object? Apply()
    {
        var s = _store.Vault.Settings;
        s.WipeOnFailedAttempts = _wipe.IsChecked == true;
        // A failed parse leaves att at 0, which picks the default of 5. For example, blank or "0"
        // gives 5, "1" gives 2, "50" gives 20, and "-3" gives 2.
        _ = int.TryParse(_attempts.Text, out int att);
        s.MaxFailedAttempts = Math.Max(2, Math.Min(20, att == 0 ? 5 : att));
        s.AutoConnectOnStart = _auto.IsChecked == true;
        _ = int.TryParse(_keep.Text, out int ka);
        // No upper bound here: blank gives 30, "5" gives 10, and "600" stays 600.
        s.KeepAliveSeconds = Math.Max(10, ka == 0 ? 30 : ka);
        _ = int.TryParse(_font.Text, out int fnt);
        // Blank gives 11, "8" gives 9, and "30" gives 22.
        s.FontSize = Math.Max(9, Math.Min(22, fnt == 0 ? 11 : fnt));
        // When no theme is selected, the id "calvivio" is stored.
        s.TerminalTheme = (_termTheme.SelectedItem as TermTheme)?.Id ?? "calvivio";
        s.CopyCtrlShift = _copyShift.IsChecked == true;
        s.CopyRightClick = _copyRight.IsChecked == true;
        s.CopyOnSelect = _copySelect.IsChecked == true;
        s.CopyCtrlC = _copyCtrlC.IsChecked == true;
        _ = int.TryParse(_lockMin.Text, out int lk);
        // Unlike the fields above, 0 is kept as entered and means no auto-lock. Blank or "-5"
        // gives 0, and "300" gives 120.
        s.AutoLockMinutes = Math.Max(0, Math.Min(120, lk));
        // Validate has already confirmed the length, the match and the current password, so
        // ChangePassword is reached only with checked input.
        if (!string.IsNullOrEmpty(_newPass.Text))
        {
            _store.ChangePassword(_oldPass.Text ?? "", _newPass.Text);
            RelockAfter = true;
        }
        // Saving comes after the password change, so a single save stores both the new settings
        // and the new password.
        _store.Save();
        return true;
    }
}
