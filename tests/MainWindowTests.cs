/*
 * Drives the real main window in-process. Each test seeds the settings file, opens a MainWindow
 * through Open, and feeds it telemetry lines or clicks. It then reads back control text, private
 * fields of the compact view, and the saved settings. Protected event handlers are invoked by
 * reflection through Raise, so drags and paints run without real mouse input. The cursor itself is
 * still moved for real, because the drag code reads Cursor.Position rather than the event
 * coordinates. Strip and Connection read the two status texts that RemoteTests also polls.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace JalneNo.Tests {
    public class MainWindowTests {
        /// <summary>
        /// Shared with RemoteTests. The window is returned after waiting up to 2000 ms for it to
        /// become visible, so later lookups find its controls created.
        /// </summary>
        internal static MainWindow Open() {
            Ui.Begin();
            MainWindow window = new MainWindow();
            window.Show();
            Ui.Pump(() => window.Visible, 2000);
            return window;
        }

        internal static string Strip(MainWindow window) { return Ui.Find<TelemetryStrip>(window).Text; }
        internal static string Connection(MainWindow window) { return Ui.Named<Label>(window, "connection").Text; }
        /// <summary>
        /// Looks up the handler by name among non-public instance methods, which includes protected
        /// ones inherited from Control, and calls it with the given arguments. A misspelled name
        /// ends in a NullReferenceException at the null-forgiving call.
        /// </summary>
        static void Raise(Control control, string handler, EventArgs e) { control.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { e }); }

        [Fact]
        public void WindowStartsAtTheSavedSizeResizesWithAPreviewAndSavesItsSize() {
            // Index 26 holds the width and index 27 the height, as the size check and the final
            // read of the file show.
            Files.WriteSettings((26, "700"), (27, "260"));
            using (MainWindow window = Open()) {
                Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
                Assert.Equal(new Size(700, 260), window.Size);
                Assert.Equal(new RemoteOptions().StationName, Ui.Find<GradientTitleLabel>(window).Text);
                WindowCaptionButton maximize = Ui.Find<WindowCaptionButton>(window, button => button.AccessibleName == "Maximize");
                maximize.PerformClick();
                // Maximizing fills the working area of the screen the window is on. The same
                // button then reports Restore, and a second click brings back 700 by 260.
                Assert.Equal(Screen.FromControl(window).WorkingArea, window.Bounds);
                Assert.True(maximize.Restore);
                maximize.PerformClick();
                Assert.Equal(new Size(700, 260), window.Size);

                // The edge panel tagged 10 is the one whose drag grows both width and height. The
                // mouse arguments carry 0,0 because the resize reads the real cursor, so the
                // cursor is moved by 60,40 and the window ends at 760 by 300.
                Panel corner = Ui.Find<Panel>(window, panel => panel.Tag is int edges && edges == 10);
                Point start = Cursor.Position;
                Raise(corner, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                // The preview exists only during the drag: after mouse up it is taken out of the
                // control tree, not just hidden.
                Assert.True(Ui.Find<InteractiveResizePreview>(window).Visible);
                Cursor.Position = new Point(start.X + 60, start.Y + 40);
                // Waits until the move shows through Cursor.Position, since the move handler
                // samples it.
                Ui.Pump(() => Cursor.Position != start, 1000);
                Raise(corner, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
                Raise(corner, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.Equal(new Size(760, 300), window.Size);
                Assert.Empty(Ui.All(window).OfType<InteractiveResizePreview>());

                // Putting the cursor back at the start drags the title by −60,−40, so the location
                // shifts by that much while the size stays.
                Point location = window.Location;
                GradientTitleLabel title = Ui.Find<GradientTitleLabel>(window);
                Raise(title, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Cursor.Position = start;
                Ui.Pump(() => Cursor.Position == start, 1000);
                Raise(title, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
                Raise(title, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.Equal(new Point(location.X - 60, location.Y - 40), window.Location);
                window.Close();
            }
            // Read after the window has been closed and disposed: the dragged size of 760 by 300
            // is what is stored at indices 26 and 27.
            Assert.Equal(new[] { "760", "300" }, AppSettings.Read().Skip(26).Take(2));
        }

        [Fact]
        public void TitleDrawsNothingWhereItsMarginsLeaveNoRoom() {
            // Each size leaves no room inside the title's margins: one is too narrow and two are
            // too short. A new Bitmap starts fully transparent, so any drawing at all would leave
            // a pixel with nonzero alpha.
            foreach (Size size in new[] { new Size(4, 30), new Size(200, 5), new Size(200, 4) })
                using (GradientTitleLabel title = new GradientTitleLabel { Text = "DL5XYZ", Font = new Font("Arial", 18f, FontStyle.Bold), Size = size })
                using (Bitmap bitmap = new Bitmap(size.Width, size.Height))
                using (Graphics g = Graphics.FromImage(bitmap)) {
                    Raise(title, "OnPaint", new PaintEventArgs(g, new Rectangle(Point.Empty, size)));
                    Assert.True(Enumerable.Range(0, size.Width * size.Height).All(i => bitmap.GetPixel(i % size.Width, i / size.Width).A == 0), size.ToString());
                }
        }

        [Fact]
        public void TelemetryLinesReachTheFullAndCompactViews() {
            // Index 10 set to F makes temperatures show in Fahrenheit.
            Files.WriteSettings((10, "F"));
            using (MainWindow window = Open()) {
                CompactDisplay compact = Ui.Find<CompactDisplay>(window);
                // The same three-field line is sent twice, 300 ms apart, so the averaged drain
                // current has time to move. The repeat shows that a trailing carriage return is
                // accepted, and the non-telemetry line afterwards leaves every reading as it was.
                window.HandleLine("1200,30,245");
                Ui.Wait(300);
                window.HandleLine("1200,30,245\r");
                // A nine-field line carries temperature and state, and it does not overwrite the
                // power taken from the three-field line. Its 45 °C shows as 45 × 9 / 5 + 32 = 113
                // °F. The sixth, seventh and eighth fields act as the operate, transmit and fault
                // flags, as the later lines show.
                window.HandleLine("45,0,3,0,0,1,1,0,0");
                window.HandleLine("not telemetry");
                Assert.Equal("FWD 1200 W", Ui.Named<AlignedIndicatorLabel>(window, "forward").Text);
                Assert.Equal("REF 30 W", Ui.Named<AlignedIndicatorLabel>(window, "reflected").Text);
                Assert.Equal("TEMP 113 °F", Ui.Named<AlignedIndicatorLabel>(window, "temperature").Text);
                string[] strip = Strip(window).Split('|');
                // From 1200 W forward and 30 W reflected: ρ = √(30/1200) ≈ 0.158, and SWR = (1 +
                // ρ) / (1 − ρ) ≈ 1.38.
                Assert.Equal("SWR 1.38", strip[0].Trim());
                // The middle segment reads like "DRAIN 9.6A": Substring(6) drops "DRAIN " and
                // TrimEnd removes the unit. Only a range is asserted because the value is an
                // average that has not settled.
                double drain = double.Parse(strip[1].Trim().Substring(6).TrimEnd('A'), CultureInfo.InvariantCulture);
                Assert.InRange(drain, 5, 24.5);
                Assert.Equal("TRANSMIT", strip[2].Trim());
                // Ui.Field reads the compact view's private fields by name. Warning stays false
                // until the fault flag is set.
                Assert.Equal(new object[] { "1200", "30", "TEMP 113 °F", "TRANSMIT", true, false },
                    new[] { "forward", "reflected", "temperature", "status", "transmitting", "warning" }.Select(name => Ui.Field(compact, name)));
                // Setting the fault flag gives FAULT and turns the warning on. Clearing transmit
                // then gives OPERATE, and clearing operate as well gives STANDBY.
                window.HandleLine("45,0,3,0,0,1,1,1,0");
                Assert.Equal("FAULT", Ui.Field(compact, "status"));
                Assert.True((bool)Ui.Field(compact, "warning"));
                window.HandleLine("45,0,3,0,0,1,0,0,0");
                Assert.EndsWith("| OPERATE", Strip(window));
                window.HandleLine("45,0,3,0,0,0,0,0,0");
                Assert.EndsWith("| STANDBY", Strip(window));
                // A zero frame makes SWR undefined at once. Within three seconds the strip and
                // every compact field fall back to dashes and NO DATA.
                window.HandleLine("0,0,0");
                Assert.StartsWith("SWR -- | DRAIN", Strip(window));
                Assert.True(Ui.Pump(() => Strip(window) == "SWR -- | DRAIN --A | NO DATA", 3000));
                Assert.Equal(new object[] { "--", "--", "TEMP -- °F", "NO DATA" },
                    new[] { "forward", "reflected", "temperature", "status" }.Select(name => Ui.Field(compact, name)));
            }
        }

        [Fact]
        public void ThemeClicksAndHistoryChoiceAreSaved() {
            Files.WriteSettings();
            using (MainWindow window = Open()) {
                PowerBarMeter bar = Ui.Find<PowerBarMeter>(window);
                // One click on any bar meter moves every PowerBarMeter to theme 1. That change,
                // the analog meter's Space key and the history length are each written at once, to
                // indices 20, 19 and 24, and are read without closing the window.
                Raise(bar, "OnClick", EventArgs.Empty);
                Assert.Equal(1, bar.ThemeIndex);
                Assert.True(Ui.All(window).OfType<PowerBarMeter>().All(meter => meter.ThemeIndex == 1));
                Raise(Ui.Find<AnalogPowerMeter>(window), "OnKeyDown", new KeyEventArgs(Keys.Space));
                Ui.Find<SsbMonitor>(window).HistorySeconds = 12;
                Assert.Equal(new[] { "1", "1", "12" }, new[] { 20, 19, 24 }.Select(index => AppSettings.Read()[index]));
            }
        }

        [Theory]
        [InlineData("BARS")]
        [InlineData("SSB")]
        [InlineData("ANALOG")]
        public void EachMeterStyleShowsItsMeter(string style) {
            // Index 18 picks the meter style. The forward label is hidden only while the SSB
            // monitor is shown.
            Files.WriteSettings((18, style));
            using (MainWindow window = Open()) {
                Assert.Equal(new[] { style == "BARS", style == "SSB", style == "ANALOG", style != "SSB" }, new[] {
                    Ui.Find<PowerBarMeter>(window).Visible, Ui.Find<SsbMonitor>(window).Visible, Ui.Find<AnalogPowerMeter>(window).Visible, Ui.Named<AlignedIndicatorLabel>(window, "forward").Visible });
            }
        }

        [Fact]
        public void CompactViewAndNightModeSwitchEveryDisplay() {
            Files.WriteSettings();
            using (MainWindow window = Open()) {
                CompactDisplay compact = Ui.Find<CompactDisplay>(window);
                // The compact button shows the compact view and its expand button hides it again.
                // Night mode then reaches every meter, the strip, the title and the compact view's
                // setup button.
                Ui.Named<CommandButton>(window, "compact").PerformClick();
                Assert.True(compact.Visible);
                compact.ExpandButton.PerformClick();
                Assert.False(compact.Visible);
                Ui.Named<CommandButton>(window, "night").PerformClick();
                Assert.True(Ui.Find<PowerBarMeter>(window).NightMode && Ui.Find<SsbMonitor>(window).NightMode && Ui.Find<AnalogPowerMeter>(window).NightMode && Ui.Find<TelemetryStrip>(window).NightMode);
                Assert.True((bool)Ui.Field(compact, "night") && compact.SetupButton.NightMode && Ui.Find<GradientTitleLabel>(window).NightMode);
            }
        }

        [Fact]
        public void SetupSaveValidatesAndAppliesAtOnce() {
            Files.WriteSettings();
            using (MainWindow window = Open())
            using (SetupDialog setup = new SetupDialog(window)) {
                setup.Show(window);
                // The combo boxes come in tree order: the second holds the baud rate, the third
                // the meter style and the fourth the temperature unit. A baud rate of 5 fails
                // validation, so 115200 is what gets saved. The other two choices are saved and
                // take effect in the open window straight away.
                ComboBox[] boxes = Ui.All(setup).OfType<ComboBox>().ToArray();
                boxes[1].Text = "5";
                boxes[2].SelectedItem = "ANALOG";
                boxes[3].SelectedItem = "F";
                Ui.Button(setup, "Save").PerformClick();
                Assert.True(Ui.Pump(() => setup.DialogResult == DialogResult.OK));
                string[] settings = AppSettings.Read();
                Assert.Equal(new[] { "115200", "ANALOG", "F" }, new[] { settings[1], settings[18], settings[10] });
                Assert.True(Ui.Find<AnalogPowerMeter>(window).Visible);
                Assert.EndsWith("°F", Ui.Named<AlignedIndicatorLabel>(window, "temperature").Text);
            }
        }

        [Fact]
        public void OperateIsRefusedWhileTransmittingAndSentOtherwise() {
            // Amplifier is a fake device on its own port, written to index 0. Once it is open, the
            // connection label starts with USB and the strip shows STANDBY.
            using (Amplifier amplifier = new Amplifier()) {
                Files.WriteSettings((0, amplifier.Port));
                using (MainWindow window = Open()) {
                    Assert.True(Ui.Pump(() => Connection(window).StartsWith("USB") && Strip(window).EndsWith("STANDBY")));
                    // A frame with the transmit flag set makes the window refuse the operate
                    // command and say so in the connection label. Once the strip shows STANDBY
                    // again, a second click is sent and reaches OPERATE or TRANSMIT.
                    window.HandleLine("45,0,3,0,0,0,1,0,0");
                    Ui.Named<CommandButton>(window, "operate").PerformClick();
                    System.Threading.Thread.Sleep(100);
                    Assert.True(Ui.Pump(() => Connection(window).StartsWith("Command refused")));
                    Assert.True(Ui.Pump(() => Strip(window).EndsWith("STANDBY")));
                    Ui.Named<CommandButton>(window, "operate").PerformClick();
                    Assert.True(Ui.Pump(() => Strip(window).EndsWith("OPERATE") || Strip(window).EndsWith("TRANSMIT")));
                    window.Close();
                }
            }
        }
    }
}
