/*
 * Runs SftpOps against the test SSH server through an SSH.NET SftpClient, in the way the panel's
 * worker calls it. The constructor connects and creates a scratch folder with a random name in the
 * login directory. Each test works inside that folder, and Dispose removes it through
 * SftpOps.Delete along with the local temp folder. Changes run inside a short-lived SftpOperation,
 * whose counts, byte totals and cancellation source the tests read. A second class checks the
 * path, name and size helpers without a server.
 */
using Renci.SshNet;
using SelnoNex.Ssh;
using static BelviVan.Tests.TestEnv;

namespace BelviVan.Tests;

/// <summary>SftpOps through SftpOperation, as the panel's worker runs them, against the local sshd.</summary>
public class SftpOpsTests : IDisposable
{
    private readonly SftpClient _client;
    private readonly string _home;
    private readonly string _remote;
    private readonly string _local = Directory.CreateTempSubdirectory("sftp-").FullName;

    public SftpOpsTests()
    {
        _client = new SftpClient(Env("BELVIVAN_SSH_HOST"), int.Parse(Env("BELVIVAN_SSH_PORT")), Env("BELVIVAN_SSH_USER"), Env("BELVIVAN_SSH_PASSWORD"));
        _client.Connect();
        _home = _client.WorkingDirectory;
        // xUnit builds a new instance for each test, so eight hex characters of a new GUID give
        // every test its own remote folder.
        _remote = _home + "/t-" + Guid.NewGuid().ToString("N")[..8];
        _client.CreateDirectory(_remote);
    }

    public void Dispose()
    {
        // Delete takes RemoteEntry values, so the home directory is listed and filtered by
        // FullName to get the scratch folder's entry. Deleting it removes everything a test left
        // inside.
        using (var op = Op()) SftpOps.Delete(op, SftpOps.List(_client, _home, out _).Where(e => e.FullName == _remote).ToList());
        _client.Dispose();
        Directory.Delete(_local, true);
    }

    private SftpOperation Op() => new(_client, "test");

    /// <summary>
    /// Single makes a test fail when the name is missing or appears twice in the scratch folder.
    /// </summary>
    private RemoteEntry Entry(string name) => SftpOps.List(_client, _remote, out _).Single(e => e.Name == name);

    [Fact]
    public void ListsFoldersFirstWithSizesAndResolvesLinksAndRelativePaths()
    {
        _client.WriteAllText(_remote + "/b.txt", "12345");
        _client.CreateDirectory(_remote + "/Zdir");
        _client.SymbolicLink(_remote + "/Zdir", _remote + "/alink");
        var list = SftpOps.List(_client, _remote, out string cwd);
        Assert.Equal(_remote, cwd);
        // Folders come first, including a link to a folder, then files. "alink" comes before
        // "Zdir" even though 'Z' sorts before 'a' by ordinal, so names are compared without regard
        // to case.
        Assert.Equal(new[] { "alink", "Zdir", "b.txt" }, list.Select(e => e.Name));
        Assert.True(list[0].IsSymbolicLink && list[0].IsDirectory);
        Assert.Equal(5, list[2].Length);
        // The relative "Zdir" resolves against the folder listed just before, not against the
        // login directory.
        SftpOps.List(_client, "Zdir", out cwd);
        Assert.Equal(_remote + "/Zdir", cwd);
    }

    [Fact]
    public void CreatesRenamesAndDeletesFoldersWithContentButNotLinkTargets()
    {
        using (var op = Op()) SftpOps.CreateDirectory(op, SftpOps.Join(_remote, "made"), "made");
        using (var op = Op()) SftpOps.Rename(op, Entry("made"), SftpOps.Join(_remote, "moved"), "moved");
        Assert.True(_client.Exists(_remote + "/moved"));
        _client.CreateDirectory(_remote + "/moved/deep");
        _client.WriteAllText(_remote + "/moved/deep/f.txt", "x");
        _client.CreateDirectory(_remote + "/target");
        _client.WriteAllText(_remote + "/target/keep.txt", "keep");
        _client.SymbolicLink(_remote + "/target", _remote + "/moved/link");
        _client.SymbolicLink(_remote + "/target", _remote + "/toplink");
        _client.SymbolicLink(_remote + "/target/keep.txt", _remote + "/filelink");
        using (var op = Op()) SftpOps.Rename(op, Entry("filelink"), SftpOps.Join(_remote, "renamed"), "renamed");

        using (var op = Op())
        {
            // The count is 3 because only the three top-level entries are counted, not the files
            // inside "moved".
            SftpOps.Delete(op, new[] { Entry("moved"), Entry("toplink"), Entry("renamed") });
            Assert.Equal(3, op.Count);
            Assert.NotNull(op.Summary);
        }
        // Deleting a link removes only the link: "target" and keep.txt survive, although links
        // inside and outside the deleted tree pointed at them.
        Assert.Equal(new[] { "target" }, SftpOps.List(_client, _remote, out _).Select(e => e.Name));
        Assert.Equal("keep", _client.ReadAllText(_remote + "/target/keep.txt"));
    }

    [Fact]
    public void UploadsAndDownloadsAFolderTreeWithProgress()
    {
        var src = Directory.CreateDirectory(Path.Combine(_local, "tree"));
        Directory.CreateDirectory(Path.Combine(src.FullName, "sub"));
        // Bytes 0 to 255 repeat, so the byte comparison after the round trip would catch any
        // shifted or zeroed block.
        File.WriteAllBytes(Path.Combine(src.FullName, "big.bin"), Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        File.WriteAllText(Path.Combine(src.FullName, "sub", "small.txt"), "small");
        using (var op = Op())
        {
            // Even with a trailing separator the source uploads as the folder "tree", not as its
            // contents.
            SftpOps.Upload(op, new[] { src.FullName + "/" }, _remote);
            // Two files with 200_000 + 5 bytes give 200_005 for both the total and the done
            // counter.
            Assert.Equal((2, 2, 200_005L, 200_005L), (op.TotalFiles, op.Count, op.TotalBytes, op.DoneBytes));
        }
        Assert.Equal("small", _client.ReadAllText(_remote + "/tree/sub/small.txt"));

        string into = Path.Combine(_local, "back");
        using (var op = Op())
        {
            var tree = Entry("tree");
            // Each pair maps a remote entry to a local target. The contents of "tree" land
            // directly in `into`, as the paths asserted below show.
            SftpOps.Download(op, new List<KeyValuePair<RemoteEntry, string>> { new(tree, into) });
            Assert.Equal(2, op.Count);
        }
        Assert.Equal(File.ReadAllBytes(Path.Combine(src.FullName, "big.bin")), File.ReadAllBytes(Path.Combine(into, "big.bin")));
        Assert.Equal("small", File.ReadAllText(Path.Combine(into, "sub", "small.txt")));
    }

    [Fact]
    public void CancelledTransferStops()
    {
        File.WriteAllBytes(Path.Combine(_local, "f.bin"), new byte[300_000]);
        using var op = Op();
        // Cancels at the first progress report, so Upload must throw before the whole 300_000
        // bytes are sent.
        op.Progress += (_, _, _) => op.Cts.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => SftpOps.Upload(op, new[] { Path.Combine(_local, "f.bin") }, _remote));
        Assert.True(op.DoneBytes < op.TotalBytes);
    }
}

/// <summary>The panel's path and name rules; no server needed.</summary>
public class SftpPathRulesTests
{
    [Fact]
    public void PathAndNameRules()
    {
        // A trailing slash is ignored, and the parent of a top-level path or of the root is "/".
        Assert.Equal(("/a", "/", "/"), (SftpOps.Parent("/a/b/"), SftpOps.Parent("/a"), SftpOps.Parent("/")));
        Assert.Equal(("/a/x", "/x"), (SftpOps.Join("/a/", "x"), SftpOps.Join("/", "x")));
        Assert.Null(SftpOps.CheckName("ok name.txt"));
        // CheckName returns null for an allowed name and a message otherwise. Empty, blank,
        // slash-containing, "." and ".." are all rejected.
        Assert.All(new[] { "", " ", "a/b", ".", ".." }, n => Assert.NotNull(SftpOps.CheckName(n)));
        // Each of ':', '*' and '?' becomes '_', and ".." collapses to a single "_".
        Assert.Equal(("a_b_c_.txt", "_"), (SftpOps.SafeLocalName("a:b*c?.txt"), SftpOps.SafeLocalName("..")));
        // Below 1024 bytes the value is shown plainly. 1536 / 1024 = 1.5 gives "1.5 КБ", and 3L <<
        // 20 is exactly 3 MiB, so "3.0 МБ" with one decimal.
        Assert.Equal(("512 Б", "1.5 КБ", "3.0 МБ"), (SftpOps.FormatSize(512), SftpOps.FormatSize(1536), SftpOps.FormatSize(3L << 20)));
    }
}
