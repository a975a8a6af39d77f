/*
 * Keeps one WebSocket session to the remote server. Connect opens it, starts a receive loop and a
 * thread-pool send loop, queues an auth message and waits for the server's ready reply. Outgoing
 * JSON passes through a bounded queue that the send loop drains. The receive loop reassembles
 * messages, tracks server time, settles pending commands by id and forwards every message to
 * Message. Any failure in either loop, and Dispose, goes through Fail, which closes the session
 * once and completes waiters with the error; once the loops end, cleanup disposes the socket,
 * token source and queue.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace JalneNo {
    // Persistent outbound WebSocket for operator and station roles. The UI thread never waits on the
    // network: commands and telemetry are queued and transmitted by one background sender.
    internal sealed class RemoteClient : IDisposable {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Holds at most 32 encoded messages. Queue uses TryAdd, so a full queue rejects the
        /// message instead of blocking the caller.
        /// </summary>
        readonly BlockingCollection<string> outgoing = new BlockingCollection<string>(32);
        readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Pending commands keyed by their generated id. An ack carrying that id completes its
        /// entry, and Fail completes all of them with the error.
        /// </summary>
        readonly ConcurrentDictionary<string, TaskCompletionSource<RemoteCommandResult>> commands = new ConcurrentDictionary<string, TaskCompletionSource<RemoteCommandResult>>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly object timeGate = new object();
        Task connectTask, receiveTask, sendTask;
        /// <summary>
        /// These and closed are 0/1 flags switched with Interlocked.Exchange, so Fail, cleanup
        /// scheduling and disposal each run their body once.
        /// </summary>
        int cleanupScheduled, resourcesDisposed;
        long serverTime; double serverStamp; int closed;
        internal string Session { get; private set; }
        internal event Action<Dictionary<string, object>> Message;
        internal event Action<string> Lost;
        internal volatile bool Connected;
        internal long ServerNow {
            // Extrapolates the last serverTime (milliseconds) by the local time elapsed since it
            // arrived. For example, serverTime 5000 stamped at 2.0 s and read at 3.5 s gives 6500.
            get { lock (timeGate) return serverTime + (long)((clock.Elapsed.TotalSeconds - serverStamp) * 1000); }
        }

        internal Task Connect(RemoteOptions options, RemoteLogin login) {
            Task pending = ConnectCore(options, login);
            // Stored so ScheduleCleanup can wait for the whole connect attempt before disposing
            // the socket it may still be using.
            Volatile.Write(ref connectTask, pending);
            return pending;
        }

        async Task ConnectCore(RemoteOptions options, RemoteLogin login) {
            UriBuilder builder = new UriBuilder(RemoteJson.BaseUri(options.Server));
            // Only https maps to wss; any other scheme becomes ws.
            builder.Scheme = builder.Scheme == "https" ? "wss" : "ws"; builder.Path = "/live";
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
            // Bounds the handshake to 12 seconds. The timer is then reset to never fire, and the
            // check catches a cancellation that landed just as the handshake finished.
            stop.CancelAfter(TimeSpan.FromSeconds(12));
            await socket.ConnectAsync(builder.Uri, stop.Token); stop.CancelAfter(Timeout.InfiniteTimeSpan); stop.Token.ThrowIfCancellationRequested();
            receiveTask = ReceiveLoop();
            // Runs on the thread pool because GetConsumingEnumerable blocks its thread while it
            // waits for messages.
            sendTask = Task.Run(delegate { return SendLoop(); });
            Observe(receiveTask); Observe(sendTask);
            Queue(new { type = "auth", token = login.Token, stationId = login.StationId, role = options.Mode });
            // The delay shares the stop token, so a Fail during sign-in ends the wait early. Fail
            // faults ready before it cancels, so the following await rethrows that fault.
            if (await Task.WhenAny(ready.Task, Task.Delay(10000, stop.Token)) != ready.Task && !ready.Task.IsCompleted) throw new TimeoutException("Remote server did not complete sign-in.");
            await ready.Task;
        }

        /// <summary>
        /// Reading Exception marks a faulted loop task as observed; the loops report their errors
        /// through Fail themselves.
        /// </summary>
        static void Observe(Task task) { task.ContinueWith(delegate(Task t) { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }

        internal bool Queue(object message) {
            // After Fail, returns false without touching the queue, which may already be disposed.
            if (Volatile.Read(ref closed) != 0) return false;
            return outgoing.TryAdd(RemoteJson.Encode(message));
        }

        internal async Task<RemoteCommandResult> Command(string command) {
            if (!Connected) return new RemoteCommandResult(false, "Remote station connection is not active.");
            string id = Guid.NewGuid().ToString();
            TaskCompletionSource<RemoteCommandResult> result = new TaskCompletionSource<RemoteCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            commands[id] = result;
            try {
                long now = ServerNow;
                // Stamps the command with server-clock creation time and an expiry 750 ms later,
                // e.g. created 1,000,000 and expires 1,000,750. A full queue fails the command at
                // once.
                if (!Queue(new { type = "command", id, command, created = now, expires = now + 750, session = Session })) return new RemoteCommandResult(false, "Remote command queue is busy; wait a moment and retry.");
                // Waits 2.2 s of local time for the ack. The finally removes the entry whether the
                // wait ended by ack, timeout, Fail or queue rejection.
                if (await Task.WhenAny(result.Task, Task.Delay(2200)) != result.Task) return new RemoteCommandResult(false, "No confirmation arrived from the amplifier. Check that its PC is online and connected to the USB amplifier.");
                return await result.Task;
            } finally { commands.TryRemove(id, out _); }
        }

        async Task SendLoop() {
            // Cancelling stop ends the enumeration with an exception that also routes through
            // Fail, which returns immediately after its first run.
            try { foreach (string json in outgoing.GetConsumingEnumerable(stop.Token)) {
                byte[] payload = Encoding.UTF8.GetBytes(json);
                await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, stop.Token);
            } } catch (Exception ex) { Fail(ex.Message); }
        }

        async Task ReceiveLoop() {
            byte[] buffer = new byte[8192];
            // A fresh stream per message collects fragments until EndOfMessage.
            try { while (!stop.IsCancellationRequested) { using (MemoryStream ms = new MemoryStream()) {
                WebSocketReceiveResult result; do {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token).ConfigureAwait(false);
                    // A close frame or a binary message ends the loop as a failure, carrying the
                    // server's close description when it has one.
                    if (result.MessageType != WebSocketMessageType.Text) throw new IOException(result.CloseStatusDescription ?? "Remote connection closed.");
                    ms.Write(buffer, 0, result.Count);
                    // Checked after each fragment, so the 16384-byte cap applies to the whole
                    // reassembled message.
                    if (ms.Length > 16384) throw new IOException("Remote message is too large.");
                } while (!result.EndOfMessage);
                Dictionary<string, object> data = RemoteJson.Decode(Encoding.UTF8.GetString(ms.ToArray()));
                string type = RemoteJson.Text(data, "type");
                // Both ready and pong resync the server clock under the lock ServerNow reads, so a
                // reader never pairs a new time with an old stamp.
                if (type == "ready" || type == "pong") lock (timeGate) { serverTime = RemoteJson.Number(data, "serverTime"); serverStamp = clock.Elapsed.TotalSeconds; }
                if (type == "ready") { Session = RemoteJson.Text(data, "session"); Connected = true; ready.TrySetResult(true); }
                if (type == "error") throw new IOException(RemoteJson.Text(data, "error"));
                TaskCompletionSource<RemoteCommandResult> waiter;
                if (type == "ack" && commands.TryGetValue(RemoteJson.Text(data, "id"), out waiter)) waiter.TrySetResult(new RemoteCommandResult(RemoteJson.Flag(data, "ok"), RemoteJson.Text(data, "error")));
                // Every message, ready and ack included, reaches Message subscribers on the
                // receive loop's continuation, not on the thread that called Connect.
                Action<Dictionary<string, object>> handler = Message; if (handler != null) handler(data);
            } } } catch (Exception ex) { Fail(ex.Message); }
        }

        void Fail(string error) {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            // Connected is cleared first so Command rejects new requests. Aborting the socket ends
            // any pending send or receive.
            Connected = false; ready.TrySetException(new IOException(error)); stop.Cancel(); socket.Abort();
            foreach (KeyValuePair<string, TaskCompletionSource<RemoteCommandResult>> waiter in commands) waiter.Value.TrySetResult(new RemoteCommandResult(false, error));
            commands.Clear(); ScheduleCleanup();
            Action<string> lost = Lost; if (lost != null) lost(error);
        }

        /// <summary>
        /// Disposal waits for the connect attempt and then for whichever loops it started, so no
        /// loop is still using the socket, token or queue. With no connect attempt, it disposes at
        /// once.
        /// </summary>
        void ScheduleCleanup() {
            if (Interlocked.Exchange(ref cleanupScheduled, 1) != 0) return;
            Task pending = Volatile.Read(ref connectTask);
            if (pending == null) { DisposeResources(); return; }
            pending.ContinueWith(delegate(Task ignored) {
                Task receive = Volatile.Read(ref receiveTask), send = Volatile.Read(ref sendTask);
                if (receive == null && send == null) { DisposeResources(); return; }
                Task shutdown = receive == null ? send : send == null ? receive : Task.WhenAll(receive, send);
                shutdown.ContinueWith(delegate(Task ignoredToo) { DisposeResources(); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        void DisposeResources() {
            if (Interlocked.Exchange(ref resourcesDisposed, 1) != 0) return;
            // Clearing the events drops this client's references to its subscribers.
            Message = null; Lost = null; outgoing.Dispose(); stop.Dispose(); socket.Dispose();
        }

        /// <summary>
        /// Dispose is a Fail with a fixed reason, so it does nothing after an earlier failure or
        /// Dispose.
        /// </summary>
        public void Dispose() { Fail("Remote disconnected"); }
    }
}
