using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SelnoNex.Core;

[assembly: AvaloniaTestApplication(typeof(BelviVan.Tests.TestEnv))]
// AppPaths.Root is process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelviVan.Tests;

/// <summary>The headless app, a throwaway data root and the local test SSH server's settings.</summary>
public static class TestEnv
{
    public static AppBuilder BuildAvaloniaApp() =>
        BelviVan.App.Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Points AppPaths.Root at a new empty folder.</summary>
    public static string NewRoot()
    {
        var root = Directory.CreateTempSubdirectory("belvivan-").FullName;
        AppPaths.Root = root;
        return root;
    }

    /// <summary>Set by tools/test-sshd.sh.</summary>
    public static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run tools/test-sshd.sh");

    internal static SshHost SshHost(AuthKind auth = AuthKind.Password, string? password = null) => new()
    {
        Address = Env("BELVIVAN_SSH_HOST"),
        Port = int.Parse(Env("BELVIVAN_SSH_PORT")),
        Username = Env("BELVIVAN_SSH_USER"),
        Password = password ?? Env("BELVIVAN_SSH_PASSWORD"),
        Auth = auth,
    };

    /// <summary>A new vault filled by the test, opened through the unlock screen.</summary>
    internal static async Task<BelviVan.App.MainWindow> Unlocked(Action<Vault> fill)
    {
        NewRoot();
        var store = new VaultStore();
        store.Create("master", false, 5);
        fill(store.Vault);
        store.Save();
        var win = new BelviVan.App.MainWindow();
        win.Show();
        Named<TextBox>(win, "MasterPassword").Text = "master";
        Click(Named<Button>(win, "UnlockButton"));
        await Until(() => win.Workspace != null);
        return win;
    }

    /// <summary>Runs the dispatcher until the condition holds (UI tests).</summary>
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>Waits on a worker thread's result (SSH tests).</summary>
    public static void Wait(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            Thread.Sleep(20);
        }
    }

    public static T Named<T>(ILogical root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);

    public static void Click(Button b) => b.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    public static Window Dialog(Window owner) => owner.OwnedWindows.Last();

    public static string Texts(ILogical root) =>
        string.Join("\n", root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
}
