using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JalneNo.Tests {
    internal static class Ui {
        /// <summary>Makes the test thread a UI thread whose awaits come back to it.</summary>
        internal static void Begin() { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }

        /// <summary>Pumps the message loop until done holds or the time runs out; returns done().</summary>
        internal static bool Pump(Func<bool> done, int milliseconds = 8000) {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        internal static void Wait(int milliseconds) { Pump(() => false, milliseconds); }

        internal static IEnumerable<Control> All(Control root) { foreach (Control child in root.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; } }
        internal static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control { return All(root).OfType<T>().First(control => match == null || match(control)); }
        internal static T Named<T>(Control root, string name) where T : Control { return Find<T>(root, control => control.Name == name); }
        internal static Button Button(Control root, string text) { return Find<Button>(root, button => button.Text == text); }
        internal static object Field(object owner, string name) { return owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner); }
    }

    internal static class Files {
        internal static string Root { get { string folder = AppDomain.CurrentDomain.BaseDirectory; while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'))!; return folder; } }
        internal static string Settings { get { return Path.Combine(AppSettings.SettingsDirectory, "save.txt"); } }

        /// <summary>Writes a settings file of the defaults with the given changes, and drops the .bak.</summary>
        internal static void WriteSettings(params (int index, string value)[] changes) {
            Directory.CreateDirectory(AppSettings.SettingsDirectory);
            if (Directory.Exists(Settings)) Directory.Delete(Settings);
            // A successful write ends any session-only settings left by an earlier test.
            AppSettings.Write(AppSettings.Read());
            File.Delete(Settings + ".bak"); File.Delete(Settings);
            string[] settings = AppSettings.Read();
            // No window in a test opens one of this machine's own serial ports.
            settings[0] = Path.Combine(AppSettings.SettingsDirectory, "no-port");
            foreach (var change in changes) settings[change.index] = change.value;
            AppSettings.Write(settings);
            File.Delete(Settings + ".bak");
        }
    }

    /// <summary>The amplifier stand-in of stubs/ on its own pseudo-terminal.</summary>
    internal sealed class Amplifier : IDisposable {
        readonly Process process;
        internal readonly string Port;
        internal Amplifier() {
            string pathFile = Path.GetTempFileName();
            File.Delete(pathFile);
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Files.Root, "stubs", "amplifier.py") + "\" \"" + pathFile + "\"") { UseShellExecute = false });
            Stopwatch clock = Stopwatch.StartNew();
            while (!File.Exists(pathFile) || new FileInfo(pathFile).Length == 0) { if (clock.ElapsedMilliseconds > 5000) throw new TimeoutException("amplifier stand-in"); Thread.Sleep(20); }
            Thread.Sleep(50);
            Port = File.ReadAllText(pathFile);
            File.Delete(pathFile);
        }
        public void Dispose() { process.Kill(); process.Dispose(); }
    }

    /// <summary>The relay stand-in of stubs/, started once for the tests on a free local port.</summary>
    public sealed class Relay : IDisposable {
        internal readonly string Server;
        readonly string key = Guid.NewGuid().ToString("N");
        readonly Process process;
        public Relay() {
            Server = FreeAddress();
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Files.Root, "stubs", "relay", "bin", "Release", "net10.0", "Relay.dll") + "\" --urls " + Server.TrimEnd('/')) { UseShellExecute = false };
            start.EnvironmentVariables["RELAY_GRANT_KEY"] = key;
            start.EnvironmentVariables.Remove("LD_PRELOAD");
            start.EnvironmentVariables["Logging__LogLevel__Default"] = "Warning";
            process = Process.Start(start);
            if (!Ui.Pump(() => { try { using (WebClient client = new WebClient()) return client.DownloadString(Server + "health").Contains("ok"); } catch (WebException) { return false; } }, 30000)) throw new TimeoutException("relay stand-in");
        }

        /// <summary>A local address on a port that nothing listens on yet.</summary>
        internal static string FreeAddress() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>The stand-in's own grant of paid access; nothing but a test calls it.</summary>
        internal void Grant(string username) {
            using (HttpClient client = new HttpClient()) {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Server + "stand-in/grant") { Content = new StringContent("{\"username\":\"" + username + "\",\"days\":30}", Encoding.UTF8, "application/json") };
                request.Headers.Add("X-Grant-Key", key);
                client.SendAsync(request).Result.EnsureSuccessStatusCode();
            }
        }

        /// <summary>A RemoteApi request run off the test's UI thread, so waiting on it cannot block its own continuation.</summary>
        internal Task<Dictionary<string, object>> Call(string path, object body, string token) { return Call(Server, path, body, token); }
        internal static Task<Dictionary<string, object>> Call(string server, string path, object body, string token) { return Task.Run(async () => { using (RemoteApi api = new RemoteApi(server)) return await api.Request(path, body, token); }); }

        /// <summary>Registers an account through RemoteApi and returns its login.</summary>
        internal RemoteLogin Register(string username, string password = "correct horse battery") {
            return SubscriptionUi.Parse(Call("auth/register", new { username, password, email = username + "@example.org" }, null).Result);
        }

        public void Dispose() { process.Kill(); process.Dispose(); }
    }
}
