using System.Diagnostics;
using Renci.SshNet;

namespace SelnoNex.Ssh;

/// <summary>
/// One recursive file operation with a shared byte counter. The dialog reports
/// name, 0-100%, transferred/total sizes, files and speed in real time, and
/// the worker can be cancelled through its token.
/// </summary>
internal sealed class SftpOperation : IDisposable
{
    public readonly SftpClient Client;
    public readonly string Label;
    public readonly CancellationTokenSource Cts = new();
    /// <summary>
    /// These counters are plain fields without locking; the worker updates them and Report reads
    /// them.
    /// </summary>
    public long TotalBytes;
    public long DoneBytes;
    public int TotalFiles;
    public int Count;
    public string CurrentName = "";
    public string? Summary;
    public CancellationToken Token => Cts.Token;

    public event Action<string, double, string>? Progress;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Starting 1000 ms in the past lets the first report through immediately.
    /// </summary>
    private long _lastUi = -1000;

    public SftpOperation(SftpClient client, string label)
    {
        Client = client;
        Label = label;
    }

    public void AddBytes(long n)
    {
        DoneBytes += n;
        // The fraction is -1 when the total is unknown, which suppresses the percentage; it is
        // capped at 1 if more bytes arrive than were counted.
        Report(null, TotalBytes > 0 ? Math.Min(1, DoneBytes / (double)TotalBytes) : -1);
    }

    /// <summary>Coalesces the high-frequency callbacks from SSH.NET to the UI.
    /// <paramref name="text"/> is null for byte progress, which builds the detail line.</summary>
    public void Report(string? text, double fraction)
    {
        long now = _clock.ElapsedMilliseconds;
        // Updates within 120 ms of the previous one are dropped, but a fraction of 1 always gets
        // through so completion is shown.
        if (now - _lastUi < 120 && fraction < 1) return;
        _lastUi = now;
        string detail = "";
        if (text == null)
        {
            // Elapsed time is floored at 0.2 s so early speed readings don't divide by near zero.
            double seconds = Math.Max(0.2, _clock.Elapsed.TotalSeconds);
            text = Label + " · " + CurrentName;
            detail = (fraction >= 0 ? (int)(fraction * 100) + "%  ·  " : "") +
                SftpOps.FormatSize(DoneBytes) + (TotalBytes > 0 ? " из " + SftpOps.FormatSize(TotalBytes) : "") +
                "  ·  " + SftpOps.FormatSize((long)(DoneBytes / seconds)) + "/с" +
                (TotalFiles > 1 ? "  ·  файл " + Math.Min(TotalFiles, Count + 1) + "/" + TotalFiles : "");
        }
        Progress?.Invoke(text, fraction, detail);
    }

    public void Dispose() => Cts.Dispose();
}
