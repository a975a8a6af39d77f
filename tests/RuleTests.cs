/*
 * Tests the rules under the window without opening one. They cover which telemetry lines parse and
 * how settings fall back to defaults or to a backup and survive a failed write. They also cover
 * how the sample ring keeps and windows power history, and how the peak hold and current average
 * treat time. Each test works on its own objects, or on the settings file through Files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace JalneNo.Tests {
    public class TelemetryFrameTests {
        [Theory]
        [InlineData("1200,15,345", true)]
        [InlineData("45,0,3,0,0,1,1,0", true)]
        [InlineData(" 45,0,3,0,0,1,1,0,0\r", true)]
        [InlineData("-100,0,7,3,7,1,1,1,100000", true)]
        [InlineData("-101,0,7,3,7,1,1,1,0", false)]
        [InlineData("-1,15,345", false)]
        [InlineData("100001,15,345", false)]
        [InlineData("1200,15", false)]
        [InlineData("1,2,3,4", false)]
        [InlineData("45,0,8,0,0,1,1,0,0", false)]
        [InlineData("45,0,3,4,0,1,1,0,0", false)]
        [InlineData("45,0,3,0,8,1,1,0,0", false)]
        [InlineData("45,0,3,0,0,2,1,0,0", false)]
        [InlineData("45,0,3,0,0,1,2,0,0", false)]
        [InlineData("45,0,3,0,0,1,1,2,0", false)]
        [InlineData("1200,x,345", false)]
        [InlineData("   ", false)]
        public void TryParseKeepsCountsBoundsAndFieldLimits(string line, bool accepted) {
            // Accepted lines have three, eight or nine fields; outer spaces and a trailing
            // carriage return are ignored. In a nine-field line the first field spans −100 to
            // 100000, while in a three-field line it must not be negative. In the longer lines the
            // third and fifth fields go up to 7, the fourth up to 3, and the sixth to eighth are 0
            // or 1. The frame is null whenever parsing fails, and a 257-character line is always
            // refused.
            TelemetryFrame frame;
            Assert.Equal(accepted, TelemetryFrame.TryParse(line, out frame));
            Assert.Equal(accepted, frame != null);
            Assert.False(TelemetryFrame.TryParse(new string('1', 257), out frame));
        }
    }

    public class AppSettingsTests {
        [Fact]
        public void DefaultsWhenNoFileIsThere() {
            // With the file deleted, Read returns 29 default entries.
            Files.WriteSettings();
            File.Delete(Files.Settings);
            string[] settings = AppSettings.Read();
            Assert.Equal(29, settings.Length);
            Assert.Equal(new[] { "", "115200", "C", "BARS", "5", "788", "304" }, new[] { settings[0], settings[1], settings[10], settings[18], settings[24], settings[26], settings[27] });
        }

        [Fact]
        public void EachValidatedIndexFallsBack() {
            // Each value is malformed or out of range and falls back to its default. Examples are
            // a port longer than 32 characters, a baud rate of 299, a theme index equal to
            // ThemeCount, and 31 at index 23. The second write shows values that are accepted,
            // with the port's spaces trimmed.
            Files.WriteSettings((0, new string('x', 33)), (1, "299"), (2, "x"), (3, "1.5"), (8, "maybe"), (10, "K"), (18, "DIAL"), (19, AnalogPowerMeter.ThemeCount.ToString()),
                (20, "-1"), (23, "31"), (24, "0"), (25, "0.05"), (26, "359"), (27, "10001"));
            string[] settings = AppSettings.Read();
            Assert.Equal(new[] { "", "115200", "100", "100", "False", "C", "BARS", "0", "0", "10", "5", "5", "788", "304" },
                new[] { 0, 1, 2, 3, 8, 10, 18, 19, 20, 23, 24, 25, 26, 27 }.Select(index => settings[index]));
            Files.WriteSettings((0, " COM3 "), (1, "1000000"), (25, "0.5"), (26, "10000"), (27, "150"));
            settings = AppSettings.Read();
            Assert.Equal(new[] { "COM3", "1000000", "0.5", "10000", "150" }, new[] { settings[0], settings[1], settings[25], settings[26], settings[27] });
        }

        [Theory]
        [InlineData("CASCADE", "SSB")]
        [InlineData("CW", "BARS")]
        [InlineData("ANALOG", "ANALOG")]
        public void OldMeterStylesMapToCurrentNames(string saved, string read) {
            // Older style names still found in files map to the current ones, and an unknown name
            // falls back to BARS.
            Files.WriteSettings((18, saved));
            Assert.Equal(read, AppSettings.Read()[18]);
        }

        [Fact]
        public void BackupIsReadWhenTheMainFileIsUnusable() {
            // Write keeps the previous file as .bak, so after writing 19200 the backup still holds
            // 9600. A main file with too few lines is then ignored and the backup is read instead.
            Files.WriteSettings((1, "9600"));
            AppSettings.Write(AppSettings.Read().Select((value, index) => index == 1 ? "19200" : value).ToArray());
            Assert.Equal("9600", File.ReadAllLines(Files.Settings + ".bak")[1]);
            File.WriteAllLines(Files.Settings, new[] { "too", "short" });
            Assert.Equal("9600", AppSettings.Read()[1]);
        }

        [Fact]
        public void FailedWriteKeepsTheSettingsForTheSession() {
            Files.WriteSettings();
            File.Delete(Files.Settings);
            // A directory at the settings path makes the write fail. The values are kept in memory
            // for the session, a warning is set, and no temporary file is left behind. Rewriting
            // the file clears the warning, and the stored value applies again.
            Directory.CreateDirectory(Files.Settings);
            try {
                string[] settings = AppSettings.Read();
                settings[1] = "9600";
                AppSettings.Write(settings);
                Assert.NotNull(AppSettings.SaveWarning);
                Assert.Equal("9600", AppSettings.Read()[1]);
                Assert.Empty(Directory.GetFiles(AppSettings.SettingsDirectory, "*.tmp"));
            } finally { Files.WriteSettings(); }
            Assert.Null(AppSettings.SaveWarning);
            Assert.Equal("115200", AppSettings.Read()[1]);
        }
    }

    public class HistoryTests {
        [Fact]
        public void RingOverwritesTheOldestAndSpacesSamples() {
            TransmissionHistory history = new TransmissionHistory();
            // The ring holds 2048 samples: after 2050, the two oldest are gone and the first time
            // left is 2 × 0.03. A sample only 0.01 after the last is dropped while one 0.03 after
            // it is kept. A sample earlier than the last clears the ring, leaving just that one.
            for (int i = 0; i < 2050; i++) history.Add(i * 0.03, i, 0, true);
            Assert.Equal(2048, history.Count);
            Assert.Equal(2 * 0.03, history.Window(2049 * 0.03, 100).First().Time, 6);
            history.Clear();
            history.Add(0, 1, 0, true); history.Add(0.01, 1, 0, true); history.Add(0.03, 1, 0, true);
            Assert.Equal(2, history.Count);
            history.Add(0.02, 1, 0, true);
            Assert.Equal(1, history.Count);
        }

        [Fact]
        public void WindowKeepsOneLeadInSample() {
            TransmissionHistory history = new TransmissionHistory();
            foreach (double time in new[] { 0.0, 1, 2, 3, 4 }) history.Add(time, time, 0, true);
            // Window(3, 1.5) covers 1.5 to 3, which gives 2 and 3, and adds the last sample before
            // the start, 1.
            Assert.Equal(new[] { 1.0, 2, 3 }, history.Window(3, 1.5).Select(sample => sample.Time));
        }

        [Fact]
        public void StatisticsClipsTheRangeAndSkipsGaps() {
            PowerSample[] samples = { new PowerSample { Time = 0, Forward = 100, Valid = true }, new PowerSample { Time = 0.1, Forward = 200, Valid = true } };
            double peak, average;
            // Clipping to 0.05–0.1 interpolates 150 at 0.05, so the average over the clipped span
            // is (150 + 200) / 2 = 175 and the peak is 200. Samples 0.3 apart count as a gap, and
            // an invalid sample also makes the result false.
            Assert.True(TransmissionHistory.Statistics(samples, 0.05, 0.1, out peak, out average));
            Assert.Equal(175, average, 6);
            Assert.Equal(200, peak, 6);
            samples[1].Time = 0.3;
            Assert.False(TransmissionHistory.Statistics(samples, 0, 0.3, out peak, out average));
            samples[1].Time = 0.1; samples[1].Valid = false;
            Assert.False(TransmissionHistory.Statistics(samples, 0, 0.1, out peak, out average));
        }
    }

    public class ReadoutTests {
        [Fact]
        public void PeakHoldsForOneAndAHalfSeconds() {
            PeakReadout peak = new PeakReadout();
            // A peak holds for 1.5 s from when it was set. The 90 set at 11.2 still shows at 12.6
            // and gives way to the live 20 at 12.7. A negative input reads as 0.
            Assert.Equal(80, peak.Sample(80, 10));
            Assert.Equal(80, peak.Sample(50, 11));
            Assert.Equal(90, peak.Sample(90, 11.2));
            Assert.Equal(90, peak.Sample(20, 12.6));
            Assert.Equal(20, peak.Sample(20, 12.7));
            Assert.Equal(0, peak.Sample(-5, 14.5));
        }

        [Fact]
        public void CurrentAveragesOverItsTimeConstant() {
            CurrentAverage average = new CurrentAverage();
            // The first sample gives 0. The next, 0.6 s later, applies the previous input of 10
            // over that interval with a 0.6 s time constant, giving 10(1 − e⁻¹). A sample earlier
            // in time leaves the average unchanged.
            Assert.Equal(0, average.Sample(10, 5));
            Assert.Equal(10 * (1 - Math.Exp(-1)), average.Sample(0, 5.6), 6);
            double held = average.Sample(0, 4);
            Assert.Equal(10 * (1 - Math.Exp(-1)), held, 6);
        }
    }
}
