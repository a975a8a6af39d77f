/*
 * Defines a string-based serial port interface, a serial-port implementation of it, and a parser
 * that turns one comma-separated telemetry line into integers. SystemUsbPort passes each batch of
 * buffered text to Received and reports port errors through Failed. Under Mono a polling thread
 * takes the place of the DataReceived event.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace JalneNo {
    /// <summary>
    /// In SystemUsbPort, Received and Failed are raised from SerialPort's event thread (or, under
    /// Mono, its reader thread), not the UI thread.
    /// </summary>
    public interface IUsbPort : IDisposable {
        event Action<string> Received;
        event Action<Exception> Failed;
        bool IsOpen { get; }
        void Open();
        void Write(string command);
        void Close();
    }

    internal sealed class TelemetryFrame {
        public readonly int[] Values;
        /// <summary>
        /// Three-value lines count as power frames, while 8 or 9 values form a full frame.
        /// </summary>
        public bool IsPower {get {return Values.Length == 3;}}
        TelemetryFrame(int[] values) {Values = values;}
        /// <summary>
        /// A line is accepted only with exactly 3, 8 or 9 integer parts, each at most 100000 and
        /// not negative. The one exception is the first value of an 8 or 9 part line, which may go
        /// down to -100. Full frames also bound indexes 2 to 7. For example, "-50,3,7,2,5,1,0,1"
        /// passes, but a 4 at index 3 fails.
        /// </summary>
        public static bool TryParse(string line, out TelemetryFrame frame) {
            frame = null;
            if (string.IsNullOrWhiteSpace(line) || line.Length > 256) return false;
            string[] parts = line.Trim().Split(',');
            if (parts.Length != 3 && parts.Length != 8 && parts.Length != 9) return false;
            int[] values = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++) if (!int.TryParse(parts[i], out values[i]) ||
                values[i] > 100000 || values[i] < (parts.Length != 3 && i == 0 ? -100 : 0)) return false;
            if (parts.Length != 3 && (values[2] > 7 || values[3] > 3 || values[4] > 7 ||
				values[5] > 1 || values[6] > 1 || values[7] > 1)) return false;
            frame = new TelemetryFrame(values); return true;
        }
    }

    internal sealed class SystemUsbPort : IUsbPort {
		readonly SerialPort port;
		// Mono never raises DataReceived, so there one reader thread polls for the port's whole
		// life. Reads, Close and Dispose share readGate, so no read meets a port being closed.
		readonly object readGate = new object();
		volatile bool disposed;
        public event Action<string> Received;
        public event Action<Exception> Failed;
		public bool IsOpen { get { return port.IsOpen; } }
		internal SystemUsbPort(string name, int baud) {
			// The port uses 8 data bits, no parity, one stop bit and no handshake. The 200 ms
			// timeouts keep a stalled read or write from blocking for long.
			port = new SerialPort(name, baud, Parity.None, 8, StopBits.One) {
				Handshake = Handshake.None, DtrEnable = false,
				ReadTimeout = 200, WriteTimeout = 200
			};
			port.DataReceived += OnData;
			port.ErrorReceived += OnError;
			if (Type.GetType("Mono.Runtime") != null) new Thread(Poll) { IsBackground = true, Name = "USB reader" }.Start();
		}
		void Poll() {
			while (!disposed) {
				// The port is checked every 20 ms. The disposed flag is tested again inside the
				// lock because Dispose may run between the loop test and the lock.
				try { lock (readGate) if (!disposed && port.IsOpen && port.BytesToRead > 0) OnData(port, null); }
				catch (Exception ex) when (UsbSession.IsPortError(ex)) { Failed?.Invoke(ex); }
				Thread.Sleep(20);
			}
		}
		void OnData(object sender, SerialDataReceivedEventArgs e) {
			try {
				// ReadExisting returns whatever is buffered, so one Received call may carry part
				// of a line or several lines.
				string text = port.ReadExisting();
				// The handler is copied to a local so an unsubscribe between the null test and the
				// call cannot cause a null invocation.
				Action<string> received = Received;
				if (received != null) received(text);
			} catch (Exception ex) when (UsbSession.IsPortError(ex)) {
				Action<Exception> failed = Failed;
				if (failed != null) failed(ex);
			}
		}
		void OnError(object sender, SerialErrorReceivedEventArgs e) {
			Action<Exception> failed = Failed;
			// Serial error events carry no exception, so each one is wrapped in an IOException
			// naming the error type.
			if (failed != null) failed(new IOException("USB serial error: " + e.EventType));
		}
		public void Open() { port.Open(); }
		public void Write(string command) { port.Write(command); }
		public void Close() { lock (readGate) port.Close(); }
		public void Dispose() {
			// Handlers are detached before the lock so no new event callbacks begin. Setting
			// disposed inside the lock makes Poll stop once its current sleep ends.
			port.DataReceived -= OnData;
			port.ErrorReceived -= OnError;
			lock (readGate) { disposed = true; port.Dispose(); }
		}
    }
}
