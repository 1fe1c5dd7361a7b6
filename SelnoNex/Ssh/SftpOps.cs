/*
 * Runs the SFTP file work behind a file panel: listing a folder, path and name rules, and the
 * create, rename, delete, download and upload operations. Each operation gets an SftpOperation
 * carrying the client, a cancellation token and progress counters. It sets CurrentName as it goes,
 * feeds byte counts through Copy and ends by writing Summary. Download and Upload first walk the
 * trees into flat folder and file lists, so totals are known before any bytes move, then create
 * folders and copy files in that order. Delete and rename act on a link itself, not on its target.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace SelnoNex.Ssh;

/// <summary>
/// SFTP work for the file panel: listing, path rules and the recursive operations that run on the
/// panel's worker and report through an <see cref="SftpOperation"/>.
/// </summary>
internal static class SftpOps
{
    /// <summary>
    /// Buffer size for Copy, which is also how often cancellation is checked and progress is
    /// reported.
    /// </summary>
    private const int Chunk = 64 * 1024;

    public static string FormatSize(long bytes)
    {
        string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
        double v = bytes;
        int u = 0;
        // Divides by 1024 until the value is below 1024 or the last unit is reached. For example,
        // 1536 gives "1.5" with the second unit, while 500 stays at unit 0 and prints as the exact
        // integer.
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return (u == 0 ? bytes.ToString(CultureInfo.InvariantCulture) : v.ToString("0.0", CultureInfo.InvariantCulture)) + " " + units[u];
    }

    /// <summary>
    /// Changes into <paramref name="path"/> so relative paths resolve, and lists it without "." and
    /// "..": folders first, then by name. A link reports what it points to as IsDirectory.
    /// </summary>
    public static List<RemoteEntry> List(SftpClient client, string path, out string cwd)
    {
        // The folder is entered first so that a relative path such as ".." resolves against the
        // current directory; cwd returns the server's absolute form.
        client.ChangeDirectory(path);
        cwd = client.WorkingDirectory;
        var list = new List<RemoteEntry>();
        foreach (var f in client.ListDirectory(cwd))
        {
            if (f.Name == "." || f.Name == "..") continue;
            list.Add(f.IsSymbolicLink ? ResolveLink(client, f) : RemoteEntry.From(f));
        }
        // Ordering a bool descending puts true first, so folders and links to folders come first;
        // names then compare case-insensitively.
        return list.OrderByDescending(e => e.IsDirectory)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static RemoteEntry ResolveLink(SftpClient client, ISftpFile link)
    {
        try
        {
            // GetAttributes follows the link, so type and size come from the target, while the
            // name, path and time stay the link's own.
            var target = client.GetAttributes(link.FullName);
            return new RemoteEntry
            {
                Name = link.Name, FullName = link.FullName, IsSymbolicLink = true,
                IsDirectory = target.IsDirectory, IsRegularFile = target.IsRegularFile,
                Length = target.Size, LastWriteTime = link.LastWriteTime,
            };
        }
        catch (Exception) { return RemoteEntry.From(link); }   // broken link
    }

    public static string Parent(string path)
    {
        string p = (path ?? "").TrimEnd('/');
        int slash = p.LastIndexOf('/');
        // Trailing slashes go first, so "/a/b/" gives "/a". A top-level "/a", or a path with no
        // slash, gives "/" because slash <= 0.
        return slash <= 0 ? "/" : p[..slash];
    }

    /// <summary>
    /// "/a/" with "x" gives "/a/x"; a null or empty dir gives "/x".
    /// </summary>
    public static string Join(string dir, string name) => (dir ?? "").TrimEnd('/') + "/" + name;

    /// <summary>Null when the name can be used on the server, else the reason.</summary>
    public static string? CheckName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Введите имя.";
        // Both '/' and NUL are refused, and both get the same message.
        if (name.Contains('/') || name.Contains('\0')) return "Имя не может содержать «/».";
        if (name == "." || name == "..") return "Недопустимое имя.";
        return null;
    }

    /// <summary>A remote name made safe as a local file name on any system.</summary>
    public static string SafeLocalName(string name)
    {
        // Reserved characters from every common file system are added to this system's own invalid
        // set, so the name works wherever it is saved.
        var bad = new HashSet<char>(Path.GetInvalidFileNameChars()) { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        var chars = (name ?? "").Select(c => bad.Contains(c) || c < ' ' ? '_' : c).ToArray();
        string safe = new string(chars).Trim();
        // For example, "a:b" becomes "a_b". A name that trims to nothing, ".", or ".." becomes
        // "_".
        return safe.Length == 0 || safe == "." || safe == ".." ? "_" : safe;
    }

    public static void CreateDirectory(SftpOperation op, string path, string name)
    {
        op.CurrentName = name;
        op.Client.CreateDirectory(path);
        op.Summary = "Папка «" + name + "» создана";
    }

    public static void Rename(SftpOperation op, RemoteEntry entry, string to, string name)
    {
        op.CurrentName = entry.Name;
        // A link goes through the raw session request so the link is renamed and its target is
        // left alone.
        if (entry.IsSymbolicLink) OnLinkItself(op.Client, "RequestRename", entry.FullName, to);
        else op.Client.RenameFile(entry.FullName, to);
        op.Summary = "«" + entry.Name + "» → «" + name + "»";
    }

    /// <summary>Folders go with all their content; a link is removed, never its target.</summary>
    public static void Delete(SftpOperation op, IList<RemoteEntry> entries)
    {
        op.TotalFiles = entries.Count;
        foreach (var e in entries)
        {
            op.Token.ThrowIfCancellationRequested();
            op.CurrentName = e.Name;
            // The fraction counts finished entries; Math.Max keeps an empty list from dividing by
            // zero.
            op.Report(op.Label + " · " + e.Name, op.Count / (double)Math.Max(1, op.TotalFiles));
            DeleteOne(op, e.FullName, e.IsDirectory, e.IsSymbolicLink);
            // Counted only after the whole entry is gone, so an entry cancelled midway is not
            // included in the summary.
            op.Count++;
        }
        op.Summary = "Удалено: " + op.Count;
    }

    private static void DeleteOne(SftpOperation op, string path, bool directory, bool link)
    {
        // The link test comes before the folder test, so a link to a folder is removed without
        // descending into the target.
        if (link) { OnLinkItself(op.Client, "RequestRemove", path); return; }
        if (!directory) { op.Client.DeleteFile(path); return; }
        foreach (var f in op.Client.ListDirectory(path))
        {
            if (f.Name == "." || f.Name == "..") continue;
            op.Token.ThrowIfCancellationRequested();
            DeleteOne(op, f.FullName, f.IsDirectory, f.IsSymbolicLink);
        }
        // The folder itself is removed only after the loop has removed its contents.
        op.Client.DeleteDirectory(path);
    }

    /// <summary>
    /// SftpClient resolves a path through links before it removes or renames it, so it would act
    /// on the link's target; for a link itself the SFTP session's own request is sent as it is.
    /// </summary>
    private static void OnLinkItself(SftpClient client, string request, params object[] args)
    {
        // Reads the client's private session field and calls the named request on it.
        // DoNotWrapExceptions lets the session's own exception reach the caller instead of a
        // TargetInvocationException.
        var field = typeof(SftpClient).GetField("_sftpSession", BindingFlags.NonPublic | BindingFlags.Instance)!;
        field.FieldType.GetMethod(request)!.Invoke(field.GetValue(client), BindingFlags.DoNotWrapExceptions, null, args, null);
    }

    /// <summary>Each pair is a remote file or folder and the local path it is saved as.</summary>
    public static void Download(SftpOperation op, IList<KeyValuePair<RemoteEntry, string>> plan)
    {
        // First phase: expand the plan into files with sizes, and folders to create, before any
        // transfer starts.
        var files = new List<(string Remote, string Local, long Size)>();
        var dirs = new List<string>();
        foreach (var item in plan)
        {
            if (item.Key.IsDirectory) CollectRemote(op, item.Key.FullName, item.Value, files, dirs);
            else files.Add((item.Key.FullName, item.Value, item.Key.Length));
        }
        op.TotalFiles = files.Count;
        op.TotalBytes = files.Sum(f => f.Size);
        // Folders are created before any file, so every File.Create below has its parent folder.
        foreach (var d in dirs) Directory.CreateDirectory(d);
        foreach (var f in files)
        {
            op.Token.ThrowIfCancellationRequested();
            op.CurrentName = Path.GetFileName(f.Local);
            // File.Create replaces any existing local file of that name.
            using (var src = op.Client.OpenRead(f.Remote))
            using (var dst = File.Create(f.Local))
                Copy(op, src, dst);
            op.Count++;
        }
        op.Summary = "Скачано файлов: " + op.Count + " · " + FormatSize(op.DoneBytes);
    }

    /// <summary>Nested links to folders are not followed, so a link loop can't recurse forever.</summary>
    private static void CollectRemote(SftpOperation op, string remote, string local,
        List<(string, string, long)> files, List<string> dirs)
    {
        op.Token.ThrowIfCancellationRequested();
        // A folder is added before its children, so creating the list in order builds parents
        // first.
        dirs.Add(local);
        foreach (var f in op.Client.ListDirectory(remote))
        {
            if (f.Name == "." || f.Name == "..") continue;
            // Each nested remote name is made safe locally; the top-level local path is used as
            // the plan gives it.
            string target = Path.Combine(local, SafeLocalName(f.Name));
            if (f.IsDirectory) CollectRemote(op, f.FullName, target, files, dirs);
            else if (f.IsRegularFile) files.Add((f.FullName, target, f.Length));
            else if (f.IsSymbolicLink)
            {
                // A nested link is copied only when it points to a regular file, using the
                // target's size; links to folders are skipped.
                var a = op.Client.GetAttributes(f.FullName);
                if (a.IsRegularFile) files.Add((f.FullName, target, a.Size));
            }
        }
    }

    /// <summary>Local files and whole folders go into <paramref name="target"/>, replacing what is there.</summary>
    public static void Upload(SftpOperation op, IList<string> localPaths, string target)
    {
        var files = new List<(string Local, string Remote)>();
        var dirs = new List<string>();
        foreach (var p in localPaths)
        {
            // Trailing separators are trimmed so that GetFileName of "dir\" returns "dir" rather
            // than an empty string.
            string trimmed = p.TrimEnd('/', '\\');
            string remote = Join(target, Path.GetFileName(trimmed));
            if (Directory.Exists(trimmed)) CollectLocal(trimmed, remote, files, dirs);
            else files.Add((trimmed, remote));
        }
        op.TotalFiles = files.Count;
        // Local sizes are read up front to give the progress total.
        op.TotalBytes = files.Sum(f => new FileInfo(f.Local).Length);
        foreach (var d in dirs)
        {
            op.Token.ThrowIfCancellationRequested();
            // Existing remote folders are kept; files in them are overwritten by FileMode.Create
            // below.
            if (!op.Client.Exists(d)) op.Client.CreateDirectory(d);
        }
        foreach (var f in files)
        {
            op.Token.ThrowIfCancellationRequested();
            op.CurrentName = Path.GetFileName(f.Local);
            using (var src = File.OpenRead(f.Local))
            using (var dst = op.Client.Open(f.Remote, FileMode.Create, FileAccess.Write))
                Copy(op, src, dst);
            op.Count++;
        }
        op.Summary = "Загружено файлов: " + op.Count + " · " + FormatSize(op.DoneBytes);
    }

    private static void CollectLocal(string local, string remote, List<(string, string)> files, List<string> dirs)
    {
        // The same parent-first order as CollectRemote, so remote folders are created top-down.
        dirs.Add(remote);
        foreach (var f in Directory.GetFiles(local)) files.Add((f, Join(remote, Path.GetFileName(f))));
        foreach (var d in Directory.GetDirectories(local)) CollectLocal(d, Join(remote, Path.GetFileName(d)), files, dirs);
    }

    private static void Copy(SftpOperation op, Stream src, Stream dst)
    {
        var buf = new byte[Chunk];
        int n;
        // Read returns 0 at end of stream. Cancellation is checked between reads, so a cancelled
        // transfer leaves a partial file behind.
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            op.Token.ThrowIfCancellationRequested();
            dst.Write(buf, 0, n);
            op.AddBytes(n);
        }
    }
}
