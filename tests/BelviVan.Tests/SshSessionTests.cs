/*
 * Drives SshSession and SessionRecorder directly against the test sshd. Probe wraps a session: it
 * collects Output bytes as UTF-8 text in a locked buffer and stores the last Closed reason and
 * Latency value. Output arrives on a worker thread, so tests block with Wait instead of pumping a
 * UI dispatcher. Connect takes the key, or null for password sign-in, and the terminal size as 80
 * columns by 24 rows.
 */
using System.Text;
using SelnoNex.Core;
using static BelviVan.Tests.TestEnv;

namespace BelviVan.Tests;

/// <summary>SshSession and SessionRecorder as Workspace drives them, against the local sshd.</summary>
public class SshSessionTests
{
    private sealed class Probe : IDisposable
    {
        public readonly SshSession Ssh;
        private readonly StringBuilder _out = new();
        public string? ClosedReason;
        public long? Latency;

        public Probe(SshHost host)
        {
            Ssh = new SshSession(host);
            // The lock pairs with the one in Text, because the session raises Output on its own
            // thread while the test thread reads the buffer.
            Ssh.Output += (buf, n) => { lock (_out) _out.Append(Encoding.UTF8.GetString(buf, 0, n)); };
            Ssh.Closed += r => ClosedReason = r;
            Ssh.Latency += ms => Latency = ms;
        }

        public string Text { get { lock (_out) return _out.ToString(); } }
        public void Send(string s) => Ssh.Write(Encoding.UTF8.GetBytes(s));
        public void Expect(string s) => Wait(() => Text.Contains(s));
        public void Dispose() => Ssh.Dispose();
    }

    [Fact]
    public void ConnectsShowsOutputTakesInputAndMeasuresLatency()
    {
        using var p = new Probe(SshHost());
        p.Ssh.Connect(null, 30, 80, 24);
        Assert.True(p.Ssh.IsConnected);
        // The typed line is echoed back, so only the computed "sum-42" proves that the shell ran
        // it.
        p.Send("echo sum-$((40+2))\n");
        p.Expect("sum-42");
        p.Send("printf '\\033[31mred\\033[0m\\n'\n");
        // The escape sequence arrives raw, so the session passes terminal bytes through without
        // interpreting them.
        p.Expect("\u001b[31mred");
        Wait(() => p.Latency.HasValue);
        using var sftp = p.Ssh.CreateSftp();
        Assert.True(sftp.IsConnected);
    }

    [Fact]
    public void ResizeReachesTheRemotePty()
    {
        using var p = new Probe(SshHost());
        p.Ssh.Connect(null, 30, 80, 24);
        p.Send("stty size\n");
        // stty prints rows then columns, so 24 rows by 80 columns reads "24 80". Resize takes
        // columns first, which gives "40 132".
        p.Expect("24 80");
        p.Ssh.Resize(132, 40);
        p.Send("stty size\n");
        p.Expect("40 132");
    }

    [Fact]
    public void StartupCommandRunsOnceAfterLogin()
    {
        var host = SshHost();
        host.StartupCommand = "echo boot-$((6*7))";
        using var p = new Probe(host);
        p.Ssh.Connect(null, 30, 80, 24);
        p.Expect("boot-42");
    }

    [Fact]
    public void ExitRaisesClosedAndDisposeLeavesNoConnection()
    {
        using var p = new Probe(SshHost());
        p.Ssh.Connect(null, 30, 80, 24);
        p.Send("exit\n");
        Wait(() => p.ClosedReason != null);
        Assert.False(p.Ssh.IsConnected);
        // The using declaration disposes the session once more at the end, so Dispose must
        // tolerate being called twice, even after the remote end closed.
        p.Ssh.Dispose();
        Assert.False(p.Ssh.IsConnected);
    }

    [Fact]
    public void WrongPasswordOrClosedPortThrowsAReadableMessage()
    {
        using var wrong = new Probe(SshHost(password: "definitely-wrong"));
        var ex = Assert.Throws<InvalidOperationException>(() => wrong.Ssh.Connect(null, 30, 80, 24));
        // Failures surface as InvalidOperationException with a readable prefix: "Вход отклонён"
        // for rejected credentials and "Нет соединения" for a refused connection. Port 1 is
        // expected to be closed on the test machine.
        Assert.StartsWith("Вход отклонён", ex.Message);
        Assert.False(wrong.Ssh.IsConnected);

        var host = SshHost();
        host.Port = 1;
        using var refused = new Probe(host);
        Assert.StartsWith("Нет соединения", Assert.Throws<InvalidOperationException>(() => refused.Ssh.Connect(null, 30, 80, 24)).Message);
    }

    [Fact]
    public void KeySignsInWithoutPasswordAndKeyThenPasswordToo()
    {
        var key = new StoredKey { Name = "test", PrivatePem = File.ReadAllText(Env("BELVIVAN_SSH_KEY")) };
        using (var p = new Probe(SshHost(AuthKind.PrivateKey, password: "")))
        {
            // The host's password is empty, so success here proves sign-in by key alone.
            p.Ssh.Connect(key, 30, 80, 24);
            p.Send("echo key-ok\n");
            p.Expect("key-ok");
        }
        using (var p = new Probe(SshHost(AuthKind.KeyThenPassword)))
        {
            p.Ssh.Connect(key, 30, 80, 24);
            Assert.True(p.Ssh.IsConnected);
        }
        using var none = new Probe(SshHost(AuthKind.PrivateKey));
        // PrivateKey auth with no key supplied cannot sign in and must throw.
        Assert.Throws<InvalidOperationException>(() => none.Ssh.Connect(null, 30, 80, 24));
    }

    [Fact]
    public void RecorderWritesTheSessionOutputToALogUntilStopped()
    {
        // A fresh data root makes the log land under a new AppPaths.LogsDirectory, which the
        // StartsWith check relies on.
        NewRoot();
        using var p = new Probe(SshHost());
        var rec = new SessionRecorder();
        // Locking on the recorder, here and around Stop, keeps a write on the output thread from
        // running at the same time as Stop.
        p.Ssh.Output += (buf, n) => { lock (rec) rec.Write(buf, n); };
        string path = rec.Start("user@host:22");
        Assert.StartsWith(AppPaths.LogsDirectory, path);
        Assert.True(rec.IsRecording);
        p.Ssh.Connect(null, 30, 80, 24);
        p.Send("echo logged-$((2+3))\n");
        p.Expect("logged-5");
        lock (rec) rec.Stop();
        Assert.False(rec.IsRecording);
        p.Send("echo after-stop\n");
        // The text still reaches the probe, so its absence from the log shows that recording
        // stopped and the session did not.
        p.Expect("after-stop");
        string log = File.ReadAllText(path);
        Assert.Contains("logged-5", log);
        Assert.DoesNotContain("after-stop", log);
    }
}
