/*
 * Runs the amplifier meter window and feeds it from telemetry text lines. Serial chunks arrive on
 * the port's thread in Received, are cut into whole lines and handed to HandleLine on the UI
 * thread; in remote mode, relay messages reach HandleLine the same way. HandleLine stores power or
 * status values with the time they arrived. UpdateReadings runs after each line and on every timer
 * tick and renders those values into the meters, texts and compact view. The settings array is
 * indexed by fixed positions and written back whenever a theme, history span or window size
 * changes, while mode decides where lines and commands go.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalneNo {
    internal static class Program {
        [STAThread]
        static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainWindow()); }
    }

    // The main window: borderless chrome like ChromeDialog's, the meter of the chosen style with its
    // readings, the compact view, and the USB or relay link whose telemetry lines feed them all.
    internal sealed class MainWindow : Form {
        /// <summary>
        /// Grip is the thickness of the resize strips on every side. The header, body and compact
        /// view are inset by it so the strips stay exposed, and HeaderHeight is the caption band
        /// under the top strip.
        /// </summary>
        private const int HeaderHeight = 34, Grip = 6;
        /// <summary>
        /// Indexed by position throughout: 0 port, 1 baud, 10 temperature unit, 18 meter style, 19
        /// dial theme, 20 bar theme, 24 SSB history seconds, 26 and 27 window width and height. The
        /// numeric entries go through int.Parse, so they must hold integers.
        /// </summary>
        private string[] settings = AppSettings.Read();
        private readonly Panel header = new Panel { BackColor = WindowChrome.HeaderBackColor };
        private readonly GradientTitleLabel title = new GradientTitleLabel { Text = new RemoteOptions().StationName, Font = new Font("Arial", 18f, FontStyle.Bold | FontStyle.Italic), BackColor = WindowChrome.HeaderBackColor };
        private readonly WindowCaptionButton minimize = new WindowCaptionButton(WindowCaptionGlyph.Minimize), maximize = new WindowCaptionButton(WindowCaptionGlyph.Maximize), close = new WindowCaptionButton(WindowCaptionGlyph.Close);
        /// <summary>
        /// OnResize places these by index as the top, bottom, left and right strips, then the
        /// top-left, top-right, bottom-left and bottom-right corners, so the order must not change.
        /// The corner numbers are sums of the flags MovePointer tests (1 left, 2 right, 4 top, 8
        /// bottom); 9, for example, is left plus bottom.
        /// </summary>
        private readonly Panel[] grips = { WindowChrome.CreateResizeEdge(0), WindowChrome.CreateResizeEdge(1), WindowChrome.CreateResizeEdge(2), WindowChrome.CreateResizeEdge(3),
            WindowChrome.CreateResizeCorner(5), WindowChrome.CreateResizeCorner(6), WindowChrome.CreateResizeCorner(9), WindowChrome.CreateResizeCorner(10) };
        private readonly Panel body = new Panel { BackColor = Color.Black };
        private readonly CompactDisplay compact = new CompactDisplay { Visible = false };
        private readonly PowerBarMeter forwardBar = new PowerBarMeter(Art("BarScale.png"), Art("BarEmpty.png")), reflectedBar = new PowerBarMeter(Art("BarScale.png"), Art("BarEmpty.png"));
        private readonly SsbMonitor ssb = new SsbMonitor();
        private readonly AnalogPowerMeter analog = new AnalogPowerMeter();
        private readonly AlignedIndicatorLabel forwardText = Reading("forward"), reflectedText = Reading("reflected"), temperatureText = Reading("temperature");
        private readonly TelemetryStrip strip = new TelemetryStrip { Font = new Font("Arial", 12f), ForeColor = DisplayPalette.Caption(false) };
        private readonly Label connectionText = new Label { Name = "connection", ForeColor = DisplayPalette.Caption(false), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        private readonly CommandButton operate = Command("operate", "OPERATE"), compactButton = Command("compact", "COMPACT"), nightButton = Command("night", "NIGHT"), setupButton = Command("setup", "SETUP");
        private readonly Timer timer = new Timer { Interval = 50 };
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly PeakReadout forwardPeak = new PeakReadout(), reflectedPeak = new PeakReadout();
        private readonly CurrentAverage drain = new CurrentAverage();
        // USB text that has not yet ended in "\n"; chunks arrive on the port's thread.
        private readonly StringBuilder pending = new StringBuilder();
        private UsbSession? usb;
        private RemoteClient? remote;
        private string mode = "local", connection = "Disconnected";
        /// <summary>
        /// powerAt and statusAt start at double.MinValue, so the difference from now is huge and
        /// nothing counts as fresh until the first frame. pingAt starts at 0, so the first ping
        /// goes out once the clock passes ten seconds.
        /// </summary>
        private double forward, reflected, forwardHeld, reflectedHeld, amperes, powerAt = double.MinValue, statusAt = double.MinValue, pingAt;
        /// <summary>
        /// Last status frame. Index 0 is treated as a Celsius temperature, and indexes 5, 6 and 7
        /// as the operate, transmitting and fault flags, each set when it equals 1.
        /// </summary>
        private int[]? status;
        /// <summary>
        /// Written in HandleLine and read by the !transmitting guards handed to SendAsync; volatile
        /// so a guard run on another thread sees the latest value.
        /// </summary>
        private volatile bool transmitting;
        private bool night, compactView;
        // Resize and drag state: the grip's edge flags (0 moves the window), where the pointer and
        // the window started, and the frozen picture shown while a resize runs.
        private int edges = -1;
        private Point pointerStart;
        private Rectangle boundsStart;
        private InteractiveResizePreview? preview;
        /// <summary>
        /// Non-null only while the maximize button has filled the working area. It holds the bounds
        /// to return to, and while it is set BeginPointer ignores drags and resizes.
        /// </summary>
        private Rectangle? restoreBounds;

        internal MainWindow() {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.Black;
            Text = title.Text;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(360, 150);
            // OnFormClosing saves settings 26 and 27 from the outer size; with no border the
            // client size equals it, so the size round-trips. MinimumSize still clamps a smaller
            // stored value.
            ClientSize = new Size(int.Parse(settings[26]), int.Parse(settings[27]));
            header.Controls.AddRange(new Control[] { title, minimize, maximize, close });
            body.Controls.AddRange(new Control[] { forwardBar, reflectedBar, ssb, analog, forwardText, reflectedText, temperatureText, strip, connectionText, operate, compactButton, nightButton, setupButton });
            Controls.AddRange(grips);
            Controls.AddRange(new Control[] { header, body, compact });
            // The header and title share the grips' handlers. Having no int Tag, they start a
            // window move, and the title needs the handlers too, or presses over it would never
            // reach the header.
            foreach (Control control in grips.Concat(new Control[] { header, title })) {
                control.MouseDown += BeginPointer; control.MouseMove += MovePointer; control.MouseUp += EndPointer;
            }
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            // Maximize fills the screen's working area, which a borderless window's own Maximized
            // state would not respect; the bounds before it are kept for restore.
            maximize.Click += delegate {
                if (restoreBounds == null) { restoreBounds = Bounds; Bounds = Screen.FromControl(this).WorkingArea; } else { Bounds = restoreBounds.Value; restoreBounds = null; }
                maximize.Restore = restoreBounds != null;
            };
            close.Click += delegate { Close(); };
            forwardBar.ThemeIndex = reflectedBar.ThemeIndex = int.Parse(settings[20]);
            analog.ThemeIndex = int.Parse(settings[19]);
            ssb.HistorySeconds = int.Parse(settings[24]);
            // Both bars always share one theme: clicking either increments its own index, copies
            // it to the other and stores it in setting 20.
            forwardBar.Click += delegate { reflectedBar.ThemeIndex = ++forwardBar.ThemeIndex; SaveSetting(20, forwardBar.ThemeIndex); };
            reflectedBar.Click += delegate { forwardBar.ThemeIndex = ++reflectedBar.ThemeIndex; SaveSetting(20, reflectedBar.ThemeIndex); };
            analog.Click += delegate { analog.ThemeIndex++; SaveSetting(19, analog.ThemeIndex); };
            ssb.HistoryChanged += delegate { SaveSetting(24, ssb.HistorySeconds); };
            operate.Click += async delegate { await SendCommand(); };
            compactButton.Click += delegate { ShowCompact(true); };
            compact.ExpandButton.Click += delegate { ShowCompact(false); };
            nightButton.Click += delegate { SetNight(!night); };
            setupButton.Click += delegate { OpenSetup(); };
            compact.SetupButton.Click += delegate { OpenSetup(); };
            timer.Tick += delegate { Tick(); };
            WindowChrome.ApplyNativeColorsWhenShown(this, true);
            ShowStyle();
            SetNight(false);
            // The timer and USB start only once the window is shown, because OnUiThread drops work
            // until the window handle exists and the USB callbacks depend on it.
            Shown += delegate { timer.Start(); StartUsb(); };
        }

        private static Image Art(string name) { return new Bitmap(typeof(MainWindow).Assembly.GetManifestResourceStream(name)); }
        private static AlignedIndicatorLabel Reading(string name) { return new AlignedIndicatorLabel { Name = name, Font = new Font("Arial", 15f, FontStyle.Bold | FontStyle.Italic) }; }
        private static CommandButton Command(string name, string text) { return new CommandButton { Name = name, Text = text, Font = new Font("Arial", 9f, FontStyle.Bold) }; }

        private void SaveSetting(int index, int value) { settings[index] = value.ToString(CultureInfo.InvariantCulture); AppSettings.Write(settings); }

        /// <summary>
        /// Setting 18 chooses BARS, ANALOG or SSB; any other value hides all three meters but still
        /// shows the readings. SSB hides the reading labels because the monitor gets the
        /// temperature through its own properties in UpdateReadings.
        /// </summary>
        private void ShowStyle() {
            string style = settings[18];
            forwardBar.Visible = reflectedBar.Visible = style == "BARS";
            analog.Visible = style == "ANALOG";
            ssb.Visible = style == "SSB";
            forwardText.Visible = reflectedText.Visible = temperatureText.Visible = style != "SSB";
            LayoutBody();
        }

        private void ShowCompact(bool show) { compactView = compact.Visible = show; body.Visible = !show; }

        private void SetNight(bool value) {
            night = value;
            forwardBar.NightMode = reflectedBar.NightMode = analog.NightMode = ssb.NightMode = strip.NightMode = title.NightMode = value;
            operate.NightMode = compactButton.NightMode = nightButton.NightMode = setupButton.NightMode = value;
            strip.ForeColor = connectionText.ForeColor = DisplayPalette.Caption(value);
            forwardText.ForeColor = reflectedText.ForeColor = DisplayPalette.Reading(value);
            temperatureText.ForeColor = DisplayPalette.Temperature(value);
            title.Invalidate();
            UpdateReadings();
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // Example: a 400 by 300 client gives the top strip (6,0,388,6), the left strip
            // (0,6,6,288), the bottom-right corner (394,294,6,6), the header (6,6,388,34) and the
            // body and compact view (6,40,388,254).
            int width = ClientSize.Width, height = ClientSize.Height;
            Rectangle[] places = { new Rectangle(Grip, 0, width - 2 * Grip, Grip), new Rectangle(Grip, height - Grip, width - 2 * Grip, Grip),
                new Rectangle(0, Grip, Grip, height - 2 * Grip), new Rectangle(width - Grip, Grip, Grip, height - 2 * Grip),
                new Rectangle(0, 0, Grip, Grip), new Rectangle(width - Grip, 0, Grip, Grip), new Rectangle(0, height - Grip, Grip, Grip), new Rectangle(width - Grip, height - Grip, Grip, Grip) };
            for (int i = 0; i < grips.Length; i++) grips[i].Bounds = places[i];
            header.Bounds = new Rectangle(Grip, Grip, width - 2 * Grip, HeaderHeight);
            close.Location = new Point(header.Width - 40, 0); maximize.Location = new Point(header.Width - 80, 0); minimize.Location = new Point(header.Width - 120, 0);
            title.Bounds = new Rectangle(8, 0, Math.Max(1, header.Width - 136), HeaderHeight);
            body.Bounds = compact.Bounds = new Rectangle(Grip, Grip + HeaderHeight, width - 2 * Grip, Math.Max(1, height - 2 * Grip - HeaderHeight));
            if (preview != null) preview.Bounds = body.Bounds;
            LayoutBody();
        }

        // Full view: the meter with its readings beside it, the strip below, and the connection
        // text with the command buttons at the bottom.
        private void LayoutBody() {
            // bottom is the top of the 36-pixel button row, and the strip above it is at least 22
            // pixels tall or a ninth of the height. Example: a 600 by 254 body gives bottom 218, a
            // strip height of 28 and stripTop 186.
            int width = body.Width, height = body.Height, bottom = height - 36, stripTop = bottom - Math.Max(22, height / 9) - 4;
            int x = width - 8;
            // Buttons are laid out right to left, so SETUP ends up rightmost and OPERATE leftmost,
            // and each slot gives up 6 pixels as a gap. With width 600 they start at x 502, 412,
            // 322 and 212, leaving the connection text 200 pixels.
            foreach (CommandButton button in new[] { setupButton, nightButton, compactButton, operate }) { int w = button == operate ? 110 : 90; x -= w; button.Bounds = new Rectangle(x, bottom + 3, w - 6, 30); }
            connectionText.Bounds = new Rectangle(8, bottom + 3, Math.Max(1, x - 12), 30);
            strip.Bounds = new Rectangle(8, stripTop, Math.Max(1, width - 16), bottom - stripTop - 2);
            Rectangle meter = new Rectangle(8, 8, Math.Max(1, width - 16), Math.Max(1, stripTop - 14));
            ssb.Bounds = meter;
            // column is the right-hand reading column, at most 260 pixels or a third of the meter
            // width, and none for SSB; row is a third of the meter height, one per reading. Each
            // bar fills the middle three fifths of its row: a meter 172 high gives row 57, so the
            // forward bar starts 11 pixels down and is 34 high.
            int column = settings[18] == "SSB" ? 0 : Math.Min(260, meter.Width / 3), row = meter.Height / 3;
            Rectangle left = new Rectangle(meter.X, meter.Y, Math.Max(1, meter.Width - column - 8), meter.Height);
            analog.Bounds = left;
            forwardBar.Bounds = new Rectangle(left.X, left.Y + row / 5, left.Width, Math.Max(1, row * 3 / 5));
            reflectedBar.Bounds = new Rectangle(left.X, left.Y + row + row / 5, left.Width, Math.Max(1, row * 3 / 5));
            forwardText.Bounds = new Rectangle(meter.Right - column, meter.Y, column, row);
            reflectedText.Bounds = new Rectangle(meter.Right - column, meter.Y + row, column, row);
            temperatureText.Bounds = new Rectangle(meter.Right - column, meter.Y + 2 * row, column, row);
        }

        private void BeginPointer(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left || restoreBounds != null) return;
            Control grip = (Control)sender;
            edges = grip.Tag is int flags ? flags : 0;
            pointerStart = Cursor.Position; boundsStart = Bounds;
            // BeginDrag hands the move to Windows; where it cannot, the pointer moves drive it.
            if (edges == 0) { WindowChrome.BeginDrag(this); return; }
            // For a resize, the visible content is drawn once into a bitmap, shown over the same
            // bounds, and hidden until EndPointer brings it back; OnResize keeps the picture on
            // the body's bounds meanwhile.
            Control content = compactView ? (Control)compact : body;
            Bitmap frame = new Bitmap(Math.Max(1, content.Width), Math.Max(1, content.Height));
            content.DrawToBitmap(frame, new Rectangle(Point.Empty, frame.Size));
            preview = new InteractiveResizePreview(frame) { Dock = DockStyle.None, Bounds = content.Bounds };
            Controls.Add(preview); preview.BringToFront(); content.Visible = false;
        }

        private void MovePointer(object sender, MouseEventArgs e) {
            if (edges < 0 || e.Button != MouseButtons.Left) return;
            // Screen coordinates rather than e.Location, because the grip under the pointer moves
            // with the window while it resizes.
            int dx = Cursor.Position.X - pointerStart.X, dy = Cursor.Position.Y - pointerStart.Y;
            Rectangle next = boundsStart;
            if (edges == 0) next.Offset(dx, dy);
            // Left and top edges keep the opposite side fixed. With X 100, width 500 and the left
            // edge dragged 300 pixels right, the width is clamped to 360 and X becomes 600 - 360 =
            // 240, so the right side stays at 600.
            if ((edges & 1) != 0) { next.Width = Math.Max(MinimumSize.Width, boundsStart.Width - dx); next.X = boundsStart.Right - next.Width; }
            if ((edges & 2) != 0) next.Width = Math.Max(MinimumSize.Width, boundsStart.Width + dx);
            if ((edges & 4) != 0) { next.Height = Math.Max(MinimumSize.Height, boundsStart.Height - dy); next.Y = boundsStart.Bottom - next.Height; }
            if ((edges & 8) != 0) next.Height = Math.Max(MinimumSize.Height, boundsStart.Height + dy);
            Bounds = next;
        }

        private void EndPointer(object sender, MouseEventArgs e) {
            // Runs on any release, including after a move. Only a resize has a preview to dispose,
            // and ShowCompact then makes the hidden view visible again.
            edges = -1;
            if (preview == null) return;
            preview.Dispose(); preview = null;
            ShowCompact(compactView);
        }

        // Runs on the port's thread: whole lines go to the UI thread, the rest waits for more.
        private void Received(string chunk) {
            string[] lines;
            // The lock keeps overlapping chunk callbacks from interleaving in pending. Example:
            // pending "ab" plus chunk "c\nde" gives the single line "abc" and leaves "de" waiting;
            // with no "\n" yet, everything stays buffered.
            lock (pending) {
                pending.Append(chunk);
                string text = pending.ToString();
                int end = text.LastIndexOf('\n');
                if (end < 0) return;
                pending.Remove(0, end + 1);
                lines = text.Substring(0, end).Split('\n');
            }
            // BeginInvoke does not wait, so the port thread never blocks on the UI; the trailing
            // "\r" of CRLF endings is removed here.
            OnUiThread(delegate { foreach (string line in lines) HandleLine(line.TrimEnd('\r')); });
        }

        /// <summary>
        /// Work is dropped before the handle exists or after disposal; catching
        /// InvalidOperationException covers a handle destroyed between the check and the call.
        /// </summary>
        private void OnUiThread(Action action) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); } catch (InvalidOperationException) { } }

        // One telemetry line from USB or from the relay; a host also hands it on to the relay.
        internal void HandleLine(string line) {
            TelemetryFrame frame;
            if (!TelemetryFrame.TryParse(line, out frame)) return;
            // Only lines that parse are relayed, and they go on unchanged before local use.
            if (mode == "host" && remote != null && remote.Connected) remote.Queue(new { type = "telemetry", line });
            double now = clock.Elapsed.TotalSeconds;
            if (frame.IsPower) {
                forward = frame.Values[0]; reflected = frame.Values[1]; powerAt = now;
                forwardHeld = forwardPeak.Sample(forward, now); reflectedHeld = reflectedPeak.Sample(reflected, now);
                // Values[2] is divided by ten before averaging, so a raw 123 becomes 12.3 A.
                amperes = drain.Sample(frame.Values[2] / 10.0, now);
            } else { status = frame.Values; statusAt = now; transmitting = status[6] == 1; }
            UpdateReadings();
        }

        private void Tick() {
            double now = clock.Elapsed.TotalSeconds;
            bool fresh = now - powerAt <= 1;
            ssb.Advance(now, fresh ? forward : 0, fresh ? reflected : 0, fresh, Watts(forwardHeld), Watts(reflectedHeld), false, ssb.Visible);
            // While the relay link is up, a ping is queued at most once every ten seconds of the
            // window clock.
            if (remote != null && remote.Connected && now - pingAt >= 10) { pingAt = now; remote.Queue(new { type = "ping" }); }
            UpdateReadings();
        }

        private static string Watts(double value) { return value.ToString("0", CultureInfo.InvariantCulture); }

        // Readings older than a second show "--", and a status older than that NO DATA.
        private void UpdateReadings() {
            double now = clock.Elapsed.TotalSeconds;
            bool fresh = now - powerAt <= 1, live = status != null && now - statusAt <= 1;
            string forwardShown = fresh ? Watts(forwardHeld) : "--", reflectedShown = fresh ? Watts(reflectedHeld) : "--";
            // SWR is taken from the instantaneous powers: 100 W forward and 4 W reflected give a
            // ratio of 0.2 and an SWR of 1.2/0.8 = 1.50. It is shown only when 0 < reflected <
            // forward, which keeps the ratio below 1 and the denominator positive.
            double ratio = Math.Sqrt(reflected / Math.Max(1, forward));
            string swr = fresh && reflected > 0 && reflected < forward ? ((1 + ratio) / (1 - ratio)).ToString("0.00", CultureInfo.InvariantCulture) : "--";
            string unit = settings[10];
            // The status temperature is Celsius and is converted when setting 10 is F: 25 gives
            // 25*9/5.0 + 32 = 77.
            string temperature = live ? (unit == "F" ? status![0] * 9 / 5.0 + 32 : status![0]).ToString("0", CultureInfo.InvariantCulture) : "--";
            bool fault = live && status![7] == 1, sending = live && status![6] == 1;
            string state = !live ? "NO DATA" : fault ? "FAULT" : sending ? "TRANSMIT" : status![5] == 1 ? "OPERATE" : "STANDBY";
            // Levels are fractions of full scale, 1650 W forward and 125 W reflected, so 825 W
            // forward gives 0.5. The raw values are passed even when stale, and the fresh flag
            // tells the meters so.
            forwardBar.SetLevel(forward / 1650, forwardHeld / 1650, fresh);
            reflectedBar.SetLevel(reflected / 125, reflectedHeld / 125, fresh);
            analog.SetLevel(forward / 1650, forwardHeld / 1650, fresh);
            forwardText.Text = "FWD " + forwardShown + " W";
            reflectedText.Text = "REF " + reflectedShown + " W";
            string temperatureShown = "TEMP " + temperature + " °" + unit;
            temperatureText.Text = temperatureShown;
            ssb.Temperature = temperature; ssb.TemperatureUnit = "°" + unit;
            strip.Text = "SWR " + swr + " | DRAIN " + (fresh ? amperes.ToString("0.0", CultureInfo.InvariantCulture) : "--") + "A | " + state;
            connectionText.Text = connection;
            // The button offers the opposite of the reported state, and SendCommand reads this
            // text to choose its command.
            operate.Text = live && status![5] == 1 ? "STANDBY" : "OPERATE";
            compact.SetData(forwardShown, reflectedShown, temperatureShown, state, connection, night, sending, fault, now);
        }

        private void ShowConnection(string text) { connection = text; UpdateReadings(); }

        // Port = setting 0, or the first port found when it is empty; baud = setting 1.
        private async void StartUsb() {
            string name = settings[0].Length > 0 ? settings[0] : SerialPort.GetPortNames().FirstOrDefault();
            if (string.IsNullOrEmpty(name)) { ShowConnection("Disconnected"); return; }
            UsbSession? session = null;
            try {
                // The error callback captures session and UsbFailed compares it with usb, so
                // failures from a replaced or stopped session are only recorded.
                session = new UsbSession(new SystemUsbPort(name, int.Parse(settings[1])), Received, error => OnUiThread(delegate { UsbFailed(session, error); }));
                usb = session;
                ShowConnection("Connecting to " + name + "...");
                await session.ConnectAsync();
                // A StopUsb or StartUsb during the connect changes usb, and then this text is left
                // alone. A cancelled connect ends quietly.
                if (usb == session) ShowConnection("USB " + name + " at " + settings[1] + " baud");
            } catch (OperationCanceledException) {
            } catch (Exception error) when (UsbSession.IsPortError(error)) { UsbFailed(session, error); }
        }

        private void UsbFailed(UsbSession session, Exception error) {
            AppDiagnostics.Record("USB", error);
            if (usb != session) return;
            ShowConnection("USB error: " + error.Message);
            StopUsb();
        }

        /// <summary>
        /// usb is cleared at once so late callbacks from the old session fail the identity checks.
        /// The stop task is returned for callers that wait on it, such as ApplySettings and
        /// closing.
        /// </summary>
        private Task StopUsb() { Task stopped = usb == null ? Task.CompletedTask : usb.StopAsync(); usb = null; return stopped; }

        // OPERATE when the amplifier is in STANDBY, STANDBY otherwise; in remote mode through the relay.
        private async Task SendCommand() {
            // The button reading STANDBY sends 20; any other text sends 21.
            string command = operate.Text == "STANDBY" ? "20\n" : "21\n";
            if (mode == "remote") {
                RemoteCommandResult result = remote == null ? new RemoteCommandResult(false, "Remote station connection is not active.") : await remote.Command(command);
                if (!result.Ok) ShowConnection(result.Error);
                return;
            }
            UsbSession? session = usb;
            // The transmitting test is passed as a guard rather than checked here; a false result
            // covers both a refusal and an unconnected session.
            if (session == null || !await session.SendAsync(command, () => !transmitting)) ShowConnection("Command refused: the amplifier is transmitting or USB is not connected.");
        }

        private void OpenSetup() { using (SetupDialog dialog = new SetupDialog(this)) dialog.ShowDialog(this); }

        // Setup's saved and validated settings; USB reconnects when its port or baud changed.
        internal async Task ApplySettings(string[] next) {
            // Compared before settings is replaced. In remote mode USB stays stopped whatever
            // changed.
            bool reconnect = next[0] != settings[0] || next[1] != settings[1];
            settings = next;
            ShowStyle();
            UpdateReadings();
            if (reconnect && mode != "remote") { await StopUsb(); StartUsb(); }
        }

        // RemoteAccessDialog's result: USB Only, Share (host) or Connect (remote).
        internal async Task ApplyRemote(RemoteOptions options, RemoteLogin login) {
            // The old client is dropped first so its Lost no longer matches remote.
            if (remote != null) DropRemote(remote);
            mode = options.Mode;
            // Remote mode takes telemetry from the relay, so USB stops; local and host keep it
            // running or start it.
            if (mode == "remote") await StopUsb(); else if (usb == null) StartUsb();
            if (mode == "local") return;
            RemoteClient client = new RemoteClient();
            remote = client;
            client.Message += data => OnUiThread(delegate { RemoteMessage(client, data); });
            client.Lost += error => OnUiThread(delegate { RemoteLost(client, error); });
            ShowConnection("Connecting to the relay...");
            try {
                await client.Connect(options, login);
                // A connect failure goes through RemoteLost, which drops the client and shows the
                // error.
                if (remote == client) ShowConnection(mode == "host" ? "Sharing this amplifier through the relay" : "Connected to the shared amplifier");
            } catch (Exception error) { RemoteLost(client, error.Message); }
        }

        private void RemoteLost(RemoteClient client, string error) {
            if (remote != client) return;
            DropRemote(client);
            ShowConnection("Relay link lost: " + error);
        }

        // Cleared first, so the Lost that Dispose raises finds the client already gone.
        private void DropRemote(RemoteClient client) { remote = null; client.Dispose(); }

        private async void RemoteMessage(RemoteClient client, Dictionary<string, object> data) {
            string type = RemoteJson.Text(data, "type");
            if (mode == "remote" && type == "telemetry") HandleLine(RemoteJson.Text(data, "line"));
            if (mode != "host" || type != "command") return;
            // A relayed command runs only before it expires and while the amplifier is not
            // transmitting; the ack names the session that sent it.
            long expires = RemoteJson.Number(data, "expires");
            UsbSession? session = usb;
            // expires is compared with client.ServerNow, so both count on the relay's clock. Both
            // tests sit in the guard given to SendAsync.
            bool ok = session != null && await session.SendAsync(RemoteJson.Text(data, "command"), () => !transmitting && client.ServerNow <= expires);
            string error = ok ? "" : client.ServerNow > expires ? "The command expired before it reached the amplifier." : "The amplifier refused the command: it is transmitting or USB is not connected.";
            // id and session are copied back so the relay can return the ack to the sender; error
            // is empty on success.
            client.Queue(new { type = "ack", id = RemoteJson.Text(data, "id"), ok, error, session = RemoteJson.Text(data, "session") });
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            base.OnFormClosing(e);
            timer.Stop();
            // A window maximized by the button saves its stored bounds, a minimized or
            // Windows-maximized form saves RestoreBounds, and otherwise the current bounds are
            // saved.
            Size size = (restoreBounds ?? (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds)).Size;
            settings[26] = size.Width.ToString(CultureInfo.InvariantCulture); settings[27] = size.Height.ToString(CultureInfo.InvariantCulture);
            AppSettings.Write(settings);
            if (remote != null) DropRemote(remote);
            // Waits at most two seconds for the port to stop, then closing continues.
            StopUsb().Wait(2000);
        }
    }
}
