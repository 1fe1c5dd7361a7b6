/*
 * Copies the fields of an SSH.NET SFTP listing item into a plain object with init-only properties,
 * so later code holds fixed values instead of the library's file interface; From does the copying.
 */
using Renci.SshNet.Sftp;

namespace SelnoNex.Ssh;

/// <summary>Decoupled snapshot of an SFTP item.</summary>
internal sealed class RemoteEntry
{
    public string Name { get; init; } = "";
    public string FullName { get; init; } = "";
    public bool IsDirectory { get; init; }
    public bool IsSymbolicLink { get; init; }
    public bool IsRegularFile { get; init; }
    public long Length { get; init; }
    public DateTime LastWriteTime { get; init; }
    /// <summary>
    /// Marks the parent-directory entry by its exact name only.
    /// </summary>
    public bool IsParent => Name == "..";

    public static RemoteEntry From(ISftpFile f) => new()
    {
        Name = f.Name,
        FullName = f.FullName,
        IsDirectory = f.IsDirectory,
        IsSymbolicLink = f.IsSymbolicLink,
        IsRegularFile = f.IsRegularFile,
        Length = f.Length,
        LastWriteTime = f.LastWriteTime,
    };
}
