/*
 * Checks the vault jobs through MainWindow as a user runs them: first-start creation, failed
 * attempts and wipe, missing or damaged files, host management, settings and locking, plus copy
 * and paste on a bare TerminalSurface. Each test starts from an empty data root via NewRoot or
 * Unlocked. It fills controls found by name or by position in the logical tree, raises Click, and
 * polls with Until while the dispatcher runs. Messages appear as owned dialogs, which Submit reads
 * and closes. Saved results are confirmed by unlocking a fresh VaultStore from disk.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BelviVan.App;
using BelviVan.App.Views;
using SelnoNex.Core;
using SelnoNex.Terminal;
using static BelviVan.Tests.TestEnv;

namespace BelviVan.Tests;

/// <summary>The vault jobs as a user runs them: MainWindow with its unlock view and workspace.</summary>
public class UiTests
{
    /// <summary>
    /// Counts the owned windows first, so the wait is for a new dialog even if older ones remain.
    /// The dialog is closed before returning, so the next Submit starts clean.
    /// </summary>
    private static async Task<string> Submit(MainWindow win, string password)
    {
        int before = win.OwnedWindows.Count;
        Named<TextBox>(win, "MasterPassword").Text = password;
        Click(Named<Button>(win, "UnlockButton"));
        await Until(() => win.OwnedWindows.Count > before);
        var dlg = Dialog(win);
        string text = Texts(dlg);
        dlg.Close();
        return text;
    }

    [AvaloniaFact]
    public async Task FirstStartCreatesTheVaultAndOpensTheWorkspace()
    {
        NewRoot();
        var win = new MainWindow();
        win.Show();
        // On first start the boxes are, by position, password, confirmation and attempt limit. The
        // single CheckBox enables wipe, so reordering the view breaks these indexes.
        var boxes = win.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "secret1";
        boxes[1].Text = "other";
        boxes[2].Text = "3";
        win.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Click(Named<Button>(win, "UnlockButton"));
        await Until(() => win.OwnedWindows.Count == 1);
        Assert.Contains("Пароли не совпадают", Texts(Dialog(win)));
        Dialog(win).Close();

        boxes[1].Text = "secret1";
        Click(Named<Button>(win, "UnlockButton"));
        await Until(() => win.Workspace != null);
        // Creating a vault writes both vault.tlr and its vault.seal pair.
        Assert.True(File.Exists(Path.Combine(AppPaths.DataDirectory, "vault.tlr")));
        Assert.True(File.Exists(Path.Combine(AppPaths.DataDirectory, "vault.seal")));
        Assert.True(win.Store!.Vault.Settings.WipeOnFailedAttempts);
        Assert.Equal(3, win.Store.Vault.Settings.MaxFailedAttempts);
        Assert.Equal(6, Named<ComboBox>(win, "Snippets").ItemCount);   // placeholder, 4 seeds, editor
        Assert.Contains("Добавьте первый хост", Texts(win));
        win.Close();
    }

    [AvaloniaFact]
    public async Task WrongPasswordTellsAttemptsLeftAndTheLastOneWipesAndCloses()
    {
        NewRoot();
        // The arguments set wipe on and 2 attempts, so the first wrong password leaves 1 and the
        // second wipes.
        new VaultStore().Create("master", true, 2);
        var win = new MainWindow();
        win.Show();
        Assert.Contains("Осталось попыток: 1", await Submit(win, "wrong"));
        bool closed = false;
        win.Closed += (_, _) => closed = true;
        Assert.Contains("Хранилище уничтожено", await Submit(win, "wrong"));
        // After a wipe the window closes itself, and the vault file is gone.
        await Until(() => closed);
        Assert.False(File.Exists(Path.Combine(AppPaths.DataDirectory, "vault.tlr")));
    }

    [AvaloniaFact]
    public async Task MissingSealAndDamagedFileHaveTheirOwnMessages()
    {
        NewRoot();
        var store = new VaultStore();
        store.Create("master", false, 5);
        File.Delete(store.SealPath);
        var win = new MainWindow();
        win.Show();
        Assert.Contains("Нет пары vault.seal", await Submit(win, "master"));

        // A file that starts like a vault but holds plain text gets the damaged message, not the
        // wrong-password one.
        File.WriteAllText(store.VaultPath, "TLR1 not a vault at all, just text");
        Assert.Contains("Хранилище повреждено", await Submit(win, "master"));
        win.Close();
    }

    [AvaloniaFact]
    public async Task HostsAreAddedEditedDuplicatedSearchedAndDeleted()
    {
        var win = await Unlocked(_ => { });
        var ws = win.Workspace!;
        // Passing null opens the dialog for a new host. It refuses to save until both address and
        // user are set.
        ws.EditHost(null);
        var dlg = Dialog(win);
        Named<TextBox>(dlg, "HostAddress").Text = "10.0.0.5";
        Click(Named<Button>(dlg, "HostSave"));
        await Until(() => Texts(dlg).Contains("Нужны адрес и пользователь"));
        Named<TextBox>(dlg, "HostUser").Text = "admin";
        Click(Named<Button>(dlg, "HostSave"));
        await Until(() => win.Store!.Vault.Hosts.Count == 1);
        var host = win.Store!.Vault.Hosts[0];
        // With no name entered, the name defaults to user@address.
        Assert.Equal("admin@10.0.0.5", host.Name);

        ws.EditHost(host);
        dlg = Dialog(win);
        Named<TextBox>(dlg, "HostName").Text = "db";
        Click(Named<Button>(dlg, "HostSave"));
        await Until(() => host.Name == "db");

        // Host cards are Borders whose Tag is the host, and each card carries its own context
        // menu.
        MenuItem Menu(string header) => win.GetLogicalDescendants().OfType<Border>()
            .First(b => b.Tag == host).ContextMenu!.Items.OfType<MenuItem>().First(m => m.Header as string == header);
        Menu("Дублировать").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(2, win.Store.Vault.Hosts.Count);
        // The duplicate gets a new Id.
        Assert.NotEqual(host.Id, win.Store.Vault.Hosts[1].Id);

        Named<TextBox>(win, "HostSearch").Text = "nothing-like-it";
        await Until(() => !win.GetLogicalDescendants().OfType<Border>().Any(b => b.Tag is SshHost));
        Named<TextBox>(win, "HostSearch").Text = "";
        // Clearing the search brings both cards back, the original and the duplicate.
        await Until(() => win.GetLogicalDescendants().OfType<Border>().Count(b => b.Tag is SshHost) == 2);

        // The menu belongs to the original card, so the original is deleted after confirmation and
        // the duplicate remains.
        Menu("Удалить").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Until(() => win.OwnedWindows.Count == 1);
        Click(Dialog(win).GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Да"));
        await Until(() => win.Store.Vault.Hosts.Count == 1);

        var reopened = new VaultStore();
        Assert.Equal(UnlockResult.Ok, reopened.Unlock("master"));
        Assert.Equal("db", reopened.Vault.Hosts.Single().DisplayName);
        // A fresh store reads the file from disk. The remaining host has a different Id yet the
        // name "db", so it is the duplicate, saved to disk.
        Assert.NotEqual(host.Id, reopened.Vault.Hosts[0].Id);
        win.Close();
    }

    [AvaloniaFact]
    public async Task SettingsAreSavedAppliedAndANewPasswordRelocks()
    {
        var win = await Unlocked(_ => { });
        win.OpenSettings();
        var dlg = Dialog(win);
        var boxes = dlg.GetLogicalDescendants().OfType<TextBox>().ToList();
        var checks = dlg.GetLogicalDescendants().OfType<CheckBox>().ToList();
        boxes[0].Text = "7";       // attempts
        boxes[1].Text = "45";      // keep-alive
        boxes[2].Text = "14";      // font
        boxes[3].Text = "9";       // auto-lock
        checks[0].IsChecked = true;        // wipe
        // Index 4 among the dialog's CheckBoxes is the copy-on-select option. The indexes follow
        // the current layout.
        checks[4].IsChecked = true;        // copy on select
        dlg.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem = TermThemes.Find("dracula");
        Click(dlg.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Сохранить"));
        await Until(() => !dlg.IsVisible);
        var s = win.Store!.Vault.Settings;
        Assert.Equal((7, 45, 14, 9, true, true, "dracula"),
            (s.MaxFailedAttempts, s.KeepAliveSeconds, s.FontSize, s.AutoLockMinutes, s.WipeOnFailedAttempts, s.CopyOnSelect, s.TerminalTheme));
        // The theme takes effect at once, not only on the next start.
        Assert.Equal("dracula", TermThemes.Current.Id);

        win.OpenSettings();
        dlg = Dialog(win);
        boxes = dlg.GetLogicalDescendants().OfType<TextBox>().ToList();
        Assert.Equal("7", boxes[0].Text);
        // Boxes 4 to 6 take the current password and the new one twice. Changing the password
        // relocks the window to the unlock view.
        boxes[4].Text = "master";
        boxes[5].Text = boxes[6].Text = "brand-new";
        Click(dlg.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Сохранить"));
        await Until(() => win.Content is UnlockView);
        // A fresh store checks the file on disk: only the new password opens it now.
        Assert.Equal(UnlockResult.WrongPassword, new VaultStore().Unlock("master"));
        Assert.Equal(UnlockResult.Ok, new VaultStore().Unlock("brand-new"));
        win.Close();
    }

    [AvaloniaFact]
    public async Task LockButtonAndCtrlLReturnToTheUnlockScreen()
    {
        var win = await Unlocked(_ => { });
        Click(win.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Блок"));
        Assert.IsType<UnlockView>(win.Content);
        // Locking drops the decrypted vault, not just the view.
        Assert.Null(win.Store!.Vault);

        Named<TextBox>(win, "MasterPassword").Text = "master";
        Click(Named<Button>(win, "UnlockButton"));
        await Until(() => win.Workspace != null);
        // Ctrl+L locks synchronously as well, with no polling.
        win.KeyPressQwerty(PhysicalKey.L, RawInputModifiers.Control);
        Assert.IsType<UnlockView>(win.Content);
        win.Close();
    }

    [AvaloniaFact]
    public async Task TerminalCopiesItsSelectionAndPastesIntoTheSession()
    {
        var surface = new BelviVan.App.Controls.TerminalSurface();
        var win = new Window { Content = surface, Width = 600, Height = 300 };
        win.Show();
        var sent = new List<string>();
        surface.DataReady += d => sent.Add(System.Text.Encoding.UTF8.GetString(d));
        // "hello world" is 11 bytes and "\x1b[?2004h" is 8, so 19 covers both. This turns on
        // bracketed paste.
        surface.Feed(System.Text.Encoding.UTF8.GetBytes("hello world\x1b[?2004h"), 19);
        // Column 7 falls inside "world" (columns 6 to 10), so the word select picks "world".
        Assert.True(surface.View.SelectWord(7, 0));
        await surface.CopySelection();
        surface.View.ClearSelection();
        await surface.Paste();
        // The selection is cleared before pasting, so exactly one send arrives: the clipboard text
        // wrapped in bracketed-paste markers.
        Assert.Equal("\x1b[200~world\x1b[201~", sent.Single());
        win.Close();
    }
}
