/*
 * Loads and saves a positional list of string settings, one value per line, in a text file under
 * the local application-data folder, or under the temp folder when that folder is unavailable.
 * Read overlays saved lines on a default array, trying the main file, then its .bak, then a
 * save.txt beside the executable. It then resets entries that fail their type or range checks.
 * Write replaces the file through a temporary file and keeps the previous copy as .bak. If the
 * file system refuses, Write holds the values in memory for the session and sets SaveWarning
 * instead. Both operations run under one lock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;

namespace JalneNo {
    internal static class AppSettings {
        /// <summary>
        /// Each position is one setting, at indexes 0 to 28, and the checks in ReadCore refer to
        /// them by index. These values also serve as the fallbacks for invalid entries.
        /// </summary>
        static readonly string[] defaults = { "", "115200", "100", "100", "USB",
            "192.168.0.55", "5005", "5010", "False", "False", "C", "1", "False", "600", "42", "0",
            "1,1,1,1,1,1,1,1", "True", "BARS", "0", "0", "False", "False", "10", "5", "5", "788", "304", "False" };
        static readonly string path = ResolvePath();
        static readonly object gate = new object();
        static string[] sessionSettings;
        static string sessionPath;
        public static string SaveWarning { get; private set; }
        public static string SettingsDirectory { get { return Path.GetDirectoryName(path); } }
        static string ResolvePath() {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            return Path.Combine(root, "MercuryLUXPC", "save.txt");
        }
        public static string[] Read() { lock (gate) { return ReadCore(); } }
        static string[] ReadCore() {
            // A session copy exists only after a failed Write. It is returned as a clone so
            // callers cannot alter the held values.
            if (sessionSettings != null && sessionPath == path) return (string[])sessionSettings.Clone();
            string[] settings = (string[])defaults.Clone();
            string[] saved;
            if (TryRead(path, out saved) || TryRead(path + ".bak", out saved) ||
                TryRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "save.txt"), out saved)) {
                // A longer file extends the array, while a shorter one keeps the default tail. For
                // example, a file with 20 lines leaves indexes 20 to 28 at their defaults. TryRead
                // guarantees at least 18 lines.
                if (saved.Length > settings.Length) Array.Resize(ref settings, saved.Length);
                Array.Copy(saved, settings, saved.Length);
            }
            int number;
            // Indexes 1 to 3 must be integers, and index 1 must also lie between 300 and
            // 1,000,000. For example, "50" at index 1 reverts to "115200".
            foreach (int index in new[] { 1, 2, 3 })
                if (!int.TryParse(settings[index], out number) ||
                    (index == 1 && (number < 300 || number > 1000000))) settings[index] = defaults[index];
            if (!int.TryParse(settings[26], out number) || number < 360 || number > 10000) settings[26] = defaults[26];
            if (!int.TryParse(settings[27], out number) || number < 150 || number > 10000) settings[27] = defaults[27];
            bool flag;
            foreach (int index in new[] { 8, 9, 17, 21, 22, 28 })
                if (!bool.TryParse(settings[index], out flag)) settings[index] = defaults[index];
			// CASCADE becomes SSB and CW becomes BARS. Any other value outside ANALOG, BARS and
			// SSB falls back to BARS.
			if (settings[18] == "CASCADE") settings[18] = "SSB";
			if (settings[18] == "CW") settings[18] = "BARS";
			if (settings[18] != "ANALOG" && settings[18] != "BARS" && settings[18] != "SSB") settings[18] = "BARS";
            // A theme index must be below the matching meter's ThemeCount, otherwise it resets to
            // 0.
            if (!int.TryParse(settings[19], out number) || number < 0 || number >= AnalogPowerMeter.ThemeCount)
				settings[19] = "0";
			if (!int.TryParse(settings[20], out number) || number < 0 || number >= PowerBarMeter.ThemeCount)
				settings[20] = "0";
			if (!int.TryParse(settings[23], out number) || number < 1 || number > 30) settings[23] = "10";
			if (!int.TryParse(settings[24], out number) || number < 1 || number > 30) settings[24] = "5";
			double level;
			// The invariant culture makes "2.5" parse the same under any locale. NaN is rejected
			// explicitly because both range comparisons are false for NaN.
			if (!double.TryParse(settings[25], NumberStyles.Float,
				CultureInfo.InvariantCulture, out level) ||
				double.IsNaN(level) || level < 0.1 || level > 100) settings[25] = "5";
			settings[0] = settings[0].Trim();
			// A value over 32 characters is cleared entirely, not truncated.
			if (settings[0].Length > 32) settings[0] = "";
            if (settings[10] != "C" && settings[10] != "F") settings[10] = "C";
            return settings;
        }
        /// <summary>
        /// A file is treated as unusable, so Read moves on to the next candidate, if it is missing
        /// or over 64 KiB, or has fewer than 18 or more than 128 lines. Any line over 1024
        /// characters or containing a NUL character has the same effect, as does an I/O, access or
        /// security error.
        /// </summary>
        static bool TryRead(string file, out string[] saved) {
            saved = null;
            try {
                if (!File.Exists(file) || new FileInfo(file).Length > 65536) return false;
                string[] lines = File.ReadAllLines(file);
                if (lines.Length < 18 || lines.Length > 128 || Array.Exists(lines, delegate(string line) {
                    return line.Length > 1024 || line.IndexOf('\0') >= 0;
                })) return false;
                saved = lines; return true;
            } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
              catch (SecurityException) { return false; }
        }
        public static void Write(string[] settings) {
            lock (gate) {
            // The GUID makes the temporary name unique, and FileMode.CreateNew refuses to reuse an
            // existing file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Directory.CreateDirectory(SettingsDirectory);
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream)) {
                    foreach (string value in settings) writer.WriteLine(value);
                    writer.Flush();
                    // Flush(true) pushes the data to disk before the swap, so the file that
                    // replaces the main one is already complete.
                    stream.Flush(true);
                }
                if (File.Exists(path)) {
                    // File.Replace swaps the files and keeps the old one as .bak. Where the
                    // platform does not support it, the same result is built from two copies and a
                    // delete.
                    try { File.Replace(temp, path, path + ".bak"); } catch (PlatformNotSupportedException) {
                        File.Copy(path, path + ".bak", true); File.Copy(temp, path, true); File.Delete(temp);
                    }
                } else File.Move(temp, path);
                // A successful save drops any session override, so the next Read goes back to the
                // file.
                sessionSettings = null; sessionPath = null; SaveWarning = null;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is SecurityException) {
                sessionSettings = (string[])settings.Clone(); sessionPath = path;
                SaveWarning = "Settings are active for this session. Windows prevented saving them to your user profile.";
                AppDiagnostics.Record("Save settings", ex);
            } finally {
                // This removes the temporary file if an error left it behind. Errors while
                // deleting it are ignored so they cannot mask the outcome above.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            }
        }
    }
}
