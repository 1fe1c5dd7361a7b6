using System;
using System.IO;
using SelnoNex.Ssh;

namespace SelnoNex.Core
{
    /// <summary>
    /// Writes a session's output, as received, to a log under AppPaths.LogsDirectory.
    /// </summary>
    internal sealed class SessionRecorder : IDisposable
    {
        private FileStream _file;

        public string FilePath { get; private set; }
        public bool IsRecording { get { return _file != null; } }

        /// <summary>Opens a new log named after the host and the time; returns its path.</summary>
        public string Start(string hostName)
        {
            Stop();
            Directory.CreateDirectory(AppPaths.LogsDirectory);
            FilePath = Path.Combine(AppPaths.LogsDirectory,
                SftpOps.SafeLocalName(hostName) + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log");
            _file = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            return FilePath;
        }

        public void Write(byte[] data, int count)
        {
            if (_file == null) return;
            _file.Write(data, 0, count);
            _file.Flush();
        }

        public void Stop()
        {
            _file?.Dispose();
            _file = null;
        }

        public void Dispose() { Stop(); }
    }
}
