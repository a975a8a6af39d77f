/*
 * Checks UsbSession against two ports: the Amplifier's serial port, read through SystemUsbPort,
 * and a RecordingPort that logs every open, write, close and dispose so the tests can assert their
 * exact order. The tests expect connect to open, send 11, send 99, close, reopen and send 11
 * again, and stop to send 99 before closing and disposing. Sends are refused unless the session is
 * connected and healthy, and only the first port failure is reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JalneNo.Tests {
    public class UsbTests {
        /// <summary>Records what UsbSession does to its port; a test raises its events.</summary>
        sealed class RecordingPort : IUsbPort {
            /// <summary>
            /// Calls are appended under a lock on the list itself, since the session may call in
            /// from other threads; Write drops the trailing newline, so "21\n" is logged as "21".
            /// </summary>
            internal readonly List<string> Calls = new List<string>();
            internal bool FailClose;
            public event Action<string> Received;
            public event Action<Exception> Failed;
            public bool IsOpen { get; private set; }
            public void Open() { lock (Calls) Calls.Add("open"); IsOpen = true; }
            public void Write(string command) { lock (Calls) Calls.Add(command.TrimEnd('\n')); }
            /// <summary>
            /// Close records itself and marks the port shut before throwing, so a test can check
            /// what the session still does after a failed close.
            /// </summary>
            public void Close() { lock (Calls) Calls.Add("close"); IsOpen = false; if (FailClose) throw new IOException("gone"); }
            public void Dispose() { lock (Calls) Calls.Add("dispose"); }
            /// <summary>
            /// Receive and Fail raise the events directly and so need a subscriber; the session
            /// must subscribe at construction, because "early" is raised before ConnectAsync
            /// without throwing.
            /// </summary>
            internal void Receive(string text) { Received(text); }
            internal void Fail(Exception error) { Failed(error); }
        }

        [Fact]
        public void SessionReadsAndCommandsTheAmplifierStandIn() {
            using (Amplifier amplifier = new Amplifier()) {
                List<string> lines = new List<string>();
                string pending = "";
                UsbSession session = new UsbSession(new SystemUsbPort(amplifier.Port, 115200), chunk => {
                    // Chunks can split lines anywhere, so pending keeps the unfinished tail:
                    // pending "1,2" plus chunk ",3\n4" splits into "1,2,3" and "4", adding one
                    // line and keeping "4".
                    lock (lines) { pending += chunk; string[] parts = pending.Split('\n'); pending = parts.Last(); lines.AddRange(parts.Take(parts.Length - 1)); }
                }, error => { });
                session.ConnectAsync().Wait();
                // A non-power frame's sixth value reads 1 while operating and 0 in standby.
                Func<string, bool> status = operate => { lock (lines) return lines.Any(line => TelemetryFrame.TryParse(line, out TelemetryFrame frame) && !frame.IsPower && frame.Values[5] == (operate == "OPERATE" ? 1 : 0)); };
                Assert.True(Ui.Pump(() => status("STANDBY")));
                lock (lines) Assert.Contains(lines, line => TelemetryFrame.TryParse(line, out TelemetryFrame frame) && frame.IsPower);
                Assert.True(session.SendAsync("21\n", () => true).Result);
                Assert.True(Ui.Pump(() => status("OPERATE")));
                session.StopAsync().Wait();

                // After "99" the stand-in stops streaming: once what it had buffered is read, nothing more arrives.
                int count = 0;
                using (SystemUsbPort port = new SystemUsbPort(amplifier.Port, 115200)) {
                    port.Received += chunk => Interlocked.Add(ref count, chunk.Length);
                    port.Open();
                    // The first 400 ms drain whatever was buffered before the port was opened;
                    // only bytes arriving in the next 600 ms count.
                    Thread.Sleep(400);
                    Interlocked.Exchange(ref count, 0);
                    Thread.Sleep(600);
                    Assert.Equal(0, Volatile.Read(ref count));
                }
            }
        }

        [Fact]
        public void ConnectOpensRestartsAndReopensInOrder() {
            RecordingPort port = new RecordingPort();
            new UsbSession(port, chunk => { }, error => { }).ConnectAsync().Wait();
            // Between the two 11 commands the port is fully closed and reopened, after 99 is sent.
            Assert.Equal(new[] { "open", "11", "99", "close", "open", "11" }, port.Calls);
        }

        [Fact]
        public void SendIsRefusedWhenStoppedFaultedNotAcceptingOrNotAllowed() {
            RecordingPort port = new RecordingPort();
            UsbSession session = new UsbSession(port, chunk => { }, error => { });
            Assert.False(session.SendAsync("21\n", () => true).Result);
            session.ConnectAsync().Wait();
            Assert.False(session.SendAsync("21\n", () => false).Result);
            Assert.True(session.SendAsync("21\n", () => true).Result);
            port.Fail(new IOException("unplugged"));
            Assert.False(session.SendAsync("20\n", () => true).Result);

            RecordingPort other = new RecordingPort();
            UsbSession stopped = new UsbSession(other, chunk => { }, error => { });
            stopped.ConnectAsync().Wait();
            stopped.StopAsync().Wait();
            Assert.False(stopped.SendAsync("21\n", () => true).Result);
            // Only the accepted send reaches the port: the send whose predicate returned false and
            // every send made before connecting, after the failure or on the stopped session write
            // nothing.
            Assert.DoesNotContain("20", port.Calls);
            Assert.Single(port.Calls, "21");
        }

        [Fact]
        public void OnlyTheFirstFailureIsReportedAndNoneAfterStop() {
            RecordingPort port = new RecordingPort();
            List<Exception> failures = new List<Exception>();
            List<string> received = new List<string>();
            UsbSession session = new UsbSession(port, received.Add, failures.Add);
            // Data raised before connecting is dropped rather than forwarded.
            port.Receive("early");
            session.ConnectAsync().Wait();
            port.Receive("1,2,3\n");
            port.Fail(new IOException("first"));
            port.Fail(new IOException("second"));
            Assert.Equal(new[] { "first" }, failures.Select(error => error.Message));
            Assert.Equal(new[] { "1,2,3\n" }, received);

            RecordingPort other = new RecordingPort();
            List<Exception> late = new List<Exception>();
            UsbSession stopped = new UsbSession(other, chunk => { }, late.Add);
            // Stopping a session that was never connected still silences later failures.
            stopped.StopAsync().Wait();
            other.Fail(new IOException("after stop"));
            Assert.Empty(late);
        }

        [Fact]
        public void StopReturnsOneTaskAndDisposesEvenWhenCloseThrows() {
            RecordingPort port = new RecordingPort();
            UsbSession session = new UsbSession(port, chunk => { }, error => { });
            session.ConnectAsync().Wait();
            port.FailClose = true;
            Task stop = session.StopAsync();
            // Repeated stops share one task, so the stop sequence runs only once.
            Assert.Same(stop, session.StopAsync());
            stop.Wait();
            // Skip(6) passes over the six connect calls, and dispose still follows even though
            // close threw.
            Assert.Equal(new[] { "99", "close", "dispose" }, port.Calls.Skip(6));
        }
    }
}
