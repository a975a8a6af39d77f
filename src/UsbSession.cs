/*
 * Wraps an IUsbPort so that every open, write, close and dispose runs on a worker thread under one
 * lock. ConnectAsync opens the port and sends "11\n", waits 500 ms, sends "99\n", waits 150 ms,
 * then closes, reopens and sends "11\n" again. StopAsync cancels that sequence between steps and
 * shuts the port down once. The constructor's handlers filter port events through the shared
 * accepting, stopped and faulted flags.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace JalneNo
{
    // Serializes controller I/O on a single lock and reopens the port while connecting.
    public sealed class UsbSession
    {
        private readonly IUsbPort port;
        private readonly object gate = new object();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Gates both incoming chunks and SendAsync. It becomes true only after an open inside
        /// ConnectAsync, and false on stop or on the first fault.
        /// </summary>
        private volatile bool accepting;
        private int stopped;
        /// <summary>
        /// Latched to 1 by Interlocked.Exchange, so the failed callback runs at most once. It is
        /// never reset, so a faulted session refuses every later send.
        /// </summary>
        private int faulted;
        private Task? shutdown;

        public UsbSession(IUsbPort port, Action<string> received, Action<Exception> failed) { this.port = port; port.Received += chunk => { if (accepting && Volatile.Read(ref stopped) == 0) received(chunk); }; port.Failed += error => { if (Volatile.Read(ref stopped) == 0 && Interlocked.Exchange(ref faulted, 1) == 0) { accepting = false; failed(error); } }; }
        public async Task ConnectAsync() { await Task.Run(() => { lock (gate) { cancellation.Token.ThrowIfCancellationRequested(); port.Open(); cancellation.Token.ThrowIfCancellationRequested(); accepting = true; port.Write("11\n"); } }).ConfigureAwait(false); await Task.Delay(500, cancellation.Token).ConfigureAwait(false); await Task.Run(() => { lock (gate) { cancellation.Token.ThrowIfCancellationRequested(); port.Write("99\n"); } }).ConfigureAwait(false); await Task.Delay(150, cancellation.Token).ConfigureAwait(false); await Task.Run(() => { lock (gate) { cancellation.Token.ThrowIfCancellationRequested(); port.Close(); cancellation.Token.ThrowIfCancellationRequested(); port.Open(); cancellation.Token.ThrowIfCancellationRequested(); accepting = true; port.Write("11\n"); } }).ConfigureAwait(false); }
        /// <summary>
        /// The caller's allowed check runs under the lock right before the write, so no other
        /// command can slip between the check and the write. It returns false instead of throwing
        /// when the session can't send. Exceptions from Write still reach the returned task.
        /// </summary>
        public Task<bool> SendAsync(string command, Func<bool> allowed) { return Task.Run(() => { lock (gate) { if (Volatile.Read(ref stopped) != 0 || Volatile.Read(ref faulted) != 0 || !accepting || !port.IsOpen || !allowed()) return false; port.Write(command); return true; } }); }
        /// <summary>
        /// Locking on cancellation rather than gate lets concurrent callers get the same shutdown
        /// task without waiting for port I/O. The shutdown work takes gate, so it starts only after
        /// any connect step in progress finishes. A failed "99\n" write is ignored, close errors
        /// are logged, and Dispose is attempted in every case.
        /// </summary>
        public Task StopAsync() { lock (cancellation) { if (shutdown != null) return shutdown; Interlocked.Exchange(ref stopped, 1); accepting = false; cancellation.Cancel(); shutdown = Task.Run(() => { lock (gate) { try { if (port.IsOpen) { try { port.Write("99\n"); } catch (Exception error) when (IsPortError(error)) { } port.Close(); } } catch (Exception error) when (IsPortError(error)) { AppDiagnostics.Record("USB close", error); } finally { try { port.Dispose(); } catch (Exception error) when (IsPortError(error)) { AppDiagnostics.Record("USB dispose", error); } } } }); return shutdown; } }
        /// <summary>
        /// These types are what the catch filters in StopAsync treat as port faults; any other
        /// exception type escapes them.
        /// </summary>
        public static bool IsPortError(Exception error) { return error is IOException || error is UnauthorizedAccessException || error is InvalidOperationException || error is ArgumentException || error is TimeoutException || error is SecurityException || error is Win32Exception; }
    }
}
