/*
 * Shows the keys held in a VaultStore as a name-sorted list with a detail pane, and lets the user
 * generate, import, re-protect, rename and delete them. Each action reads the current selection,
 * runs the slow key work (generation, probing, re-encoding) through Task.Run, changes the
 * StoredKey or the store's Keys list, calls _store.Save, then calls Reload to rebind the list and
 * reselect the touched key. Selection changes drive ShowSelected, which rebuilds the public-key
 * box and the info text. Failures are reported through message dialogs inside each method, because
 * the button handlers discard the returned tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SelnoNex.Core;

namespace BelviVan.App.Dialogs;

/// <summary>
/// Менеджер ключей: список из зашифрованного хранилища, добавление (сгенерированного или импортированного), смена пароля, переименование и удаление.
/// </summary>
internal sealed class KeyManagerDialog : DialogWindow
{
    /// <summary>
    /// Shared vault holding the Keys and Hosts lists; every change in this dialog is written out by
    /// calling Save on it.
    /// </summary>
    private readonly VaultStore _store;
    private readonly ListBox _list;
    private readonly TextBox _pub;
    /// <summary>
    /// Holds the details of the selected key, but CopyPublic also writes status messages here,
    /// which the next ShowSelected overwrites.
    /// </summary>
    private readonly TextBlock _info;

    /// <summary>
    /// The layout is built first. FillMissingPublicKeys must run before Reload, so that the rows
    /// and the first selection already show any recovered public parts.
    /// </summary>
    public KeyManagerDialog(VaultStore store) : base("SSH-ключи", 800)
    {
        _store = store;

        // Three columns: the 260-px key list, a 20-px gap, and the right pane, which takes the
        // remaining width.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("260,20,*"), RowDefinitions = new RowDefinitions("Auto,*") };

        var left = new StackPanel();
        left.Children.Add(Skin.Caption("Ключи в хранилище"));
        _list = new ListBox
        {
            Height = 400,
            ItemTemplate = new FuncDataTemplate<StoredKey>((k, _) => KeyRow(k), supportsRecycling: false),
            CornerRadius = new(8), BorderThickness = new(1), BorderBrush = Skin.B(Skin.Accent, 90)
        };
        _list.SelectionChanged += (_, _) => ShowSelected();
        // Double-tapping a row goes straight to the passphrase change for the selected key; the
        // task is discarded, so the handler returns at once.
        _list.DoubleTapped += (_, _) => _ = ChangePassphrase();
        left.Children.Add(_list);
        root.Children.Add(left);

        var right = new StackPanel();
        right.Children.Add(Skin.Caption("Публичная часть"));
        _pub = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Height = 150, VerticalContentAlignment = VerticalAlignment.Top };
        _pub.Classes.Add("mono");
        right.Children.Add(_pub);
        _info = new TextBlock { FontSize = 12, Foreground = Skin.B(Skin.Muted), TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 14), MinHeight = 64 };
        right.Children.Add(_info);

        // Buttons sit in rows 0, 2 and 4 and columns 0 and 2; rows 1 and 3 and column 1 are
        // spacers.
        var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*"), RowDefinitions = new RowDefinitions("Auto,10,Auto,10,Auto") };
        void Place(Button b, int r, int c) { b.HorizontalAlignment = HorizontalAlignment.Stretch; Grid.SetRow(b, r); Grid.SetColumn(b, c); buttons.Children.Add(b); }
        Place(Skin.Btn("Сгенерировать RSA-4096", () => _ = Generate(), "primary"), 0, 0);
        Place(Skin.Btn("Импорт ключа…", () => _ = Import()), 0, 2);
        Place(Skin.Btn("Копировать public", () => _ = CopyPublic()), 2, 0);
        Place(Skin.Btn("Пароль ключа…", () => _ = ChangePassphrase()), 2, 2);
        Place(Skin.Btn("Переименовать", () => _ = Rename()), 4, 0);
        Place(Skin.Btn("Удалить", () => _ = Delete(), "danger"), 4, 2);
        right.Children.Add(buttons);
        Grid.SetColumn(right, 2);
        root.Children.Add(right);
        Body.Children.Add(root);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new(0, 18, 0, 0) };
        var link = Skin.SiteLink();
        link.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(link);
        var done = Skin.Btn("Закрыть", () => Close());
        done.MinWidth = 140;
        Grid.SetColumn(done, 1);
        footer.Children.Add(done);
        Body.Children.Add(footer);

        FillMissingPublicKeys();
        Reload(null);
    }

    /// <summary>
    /// Builds one list row: the key's ToString text, a description line, and a coloured pill
    /// showing the passphrase state. A null item gets an empty Panel.
    /// </summary>
    private static Control KeyRow(StoredKey? k)
    {
        if (k is null) return new Panel();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new(10, 7, 8, 7) };
        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = k.ToString(), FontSize = 13, Foreground = Skin.B(Skin.Text), TextTrimming = TextTrimming.CharacterEllipsis });
        var meta = KeyCodec.DescribePublic(k.PublicOpenSsh);
        // Falls back to the word "ключ" when DescribePublic returns an empty string, for example
        // for a key with no public part yet.
        left.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(meta) ? "ключ" : meta, FontSize = 11.5, Foreground = Skin.B(Skin.Muted), Margin = new(0, 2, 0, 0) });
        grid.Children.Add(left);

        var chip = StateOf(k);
        // Keys in state None get no pill at all; Stored gets an accent pill, Missing a
        // danger-coloured one.
        if (chip == PassState.None) return grid;
        var color = chip == PassState.Stored ? Skin.Accent : Skin.Danger;
        var pill = new Border
        {
            CornerRadius = new(9), Background = Skin.B(color, 40),
            BorderBrush = Skin.B(color, 160), BorderThickness = new(1),
            Padding = new(7, 1, 7, 2), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = chip == PassState.Stored ? "пароль" : "нет пароля", FontSize = 11, Foreground = Skin.B(chip == PassState.Stored ? Skin.Text : Skin.Danger) }
        };
        Grid.SetColumn(pill, 1);
        grid.Children.Add(pill);
        return grid;
    }

    /// <summary>
    /// None means no saved passphrase and the key does not look encrypted, Stored means a
    /// passphrase is saved, and Missing means the key looks encrypted but has no saved passphrase.
    /// </summary>
    private enum PassState { None, Stored, Missing }

    /// <summary>Дописывает публичную часть ключам, у которых её нет, если ключ открывается без запроса пароля.</summary>
    private void FillMissingPublicKeys()
    {
        var changed = false;
        foreach (var k in _store.Vault.Keys)
        {
            // Probes only keys that lack a public part, have private text, and are either
            // unencrypted or have a saved passphrase. Encrypted keys without a saved passphrase
            // are skipped, because they cannot be opened without prompting.
            if (string.IsNullOrWhiteSpace(k.PublicOpenSsh) && !string.IsNullOrWhiteSpace(k.PrivatePem) && (!KeyCodec.LooksEncrypted(k.PrivatePem) || k.HasPassphrase))
            {
                var probe = KeyCodec.Probe(k.PrivatePem, k.Passphrase, k.Name);
                if (probe.Status == KeyProbeStatus.Ok) { k.PublicOpenSsh = probe.PublicOpenSsh; changed = true; }
            }
        }
        // Saves once, and only if at least one key gained a public part.
        if (changed) _store.Save();
    }

    private static PassState StateOf(StoredKey k)
    {
        // A saved passphrase is checked first, so a key with one is Stored even when its PEM looks
        // encrypted.
        if (k.HasPassphrase) return PassState.Stored;
        return KeyCodec.LooksEncrypted(k.PrivatePem) ? PassState.Missing : PassState.None;
    }

    private void Reload(StoredKey? select)
    {
        // Builds a new name-sorted list on every call and rebinds it, so changes made to the store
        // show up.
        var items = _store.Vault.Keys.OrderBy(x => x.Name).ToList();
        _list.ItemsSource = items;
        // Reselects the given key if the list contains it, otherwise the first key. After Delete
        // passes null, the first key by name becomes selected.
        if (select is not null && items.Contains(select)) _list.SelectedItem = select;
        else if (items.Count > 0) _list.SelectedIndex = 0;
        // With an empty list nothing is selected and ShowSelected returns early, so these
        // placeholder texts are the only content shown.
        if (items.Count == 0)
        {
            _pub.Text = "Ключи живут только внутри vault.tlr и связаны с vault.seal.\nНа диск в открытом виде они не пишутся.";
            _info.Text = "Импорт понимает OpenSSH, PEM (в том числе зашифрованный), PKCS#8 и PuTTY .ppk.";
            _info.Foreground = Skin.B(Skin.Muted);
        }
    }

    private StoredKey? Selected => _list.SelectedItem as StoredKey;

    private void ShowSelected()
    {
        // With no selection the panes keep their current text.
        if (Selected is not { } k) return;
        _pub.Text = string.IsNullOrWhiteSpace(k.PublicOpenSsh)
            ? "Публичная часть появится, когда ключ удастся открыть (нужен пароль ключа)."
            : k.PublicOpenSsh;
        var info = KeyCodec.DescribePublic(k.PublicOpenSsh);
        // Counts the hosts whose KeyId matches this key's Id.
        var hosts = _store.Vault.Hosts.Count(h => h.KeyId == k.Id);
        var pass = StateOf(k) switch
        {
            PassState.Stored => "Пароль ключа: есть, хранится в сейфе и подставляется при подключении.",
            PassState.Missing => "Ключ зашифрован, а пароль не сохранён — нажмите «Пароль ключа…».",
            _ => "Пароль ключа: нет."
        };
        // The description is followed by a separator only when it is non-empty; with an empty
        // description the text starts directly with the host count.
        _info.Text = (string.IsNullOrEmpty(info) ? "" : info + "  ·  ")
                     + $"хостов: {hosts}\n{pass}\nПриватный ключ зашифрован в хранилище и не экспортируется файлом.";
        // The info text turns danger-coloured only for an encrypted key without a saved
        // passphrase.
        _info.Foreground = Skin.B(StateOf(k) == PassState.Missing ? Skin.Danger : Skin.Muted);
    }

    private async Task CopyPublic()
    {
        // Does nothing without a selection or when the key has no public part yet.
        if (Selected is not { } k || string.IsNullOrEmpty(k.PublicOpenSsh)) return;
        // A clipboard error takes the place of the "copied" message.
        try { await Clipboard!.SetTextAsync(k.PublicOpenSsh); }
        catch (Exception ex) { _info.Text = "Не удалось скопировать ключ: " + ex.Message; return; }
        // Runs only when SetTextAsync completed without throwing.
        _info.Text = "Публичный ключ скопирован — вставьте его в ~/.ssh/authorized_keys на сервере.";
    }

    private async Task Generate()
    {
        var naming = new NewPassphraseDialog("Новый ключ RSA-4096", "Пароль ключа необязателен: ключ и так лежит только в зашифрованном хранилище. С паролем он будет защищён ещё и сам по себе.", "id_calvivio", false);
        // Any result other than true, including a null result from closing the window, cancels
        // generation.
        if (await naming.ShowDialog<object?>(this) is not true) return;
        var name = naming.KeyName;
        var pass = naming.Passphrase;
        // Shows a wait cursor during generation; the finally block resets it whether generation
        // succeeds or fails.
        Cursor = new Cursor(StandardCursorType.Wait);
        StoredKey key;
        try
        {
            key = await Task.Run(() =>
            {
                var generated = PemUtil.GenerateRsa4096(name);
                // Generation and protection both run on the worker thread. A null passphrase is
                // stored as an empty string.
                return new StoredKey { Name = name, PrivatePem = KeyCodec.ProtectGenerated(generated.PrivatePem, pass, name), Passphrase = pass ?? "", PublicOpenSsh = generated.PublicOpenSsh };
            });
        }
        catch (Exception ex)
        {
            await Msg.Show(this, "Не удалось создать ключ: " + ex.Message, "Ключи", false, true);
            return;
        }
        finally { Cursor = null; }

        // The key is added and saved only after generation succeeded; the catch returns before
        // reaching this point.
        _store.Vault.Keys.Add(key);
        _store.Save();
        Reload(key);
    }

    private async Task Import()
    {
        var top = StorageProvider;
        // The picker opens in the .ssh folder under the user profile when that folder can be
        // resolved.
        var files = await top.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Импорт приватного ключа",
            AllowMultiple = false,
            SuggestedStartLocation = await top.TryGetFolderFromPathAsync(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"))
        });
        // Files that have no local path, or a cancelled picker, give null, and nothing is
        // imported.
        var path = files?.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null) await ImportFile(path);
    }

    /// <summary>Импорт файла с приватным ключом: формат распознаётся сам, зашифрованный спрашивает пароль.</summary>
    internal async Task ImportFile(string file)
    {
        // Reads the file, probes it, asks for a passphrase if needed, checks for duplicates, then
        // stores the original text unchanged.
        string text;
        try
        {
            // Files larger than 256 * 1024 = 262144 bytes are rejected before reading. Read errors
            // are shown as messages.
            if (new System.IO.FileInfo(file).Length > 256 * 1024) { await Msg.Show(this, "Файл слишком большой для ключа.", "Импорт", false, true); return; }
            text = System.IO.File.ReadAllText(file);
        }
        catch (Exception ex) { await Msg.Show(this, ex.Message, "Импорт", false, true); return; }

        var name = System.IO.Path.GetFileNameWithoutExtension(file);
        // A file named ".key" has an empty name without its extension, so the full name ".key" is
        // used.
        if (string.IsNullOrWhiteSpace(name)) name = System.IO.Path.GetFileName(file);

        // The first probe uses an empty passphrase to learn whether one is needed.
        var probe = await Task.Run(() => KeyCodec.Probe(text, "", name));
        var pass = "";
        if (probe.Status == KeyProbeStatus.NeedsPassphrase)
        {
            // The check callback returns null to accept a passphrase, or an error text for a wrong
            // passphrase or an unreadable key.
            pass = await PassphraseDialog.Ask(this, name, "Файл: " + System.IO.Path.GetFileName(file), check: p =>
            {
                var r = KeyCodec.Probe(text, p, name);
                if (r.Status == KeyProbeStatus.Ok) return null;
                if (r.Status == KeyProbeStatus.WrongPassphrase) return "Неверный пароль ключа.";
                return "Ключ не читается: " + r.Error;
            });
            // A null result means the user cancelled the passphrase dialog.
            if (pass is null) return;
            var captured = pass;
            // Probes again with the entered passphrase, so that probe holds the public key and the
            // Encrypted flag.
            probe = await Task.Run(() => KeyCodec.Probe(text, captured, name));
        }
        // Any status other than Ok stops the import, including failures after a passphrase was
        // entered.
        if (probe.Status != KeyProbeStatus.Ok)
        {
            await Msg.Show(this, "Не удалось прочитать ключ «" + name + "».\n" + probe.Error +
                                 "\n\nПоддерживаются RSA, ECDSA и Ed25519 в форматах OpenSSH, PEM, PKCS#8 и PuTTY .ppk.",
                "Импорт", false, true);
            return;
        }

        // если такой открытый ключ уже есть в хранилище — спрашиваем, импортировать ли его ещё раз.
        var blob = Blob(probe.PublicOpenSsh);
        // Compares only the base64 middle part, so differing comments still count as the same key.
        // The length check stops two keys with empty public parts from matching.
        var existing = _store.Vault.Keys.FirstOrDefault(k => blob.Length > 0 && Blob(k.PublicOpenSsh) == blob);
        if (existing is not null && !await Msg.Show(this, "Этот ключ уже есть в хранилище: «" + existing.Name + "».\nИмпортировать ещё раз?", "Импорт", true, false))
            return;

        // The passphrase is kept only when the probe reports the key as encrypted.
        var key = new StoredKey { Name = name, PrivatePem = text, Passphrase = probe.Encrypted ? pass : "", PublicOpenSsh = probe.PublicOpenSsh };
        _store.Vault.Keys.Add(key);
        _store.Save();
        Reload(key);
    }

    /// <summary>средняя часть строки вида &quot;type base64 comment&quot;.</summary>
    private static string Blob(string pub)
    {
        // Null counts as empty. For example, "ssh-ed25519 AAAAC3 me@box" gives "AAAAC3", and a
        // string with no space gives "".
        var parts = (pub ?? "").Split(' ');
        return parts.Length < 2 ? "" : parts[1];
    }

    private async Task ChangePassphrase()
    {
        if (Selected is not { } k) return;
        var current = k.Passphrase ?? "";
        // Tries the saved passphrase first, so a key whose passphrase is stored opens without a
        // prompt.
        var probe = await Task.Run(() => KeyCodec.Probe(k.PrivatePem, current, k.Name));
        // Prompts for the current passphrase when none is saved or the saved one fails.
        if (probe.Status is KeyProbeStatus.NeedsPassphrase or KeyProbeStatus.WrongPassphrase)
        {
            var asked = await PassphraseDialog.Ask(this, k.Name, probe.Status == KeyProbeStatus.WrongPassphrase
                ? "Сохранённый пароль не подходит — введите действующий." : "Введите текущий пароль ключа.", check: p =>
                {
                    var r = KeyCodec.Probe(k.PrivatePem, p, k.Name);
                    return r.Status == KeyProbeStatus.Ok ? null : (r.Status == KeyProbeStatus.WrongPassphrase ? "Неверный пароль ключа." : r.Error);
                });
            if (asked is null) return;
            current = asked;
            // Probes again with the accepted passphrase, so probe carries the public key and the
            // Encrypted flag into the steps below.
            probe = await Task.Run(() => KeyCodec.Probe(k.PrivatePem, current, k.Name));
        }
        if (probe.Status != KeyProbeStatus.Ok)
        {
            await Msg.Show(this, "Ключ не читается: " + probe.Error, "Пароль ключа", false, true);
            return;
        }
        var naming = new NewPassphraseDialog("Пароль ключа · " + k.Name, "Задайте новый пароль или оставьте поля пустыми, чтобы снять его. Ключ будет перезаписан внутри хранилища (формат OpenSSH; RSA без пароля — PEM).", null, probe.Encrypted);
        if (await naming.ShowDialog<object?>(this) is not true) return;
        var next = naming.Passphrase ?? "";
        // An unencrypted key with an empty new passphrase has nothing to change.
        if (!probe.Encrypted && next.Length == 0) return;

        string converted;
        try
        {
            // Copies current into a local for the worker lambda, because current is reassigned
            // earlier in this method.
            var cur = current;
            converted = await Task.Run(() =>
            {
                var pem = KeyCodec.Reencode(k.PrivatePem, cur, next, k.Name);
                var check = KeyCodec.Probe(pem, next, k.Name);  // перешифрованный ключ должен открываться новым паролем
                // Besides opening with the new passphrase, the re-encoded key must keep the same
                // public blob. A mismatch throws, and the catch below reports it.
                if (check.Status != KeyProbeStatus.Ok || Blob(check.PublicOpenSsh) != Blob(probe.PublicOpenSsh))
                    throw new InvalidOperationException("проверка перешифрованного ключа не прошла.");
                return pem;
            });
        }
        catch (Exception ex)
        {
            await Msg.Show(this, "Не удалось перешифровать ключ: " + ex.Message, "Пароль ключа", false, true);
            return;
        }
        // The PEM and the passphrase are replaced together, and only after verification succeeded.
        k.PrivatePem = converted;
        k.Passphrase = next;
        // Fills in a missing public part from the probe as well.
        if (string.IsNullOrWhiteSpace(k.PublicOpenSsh)) k.PublicOpenSsh = probe.PublicOpenSsh;
        _store.Save();
        Reload(k);
    }

    private async Task Rename()
    {
        if (Selected is not { } k) return;
        var name = await InputDialog.Ask(this, "Переименовать ключ", "Имя ключа", k.Name, "id_calvivio");
        // A cancelled dialog or an unchanged name skips the save.
        if (name is null || name == k.Name) return;
        k.Name = name;
        _store.Save();
        Reload(k);
    }

    private async Task Delete()
    {
        if (Selected is not { } k) return;
        var used = _store.Vault.Hosts.Where(h => h.KeyId == k.Id).Select(h => h.DisplayName).ToList();
        var msg = "Удалить ключ «" + k.Name + "»?";
        // Lists at most six host names, then an ellipsis; for example, eight hosts show six names
        // followed by "…".
        if (used.Count > 0) msg += "\n\nОн используется хостами: " + string.Join(", ", used.Take(6)) + (used.Count > 6 ? "…" : "") + ". Им придётся выбрать другой ключ.";
        if (!await Msg.Show(this, msg, "Ключи", true, true)) return;
        // The hosts' KeyId values are not changed here; the message only warns that those hosts
        // will need another key.
        _store.Vault.Keys.Remove(k);
        _store.Save();
        Reload(null);
    }
}
