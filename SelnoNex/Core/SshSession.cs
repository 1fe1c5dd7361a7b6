/*
 * Runs one interactive SSH shell. Connect builds the sign-in methods from the host's Auth and the
 * stored key, connects, opens an xterm-256color shell stream, then starts a reader thread that
 * raises Output and a background thread that raises Latency. Closed is raised at most once,
 * guarded by _closed. Dispose cancels _stop first, which silences Closed, ends the latency loop
 * and lets the reader be joined. CreateSftp needs a live session, and it reuses the key that
 * Connect saved in _key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace SelnoNex.Core
{
    public enum AuthKind { Password, PrivateKey, KeyThenPassword }

    /// <summary>
    /// Result of checking a private key with an optional passphrase.
    /// </summary>
    internal enum KeyProbeStatus
    {
        Ok,
        NeedsPassphrase,
        WrongPassphrase,
        Invalid
    }

    /// <summary>
    /// One SSH connection with an interactive shell on an xterm PTY. Output is raised from a reader
    /// thread as it arrives; the latency is measured every few seconds on the same connection.
    /// </summary>
    internal sealed class SshSession : IDisposable
    {
        private readonly SshHost _host;
        /// <summary>
        /// Set by Connect and read again by BuildConnectionInfo, so CreateSftp signs in with the
        /// same key.
        /// </summary>
        private StoredKey _key;
        private SshClient _client;
        private ShellStream _shell;
        private Thread _reader;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// 0 while open, 1 once closing has been reported; it is changed only through
        /// Interlocked.Exchange in RaiseClosed.
        /// </summary>
        private int _closed;

        public event Action<byte[], int> Output;
        public event Action<string> Status;
        public event Action<string> Closed;
        public event Action<long> Latency;

        public SshSession(SshHost host)
        {
            _host = host;
        }

        public bool IsConnected { get { return _shell != null && _closed == 0 && _client != null && _client.IsConnected; } }

        /// <summary>
        /// Blocks until the shell is open. Failures come back as exceptions with a message that can
        /// be shown as it is.
        /// </summary>
        public void Connect(StoredKey key, int keepAliveSeconds, int cols, int rows)
        {
            _key = key;
            Status?.Invoke("подключение к " + _host.Address + ":" + _host.Port + "…");
            var client = new SshClient(BuildConnectionInfo());
            if (keepAliveSeconds > 0) client.KeepAliveInterval = TimeSpan.FromSeconds(keepAliveSeconds);
            try { client.Connect(); }
            catch (SshAuthenticationException ex) { client.Dispose(); throw new InvalidOperationException("Вход отклонён: " + ex.Message, ex); }
            catch (SocketException ex) { client.Dispose(); throw new InvalidOperationException("Нет соединения с " + _host.Address + ":" + _host.Port + ": " + ex.Message, ex); }
            catch (Exception ex) when (ex is SshException || ex is TimeoutException) { client.Dispose(); throw new InvalidOperationException("Ошибка SSH: " + ex.Message, ex); }
            _client = client;
            // If Dispose ran while the blocking connect was in progress, the new connection is
            // dropped and the caller gets OperationCanceledException instead of a session.
            if (_stop.IsCancellationRequested) { client.Dispose(); throw new OperationCanceledException(); }
            client.ErrorOccurred += (_, e) => RaiseClosed("соединение потеряно: " + e.Exception.Message);

            Status?.Invoke("открытие терминала…");
            // Sizes are clamped to at least 1, so a grid reported as 0 columns opens a 1-column
            // PTY.
            _shell = client.CreateShellStream("xterm-256color", (uint)Math.Max(1, cols), (uint)Math.Max(1, rows), 0, 0, 64 * 1024);
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "ssh-read " + _host.Address };
            _reader.Start();
            new Thread(MeasureLatency) { IsBackground = true, Name = "ssh-ping " + _host.Address }.Start();
            // Trailing CR and LF are trimmed and one "\n" is added, so "ls\r\n" is sent as "ls\n".
            if (!string.IsNullOrWhiteSpace(_host.StartupCommand))
                Write(Encoding.UTF8.GetBytes(_host.StartupCommand.TrimEnd('\r', '\n') + "\n"));
            Status?.Invoke("подключено");
        }

        /// <summary>
        /// The host's Auth picks the methods; with "key then password" both are offered, so a
        /// server asking for either or for both in turn is served.
        /// </summary>
        private ConnectionInfo BuildConnectionInfo()
        {
            var methods = new List<AuthenticationMethod>();
            // A key is offered only when Auth is not Password and a key was given. PrivateKey
            // without a key throws. KeyThenPassword without a key falls back to password alone;
            // with a key it offers both methods, key first.
            if (_host.Auth != AuthKind.Password && _key != null)
                methods.Add(new PrivateKeyAuthenticationMethod(_host.Username, KeyCodec.Open(_key.PrivatePem, _key.Passphrase)));
            else if (_host.Auth == AuthKind.PrivateKey)
                throw new InvalidOperationException("Для хоста «" + _host.DisplayName + "» не выбран SSH-ключ.");
            if (_host.Auth != AuthKind.PrivateKey)
                methods.Add(new PasswordAuthenticationMethod(_host.Username, _host.Password ?? ""));
            return new ConnectionInfo(_host.Address, _host.Port, _host.Username, methods.ToArray());
        }

        private void ReadLoop()
        {
            var buf = new byte[32 * 1024];
            try
            {
                int n;
                // Read returns 0 when the remote stream ends, which is reported as a normal end.
                // The same buffer is reused for every call, so Output handlers must use or copy
                // the bytes before they return.
                while ((n = _shell.Read(buf, 0, buf.Length)) > 0)
                    Output?.Invoke(buf, n);
                RaiseClosed("сессия завершена");
            }
            catch (Exception ex)
            {
                RaiseClosed("соединение потеряно: " + ex.Message);
            }
        }

        /// <summary>
        /// Times a no-op command on the live connection every 5 seconds.
        /// </summary>
        private void MeasureLatency()
        {
            var token = _stop.Token;
            // IsConnected includes _closed, so this loop also stops once a close has been
            // reported.
            while (!token.IsCancellationRequested && IsConnected)
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    using (var cmd = _client.CreateCommand("true"))
                    {
                        cmd.CommandTimeout = TimeSpan.FromSeconds(10);
                        cmd.Execute();
                    }
                    // A reading that finishes after Dispose is not reported.
                    if (!token.IsCancellationRequested) Latency?.Invoke(sw.ElapsedMilliseconds);
                }
                catch (Exception) { }
                // Waiting on the cancellation handle lets Dispose end the pause at once rather
                // than after 5 seconds.
                token.WaitHandle.WaitOne(5000);
            }
        }

        private void RaiseClosed(string reason)
        {
            // Both ReadLoop and the client's ErrorOccurred can get here; only the first caller
            // passes. Nothing is raised once Dispose has cancelled, because the errors it causes
            // are expected.
            if (Interlocked.Exchange(ref _closed, 1) != 0 || _stop.IsCancellationRequested) return;
            Closed?.Invoke(reason);
        }

        public void Write(byte[] data)
        {
            // The field is read once into a local so a concurrent Dispose cannot null it between
            // the check and the write.
            var shell = _shell;
            if (shell == null || data == null || data.Length == 0) return;
            shell.Write(data, 0, data.Length);
            shell.Flush();
        }

        /// <summary>The remote PTY follows the terminal's grid.</summary>
        public void Resize(int cols, int rows)
        {
            _shell?.ChangeWindowSize((uint)Math.Max(1, cols), (uint)Math.Max(1, rows), 0, 0);
        }

        /// <summary>A second connection for file work, signed in the same way.</summary>
        public SftpClient CreateSftp()
        {
            if (!IsConnected) throw new InvalidOperationException("Сессия не подключена.");
            // A separate connection; a failed connect disposes it and rethrows the original
            // exception.
            var sftp = new SftpClient(BuildConnectionInfo());
            try { sftp.Connect(); }
            catch { sftp.Dispose(); throw; }
            return sftp;
        }

        public void Dispose()
        {
            // Cancelling before the shell and client are torn down keeps the reader's resulting
            // exception from raising Closed.
            _stop.Cancel();
            try { _shell?.Dispose(); } catch { }
            try { _client?.Disconnect(); } catch { }
            try { _client?.Dispose(); } catch { }
            var reader = _reader;
            // When Dispose is called from the reader thread, for example inside a Closed handler,
            // it skips the join so the thread does not wait on itself; otherwise it waits at most
            // 2 seconds.
            if (reader != null && reader != Thread.CurrentThread) reader.Join(2000);
        }
    }
}
