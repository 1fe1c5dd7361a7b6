/*
 * Drives the unlocked MainWindow headlessly against the live test SSH server to check tabs,
 * snippets, recording, SFTP, locking and key sign-in. Each test builds a vault with Unlocked,
 * opens sessions through the Workspace, then polls with Until, which also pumps the UI dispatcher,
 * until the terminal screen, a dialog or the vault reaches the expected state. Screen turns the
 * visible terminal grid into text so that assertions can search it. Dialogs are taken as the last
 * owned window and answered by raising Click on the button whose caption matches.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using BelviVan.App;
using BelviVan.App.Dialogs;
using SelnoNex.Core;
using SelnoNex.Ssh;
using SelnoNex.Terminal;
using static BelviVan.Tests.TestEnv;

namespace BelviVan.Tests;

/// <summary>Terminal tabs, snippets, recording, SFTP and key sign-in through the workspace.</summary>
public class SessionUiTests
{
    /// <summary>
    /// Reads every visible cell through CellAtView row by row, trims trailing blanks per row and
    /// joins the rows with newlines, so a search for "start-9" does not depend on column padding.
    /// </summary>
    private static string Screen(TermView v) => string.Join("\n", Enumerable.Range(0, v.Rows)
        .Select(y => new string(Enumerable.Range(0, v.Cols).Select(x => v.CellAtView(x, y).Char).ToArray()).TrimEnd()));

    [AvaloniaFact]
    public async Task TabConnectsTakesSnippetsRecordsOpensSftpAndCloses()
    {
        var host = SshHost();
        // Shell arithmetic means only the evaluated output "start-9" can match; the echoed command
        // line still shows "$((3*3))".
        host.StartupCommand = "echo start-$((3*3))";
        var win = await Unlocked(v => { v.Hosts.Add(host); v.Snippets.Add(new Snippet { Name = "t", Command = "echo snip-$((5+5))" }); });
        var ws = win.Workspace!;
        // Opens the host as it sits in the unlocked store's vault, which the fill step above saved
        // and the unlock screen reloaded.
        var live = ws.OpenSsh(win.Store!.Vault.Hosts[0]);
        // Requires both a live tab and the startup command's output, so the assertions below run
        // on a fully signed-in shell.
        await Until(() => live.Tab.Alive && Screen(live.Term.Surface.View).Contains("start-9"));

        ws.ToggleRecord();
        // The log path must be read while recording is on, because the second toggle sets Recorder
        // back to null.
        string log = live.Recorder!.FilePath;
        // Choosing an item in the "Snippets" combo sends its command to the session. Last() is the
        // snippet added in fill, since the new vault also holds seeded snippets.
        Named<ComboBox>(win, "Snippets").SelectedItem = win.Store.Vault.Snippets.Last();
        await Until(() => Screen(live.Term.Surface.View).Contains("snip-10"));
        ws.ToggleRecord();
        Assert.Null(live.Recorder);
        // The log is read after recording stopped, and it must already contain the snippet's
        // output.
        Assert.Contains("snip-10", File.ReadAllText(log));

        ws.ToggleSftp();
        // The panel opens in the remote login directory, which the test server places under /home.
        await Until(() => live.Sftp?.Attached == true && live.Sftp.CurrentDirectory.StartsWith("/home"));
        var list = Named<ListBox>(live.Sftp!, "SftpList");
        await Until(() => list.ItemCount > 0);
        // Expects the test user's home directory on the server to contain a .profile.
        Assert.Contains(list.Items.OfType<RemoteEntry>(), e => e.Name == ".profile");

        ws.CloseCurrentTab();
        // The session list empties at once, even though the connection may still be up.
        Assert.Empty(ws.Sessions);
        await Until(() => !live.Ssh.IsConnected);   // the session is disposed off the UI thread
        win.Close();
    }

    [AvaloniaFact]
    public async Task AutoConnectHostsConnectAtStartAndLockEndsEverySession()
    {
        var auto = SshHost();
        auto.AutoConnect = true;
        // Only the first host has AutoConnect, so Single also proves that the second host was not
        // opened.
        var win = await Unlocked(v => { v.Hosts.Add(auto); v.Hosts.Add(SshHost()); });
        var live = win.Workspace!.Sessions.Single();
        Assert.Equal(auto.Id, live.Host.Id);
        await Until(() => live.Tab.Alive && live.Ssh.IsConnected);

        // Lock works synchronously: the session is disconnected and marked closed before the next
        // line, with no polling.
        win.Lock();
        Assert.False(live.Ssh.IsConnected);
        Assert.True(live.Closed);
        win.Close();
    }

    [AvaloniaFact]
    public async Task SnippetEditorAddsMovesDeletesAndSaves()
    {
        var win = await Unlocked(_ => { });
        win.Workspace!.EditSnippets();
        await Until(() => win.OwnedWindows.Count == 1);
        var dlg = Dialog(win);
        // Finds a dialog button by its exact caption string, so renaming a caption breaks these
        // lookups.
        Button B(string text) => dlg.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);
        var list = dlg.GetLogicalDescendants().OfType<ListBox>().Single();
        Click(B("+ Добавить"));
        // The command box is the multiline TextBox (AcceptsReturn), which tells it apart from the
        // name box.
        var command = dlg.GetLogicalDescendants().OfType<TextBox>().First(t => t.AcceptsReturn);
        command.Text = "uptime";
        // Waits for the binding to push the typed text into the selected Snippet.
        await Until(() => ((Snippet)list.SelectedItem!).Command == "uptime");
        // The new snippet moves one place up, the first item is deleted, and a second snippet is
        // added and left without a command. This gives the order asserted at the end.
        Click(B("▲  Выше"));
        list.SelectedIndex = 0;
        Click(B("Удалить"));
        Click(B("+ Добавить"));
        // A snippet without a command asks first: "Нет" keeps the editor open, "Да" saves without it.
        async Task Answer(string answer)
        {
            Click(B("Сохранить"));
            await Until(() => dlg.OwnedWindows.Count == 1);
            // The count is 1 because the first added snippet got "uptime" and only the second one
            // lacks a command.
            Assert.Contains("Сниппеты без команды (1)", Texts(Dialog(dlg)));
            Click(Dialog(dlg).GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == answer));
            await Until(() => dlg.OwnedWindows.Count == 0);
        }
        await Answer("Нет");
        // A dialog that stays open leaves nothing to poll for, so a fixed pause gives it time to
        // close before visibility is checked.
        await Task.Delay(300);
        Assert.True(dlg.IsVisible);
        await Answer("Да");
        await Until(() => win.OwnedWindows.Count == 0);
        // After "Да" the command-less snippet is left out of the save, so four names remain, with
        // the moved one third.
        Assert.Equal(new[] { "Диск", "Память", "Новый сниппет", "Процессы" }, win.Store!.Vault.Snippets.Select(s => s.Name));
        // The combo holds a placeholder, the four snippets and the editor entry, which makes 6
        // items.
        Assert.Equal(6, Named<ComboBox>(win, "Snippets").ItemCount);
        win.Close();
    }

    [AvaloniaFact]
    public async Task WrongPasswordLeavesTheTabDeadAndShowsTheError()
    {
        // Only the password is wrong, so the failure comes from authentication rather than from
        // reaching the server.
        var win = await Unlocked(v => v.Hosts.Add(SshHost(password: "wrong-password")));
        var live = win.Workspace!.OpenSsh(win.Store!.Vault.Hosts[0]);
        // The sign-in error appears as a dialog owned by the main window.
        await Until(() => win.OwnedWindows.Count == 1);
        Assert.Contains("Вход отклонён", Texts(Dialog(win)));
        Assert.False(live.Tab.Alive);
        win.Close();
    }

    [AvaloniaFact]
    public async Task EncryptedKeyAsksForItsPassphraseOnceAndSignsIn()
    {
        string plain = File.ReadAllText(Env("BELVIVAN_SSH_KEY"));
        // Re-encodes the plain test key so that it opens only with "key-pass". The host below has
        // an empty password, so sign-in must go through this key.
        var key = new StoredKey { Name = "enc", PrivatePem = KeyCodec.Reencode(plain, "", "key-pass", "enc") };
        var host = SshHost(AuthKind.PrivateKey, password: "");
        host.KeyId = key.Id;
        var win = await Unlocked(v => { v.Keys.Add(key); v.Hosts.Add(host); });
        var ws = win.Workspace!;
        var live = ws.OpenSsh(win.Store!.Vault.Hosts[0]);
        await Until(() => win.OwnedWindows.Count == 1);
        var ask = Dialog(win);
        // A wrong passphrase first. The same dialog stays open and shows the error, which is why
        // `ask` is reused.
        ask.GetLogicalDescendants().OfType<TextBox>().Single().Text = "not-it";
        Click(ask.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Открыть ключ"));
        await Until(() => Texts(ask).Contains("Неверный пароль ключа"));
        ask.GetLogicalDescendants().OfType<TextBox>().Single().Text = "key-pass";
        Click(ask.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Открыть ключ"));
        await Until(() => live.Tab.Alive);
        // The accepted passphrase is stored on the vault key, so the Reconnect below opens no
        // prompt, as the empty OwnedWindows shows.
        Assert.Equal("key-pass", win.Store.Vault.Keys[0].Passphrase);

        ws.Reconnect();
        await Until(() => live.Tab.Alive && live.Ssh.IsConnected);
        Assert.Empty(win.OwnedWindows);
        win.Close();
    }

    [AvaloniaFact]
    public async Task KeyImportAsksThePassphraseRefusesNonKeysAndAsksBeforeADuplicate()
    {
        var win = await Unlocked(_ => { });
        var dir = Directory.CreateTempSubdirectory("import-").FullName;
        string keyFile = Path.Combine(dir, "id_test");
        // Needs ssh-keygen on the PATH. It makes an ed25519 key protected by "imp-pass", next to a
        // text file that is not a key.
        KeyCodecTests.Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "imp-pass", "-f", keyFile);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "hello");
        // The key manager is its own window owned by win, so its prompts appear in
        // keys.OwnedWindows.
        var keys = new KeyManagerDialog(win.Store!);
        keys.Show(win);

        // ImportFile returns a task that finishes only once its prompts are answered, so the test
        // starts it, answers the dialog and then awaits it.
        var import = keys.ImportFile(keyFile);
        await Until(() => keys.OwnedWindows.Count == 1);
        var ask = Dialog(keys);
        ask.GetLogicalDescendants().OfType<TextBox>().Single().Text = "imp-pass";
        Click(ask.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Открыть ключ"));
        await import;
        var stored = win.Store!.Vault.Keys.Single();
        // The key's name comes from the file name, and the passphrase entered is kept with it.
        Assert.Equal(("id_test", "imp-pass"), (stored.Name, stored.Passphrase));
        // Compares the second space-separated field, the base64 key body, so the comment fields
        // may differ.
        Assert.Equal(File.ReadAllText(keyFile + ".pub").Split(' ')[1], stored.PublicOpenSsh.Split(' ')[1]);

        import = keys.ImportFile(keyFile);
        await Until(() => keys.OwnedWindows.Count == 1);
        ask = Dialog(keys);
        ask.GetLogicalDescendants().OfType<TextBox>().Single().Text = "imp-pass";
        Click(ask.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Открыть ключ"));
        await Until(() => keys.OwnedWindows.Count == 1 && Texts(Dialog(keys)).Contains("уже есть в хранилище"));
        Click(Dialog(keys).GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Нет"));
        await import;
        Assert.Single(win.Store.Vault.Keys);

        import = keys.ImportFile(Path.Combine(dir, "notes.txt"));
        await Until(() => keys.OwnedWindows.Count == 1);
        Assert.Contains("Не удалось прочитать ключ", Texts(Dialog(keys)));
        Dialog(keys).Close();
        await import;
        Assert.Single(win.Store.Vault.Keys);
        Directory.Delete(dir, true);
        win.Close();
    }
}
