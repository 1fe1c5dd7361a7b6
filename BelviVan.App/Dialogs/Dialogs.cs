/*
 * Defines the modal dialogs built on DialogWindow: a single-name prompt, passphrase entry for a
 * protected key, a new passphrase with a repeat field, the SSH host editor, and the colour swatch
 * row that editor uses. Each dialog adds fields to the shared Body, then calls Finish with a
 * validator that yields an error text or null and, where given, a function producing the result.
 * The static Ask helpers show the dialog modally and turn any non-string result into null.
 * NewPassphraseDialog instead exposes its values as properties, and HostEditDialog writes straight
 * into the SshHost it was given.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

using SelnoNex.Core;

namespace BelviVan.App.Dialogs;

// — Имя: новый ключ, новый локальный диск, переименование, новая папка.
//   Имя сразу выделяется без расширения (.zip и подобные хвосты).
internal sealed class InputDialog : DialogWindow
{
    /// <summary>
    /// The only input field; Value reads it trimmed, so surrounding spaces never reach the caller
    /// or the check.
    /// </summary>
    private readonly TextBox _box;

    private InputDialog(string title, string caption, string value,
        string? placeholder, Func<string, string?>? check) : base(title, 480)
    {
        _box = AddField(caption, value, false, placeholder);
        // An empty trimmed name is rejected before check runs, so check only ever sees non-empty
        // text; a null from check, or no check at all, accepts the input, and the trimmed text
        // becomes the dialog result.
        Finish("OK", () => { var t = Value; return Task.FromResult(t.Length == 0 ? "Введите имя." : check?.Invoke(t)); },
            () => Value);
        // Focus and selection are posted at Input priority from Opened rather than set in the
        // constructor, so they are applied once the window is shown.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _box.Focus();
            var name = _box.Text ?? "";
            var dot = name.LastIndexOf('.');        // «архив.zip» — хвост не трогаем
            _box.SelectionStart = 0;
            // Selection stops at the last dot only when that dot is past the first character:
            // "archive.zip" selects "archive" (dot 7), while ".bashrc" (dot 0) and "notes" (no
            // dot, -1) select the whole name.
            _box.SelectionEnd = dot > 0 ? dot : name.Length;
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    private string Value => (_box.Text ?? "").Trim();

    public static async Task<string?> Ask(Window? owner, string title, string caption,
        string value, string? placeholder = null, Func<string, string?>? check = null)
    {
        var w = new InputDialog(title, caption, value, placeholder, check);
        // Any result that is not a string comes back as null.
        return await w.ShowDialog<object?>(owner) is string s ? s : null;
    }
}

// — Пароль ключа: для зашифрованного ключа.
internal sealed class PassphraseDialog : DialogWindow
{
    private readonly TextBox _pass;

    private PassphraseDialog(string keyName, string? detail, Func<string, string?>? check) : base("Пароль ключа", 480)
    {
        AddText("Ключ «" + keyName + "» защищён паролем.", Skin.Text, 13.5);
        if (!string.IsNullOrEmpty(detail)) AddText(detail, null, 12.5);
        AddText("Пароль сохранится в зашифрованном хранилище вместе с ключом и будет подставляться при подключении.", null, 12.5);
        _pass = AddField("Пароль ключа", "", true, "passphrase");
        // Проверка — в фоне, чтобы не держать UI-поток.
        Finish("Открыть ключ", async () =>
        {
            var p = _pass.Text ?? "";
            if (p.Length == 0) return "Введите пароль ключа.";
            // The check runs on a thread-pool task, so it must not touch UI controls; with no
            // check, any non-empty passphrase is accepted, and the untrimmed text is the result.
            return check is null ? null : await Task.Run(() => check(p));
        }, () => _pass.Text ?? "");
        FocusOnOpen(_pass, false);
    }

    public static async Task<string?> Ask(Window? owner, string keyName, string? detail,
        Func<string, string?> check)
        => await new PassphraseDialog(keyName, detail, check).ShowDialog<object?>(owner) is string s ? s : null;
}

// — Новый ключ / смена пароля ключа: имя (только для нового ключа) и пароль с повтором.
internal sealed class NewPassphraseDialog : DialogWindow
{
    /// <summary>
    /// Null when the dialog only changes a passphrase; KeyName then yields an empty string.
    /// </summary>
    private readonly TextBox? _name;
    private readonly TextBox _pass;
    private readonly TextBox _pass2;
    public string KeyName => (_name?.Text ?? "").Trim();
    public string Passphrase => _pass.Text ?? "";

    /// <summary>
    /// nameDefault picks the mode: non-null adds the name field and the "Создать" label, null means
    /// a passphrase change; hasPassphrase only changes the placeholder text.
    /// </summary>
    public NewPassphraseDialog(string title, string intro, string? nameDefault, bool hasPassphrase)
        : base(title, 500)
    {
        if (!string.IsNullOrEmpty(intro)) AddText(intro, null, 12.5);
        if (nameDefault is not null)
            _name = AddField("Имя ключа", nameDefault, false, "id_calvivio");
        _pass = AddField(nameDefault is not null ? "Пароль ключа (необязательно)" : "Новый пароль ключа",
            "", true, hasPassphrase ? "пусто — снять пароль" : "пусто — без пароля");
        _pass2 = AddField("Повтор пароля", "", true, null);
        Finish(nameDefault is not null ? "Создать" : "Сохранить", () =>
        {
            string? err = null;
            // Checks run in order and the first failure wins: a missing name, then mismatched
            // fields, then a length of 1 to 3; an empty passphrase passes, so "abc" is rejected
            // but "" is accepted.
            if (_name is not null && KeyName.Length == 0) err = "Введите имя ключа.";
            else if ((_pass.Text ?? "") != (_pass2.Text ?? "")) err = "Пароли не совпадают.";
            else if (Passphrase.Length > 0 && Passphrase.Length < 4) err = "Пароль ключа — минимум 4 символа.";
            return Task.FromResult(err);
        });
        // Focus goes to the name field when it exists, otherwise to the first passphrase field.
        FocusOnOpen(_name ?? _pass, _name is not null);
    }
}
/// <summary>
/// Edits an SSH host in place: the SshHost passed in, or a new one, is exposed as Host and filled
/// from the form by Apply.
/// </summary>
internal sealed class HostEditDialog : DialogWindow
{
    private readonly TextBox _name;
    private readonly TextBox _group;
    private readonly TextBox _address;
    private readonly TextBox _port;
    private readonly TextBox _user;
    private readonly TextBox _password;
    private readonly TextBox _startup;
    private readonly TextBox _notes;
    private readonly ComboBox _auth;   // способ входа: AuthKind
    private readonly ComboBox _key;
    private readonly CheckBox _auto;
    private readonly ColorSwatches _color;

    public SshHost Host { get; }

    public HostEditDialog(Vault vault, SshHost? host) : base(host is null ? "Новый хост" : "Редактирование · " + host.DisplayName, 560)
    {
        Host = host ?? new SshHost();
        SizeToContent = SizeToContent.Manual;   // большой набор полей скроллится, не гонит окно за экран
        Height = 820;
        MinHeight = 520;
        CanResize = true;
        ((Border)Content!).Child = null;        // тело появится внутри прокрутки
        var border = (Border)Content;
        // The body was detached above because a control can have only one parent; it now becomes
        // the ScrollViewer content, and the scroll view itself is attached at the end of the
        // constructor.
        var scroll = new ScrollViewer { Content = Body, Padding = new Thickness(0, 0, 12, 0) };

        _name = AddField("Имя", Host.Name, false, "Необязательно");
        _name.Name = "HostName";
        _group = AddField("Группа", Host.Group, false, "Общее");
        _address = AddField("Адрес", Host.Address, false, "host.example.com");
        _address.Name = "HostAddress";

        // Порт — узкое цифровое поле, рядом — цвет метки.
        var pg = new Grid { ColumnDefinitions = new ColumnDefinitions("120,24,*"), Margin = new Thickness(0, 0, 0, 14) };
        var pp = new StackPanel();
        pp.Children.Add(Skin.Caption("Порт"));
        // Skin.Input("22") supplies only the placeholder; the text is the stored port, and Apply
        // falls back to 22 for anything unusable.
        _port = Skin.Input("22");
        _port.Text = Host.Port.ToString();
        pp.Children.Add(_port);
        pg.Children.Add(pp);
        var pc = new StackPanel();
        pc.Children.Add(Skin.Caption("Цвет метки"));
        _color = new ColorSwatches { Value = Host.Color, Margin = new Thickness(0, 5, 0, 0) };
        pc.Children.Add(_color);
        Grid.SetColumn(pc, 2);
        pg.Children.Add(pc);
        Body.Children.Add(pg);
        _user = AddField("Пользователь", Host.Username, false, "root");
        _user.Name = "HostUser";

        Body.Children.Add(Skin.Caption("Аутентификация"));
        _auth = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14),
            ItemsSource = new[] { "Пароль", "SSH-ключ", "Ключ, затем пароль" }
        };
        // Clamps the stored enum to the three entries, so a value of 5 shows as index 2 and a
        // negative one as index 0; Apply casts the index straight back to AuthKind, so list order
        // must match the enum.
        _auth.SelectedIndex = Math.Max(0, Math.Min(2, (int)Host.Auth));
        Body.Children.Add(_auth);

        Body.Children.Add(Skin.Caption("SSH-ключ из хранилища"));
        // Index 0 is the "(нет)" placeholder string, so stored keys start at index 1, sorted by
        // name.
        var keys = new System.Collections.Generic.List<object> { "(нет)" };
        keys.AddRange(vault.Keys.OrderBy(k => k.Name));
        _key = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14),
            ItemsSource = keys
        };
        // FindIndex returns -1 when the host's KeyId matches no stored key, and Math.Max turns
        // that into the placeholder entry.
        _key.SelectedIndex = Math.Max(0, keys.FindIndex(k => k is StoredKey sk && sk.Id == Host.KeyId));
        Body.Children.Add(_key);
        // The key picker is enabled for every choice except index 0, password only; the state is
        // also set directly because the selection was made before this handler was attached.
        _auth.SelectionChanged += (_, _) => _key.IsEnabled = _auth.SelectedIndex != 0;
        _key.IsEnabled = _auth.SelectedIndex != 0;

        _password = AddField("Пароль", Host.Password, true, "если нужен пароль");
        _password.Name = "HostPassword";
        _startup = AddField("Команда при входе", Host.StartupCommand, false, "команда после входа");
        _notes = AddField("Заметки", Host.Notes, false, "заметка для себя");

        _auto = new CheckBox { Content = "Автоподключение при запуске", IsChecked = Host.AutoConnect, Margin = new Thickness(0, 0, 0, 10) };
        Body.Children.Add(_auto);
        // Validation requires only a non-blank address and user; Apply's true return is the dialog
        // result.
        Finish("Сохранить", ValidateTask, Apply);
        OkButton.Name = "HostSave";

        var site = Skin.SiteLink();
        site.Margin = new Thickness(0, 14, 0, 0);
        Body.Children.Add(site);
        // Attached only now: Name can't be set on a control that is already in a styled tree.
        border.Child = scroll;
        // New hosts start at the address field, existing ones at the name.
        FocusOnOpen(host is null ? _address : _name);
    }

    private Task<string?> ValidateTask() =>
        Task.FromResult(string.IsNullOrWhiteSpace(_address.Text) || string.IsNullOrWhiteSpace(_user.Text)
        ? "Нужны адрес и пользователь." : null);

    private object? Apply()
    {
        // Non-numeric or out-of-range ports become 22, e.g. "abc" or "70000".
        if (!int.TryParse(_port.Text, out int port) || port <= 0 || port > 65535) port = 22;
        Host.Name = (_name.Text ?? "").Trim();
        // A blank group is stored as the default group name rather than empty.
        Host.Group = string.IsNullOrWhiteSpace(_group.Text) ? "Общее" : _group.Text!.Trim();
        Host.Address = (_address.Text ?? "").Trim();
        Host.Port = port;
        Host.Username = (_user.Text ?? "").Trim();
        Host.Password = _password.Text ?? "";
        Host.StartupCommand = _startup.Text ?? "";
        Host.Notes = _notes.Text ?? "";
        Host.AutoConnect = _auto.IsChecked == true;
        Host.Color = _color.Value;
        // Math.Max guards against the -1 of an empty selection.
        Host.Auth = (AuthKind)Math.Max(0, _auth.SelectedIndex);
        // A disabled picker (password-only auth) or the placeholder entry clears KeyId, so a key
        // chosen earlier is dropped.
        Host.KeyId = _key.IsEnabled && _key.SelectedItem is StoredKey sk ? sk.Id : "";
        if (string.IsNullOrWhiteSpace(Host.Name))
            Host.Name = Host.Username + "@" + Host.Address;
        return true;
    }
}
// Палитра-ряд круглых пробок: метку выбирают цветом, а не подписью «#A017FF».
internal sealed class ColorSwatches : StackPanel
{
    /// <summary>
    /// Entries are upper-case so they compare equal to the normalized Value.
    /// </summary>
    public static readonly string[] Palette = { "#A017FF", "#FF36D6", "#6EE7FF", "#4F8BFF", "#50DCAA", "#FFBA5A", "#FF5C82", "#A99FBB" };
    private string _value = Palette[0];

    public ColorSwatches()
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal;
        Spacing = 6;
        Rebuild();
    }

    public string Value
    {
        get => _value;
        // Normalizes to trimmed upper-case, with blank falling back to the first palette colour;
        // every set rebuilds the whole row.
        set { _value = string.IsNullOrWhiteSpace(value) ? Palette[0] : value.Trim().ToUpperInvariant(); Rebuild(); }
    }

    // Нестандартный цвет (ручной hex) — добавкой в конец ряда, не теряем.
    private void Rebuild()
    {
        Children.Clear();
        // A value outside the palette, e.g. "#123abc" normalized to "#123ABC", is appended as a
        // ninth swatch so it stays visible and selected.
        var list = Palette.Contains(_value) ? Palette : Palette.Concat(new[] { _value }).ToArray();
        foreach (var c in list)
        {
            bool sel = c == _value;
            var dot = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 22,
                Height = 22,
                Fill = Skin.B(Controls.HostSidebar.ParseColor(c))
            };
            var pod = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                BorderThickness = new Thickness(sel ? 2 : 0),
                BorderBrush = Skin.B(Skin.Text),
                Child = dot,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Background = Avalonia.Media.Brushes.Transparent
            };
            ToolTip.SetTip(pod, c);
            string captured = c;
            // Clicking sets Value, which rebuilds every swatch and moves the ring to the clicked
            // colour.
            pod.PointerPressed += (_, _) => Value = captured;
            Children.Add(pod);
        }
    }
}
