/*
 * Exercises the relay account and remote-link features against a Relay fixture. xUnit builds that
 * fixture once and shares it across the class, so each test registers its own username. Dialogs
 * are driven through their text boxes, their buttons and the light-sky-blue state label. Results
 * are checked in the UI and by calling the relay directly with the issued token. The longest test
 * joins a host window, which owns a fake amplifier, to a remote window through the relay. It sends
 * commands from the remote and checks that a command past its expiry is acked with an error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace JalneNo.Tests {
    public class RemoteTests : IClassFixture<Relay> {
        /// <summary>
        /// Long enough for the 12–128 character rule that the password-change test checks.
        /// </summary>
        const string Password = "correct horse battery";
        readonly Relay relay;
        public RemoteTests(Relay relay) { this.relay = relay; }

        RemoteOptions Options(string username) { return new RemoteOptions { Server = relay.Server, Username = username }; }
        static TextBox[] Boxes(Form form) { return Ui.All(form).OfType<TextBox>().ToArray(); }
        /// <summary>
        /// The state label is told apart by its LightSkyBlue colour; link labels may share that
        /// colour, so they are excluded.
        /// </summary>
        static Label State(Form form) { return Ui.Find<Label>(form, label => label.ForeColor == Color.LightSkyBlue && !(label is LinkLabel)); }

        /// <summary>
        /// Returns the dialog either already signed in from a stored session or after one LOGIN
        /// attempt. It waits until the state label shows some result, and callers read that label
        /// to tell success from refusal.
        /// </summary>
        RemoteAccessDialog SignIn(string username, string password = Password) {
            Ui.Begin();
            RemoteAccessDialog dialog = new RemoteAccessDialog(Options(username));
            dialog.Show();
            // Both windows of the host-and-remote test share one profile, so the second finds the
            // first one's stored session and is signed in already.
            if (Ui.All(dialog).OfType<Button>().Any(button => button.Text == "Connect")) return dialog;
            Boxes(dialog)[0].Text = username;
            Boxes(dialog)[1].Text = password;
            Ui.Button(dialog, "LOGIN").PerformClick();
            Ui.Pump(() => State(dialog).Text != "");
            return dialog;
        }

        // Share or Connect through RemoteAccessDialog, then joined to the window as SetupDialog joins them.
        static void Apply(RemoteAccessDialog dialog, int mode, MainWindow window) {
            // Index 1 of the mode box shares the local amplifier and index 2 connects to a shared
            // one, as the host-and-remote test uses them.
            Ui.Find<ComboBox>(dialog).SelectedIndex = mode;
            Label state = State(dialog);
            Ui.Button(dialog, "Connect").PerformClick();
            // The state text is passed as the failure message, so a refused Connect reports why.
            Assert.True(Ui.Pump(() => dialog.DialogResult == DialogResult.OK), state.Text);
            // ApplyRemote is asynchronous; the window is checked only after its task has
            // completed.
            Task applied = window.ApplyRemote(dialog.Options, dialog.Login);
            Assert.True(Ui.Pump(() => applied.IsCompleted));
        }

        [Fact]
        public void SignInAndSignOutThroughTheAccessDialog() {
            relay.Register("ham1");
            using (RemoteAccessDialog wrong = SignIn("ham1", "not the password"))
                Assert.Equal("Wrong username or password.", State(wrong).Text);
            using (RemoteAccessDialog dialog = SignIn("ham1")) {
                Assert.StartsWith("Signed in", State(dialog).Text);
                // The token is kept for the check after logging out. Signing out clears the stored
                // session, and the relay then refuses that token, which surfaces as an
                // AggregateException from Result.
                string token = dialog.Login.Token;
                Assert.NotNull(RemoteSessionStore.Read(Options("ham1")));
                Ui.Button(dialog, "Log out").PerformClick();
                Assert.True(Ui.Pump(() => State(dialog).Text == "Signed out."));
                Assert.Null(RemoteSessionStore.Read(Options("ham1")));
                Assert.True(Ui.Button(dialog, "LOGIN").Visible);
                Assert.Throws<AggregateException>(() => relay.Call("account", null, token).Result);
            }
        }

        [Fact]
        public void SubscribingAsANewAccountKeepsTheCallSign() {
            Ui.Begin();
            // An empty username and no login start a new account. After subscribing, PaidUntil is
            // still 0, so the account is not yet paid. The call sign typed into the first box is
            // what the account settings dialog later loads for ham2.
            using (SubscriptionDialog dialog = new SubscriptionDialog(Options(""), null)) {
                dialog.Show();
                TextBox[] boxes = Boxes(dialog);
                boxes[0].Text = "DL2ABC"; boxes[1].Text = "ham2"; boxes[2].Text = "ham2@example.org"; boxes[3].Text = Password;
                Button pay = Ui.Find<Button>(dialog, button => button.Text.StartsWith("Subscribe"));
                pay.PerformClick();
                // The pay button is disabled while the request runs, so its return to enabled,
                // together with a message, marks the end of the request.
                Assert.True(Ui.Pump(() => pay.Enabled && State(dialog).Text != ""));
                Assert.Equal(0, dialog.Login.PaidUntil);
                using (AccountSettingsDialog account = new AccountSettingsDialog(Options("ham2"), dialog.Login)) {
                    account.Show();
                    Assert.True(Ui.Pump(() => Boxes(account)[0].Text == "DL2ABC"));
                }
            }
        }

        [Fact]
        public void ShareIsRefusedWhileUnpaid() {
            relay.Register("ham3");
            using (RemoteAccessDialog dialog = SignIn("ham3")) {
                // Index 1 asks to share. Without a subscription the dialog refuses, stays open,
                // and the saved mode is not host.
                Ui.Find<ComboBox>(dialog).SelectedIndex = 1;
                Ui.Button(dialog, "Connect").PerformClick();
                Assert.True(Ui.Pump(() => State(dialog).Text.StartsWith("Sharing and remote control require an active subscription")));
                Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
                Assert.NotEqual("host", RemoteOptions.Read().Mode);
            }
        }

        [Fact]
        public void ChangePasswordChecksLocallyThenChangesIt() {
            RemoteLogin login = relay.Register("ham4");
            Ui.Begin();
            using (ChangePasswordDialog dialog = new ChangePasswordDialog(Options("ham4"), login)) {
                dialog.Show();
                TextBox[] boxes = Boxes(dialog);
                Button save = Ui.Button(dialog, "Change Password");
                // Each row breaks one local rule, and the state label names it. The rules are a
                // missing current password, a length outside 12–128, a mismatched confirmation,
                // and a new password equal to the current one.
                foreach (var (current, next, confirm, message) in new[] {
                    ("", "another long password", "another long password", "Enter your current password."),
                    (Password, "too short", "too short", "Use a 12–128 character password."),
                    (Password, "another long password", "another long passwort", "The new passwords do not match."),
                    (Password, Password, Password, "Choose a new password different from your current password.") }) {
                    boxes[0].Text = current; boxes[1].Text = next; boxes[2].Text = confirm;
                    save.PerformClick();
                    Assert.Equal(message, State(dialog).Text);
                }
                // A valid change closes the dialog with OK; the state text is kept to explain a
                // failure.
                boxes[0].Text = Password; boxes[1].Text = boxes[2].Text = "another long password";
                Label state = State(dialog);
                save.PerformClick();
                Assert.True(Ui.Pump(() => dialog.DialogResult == DialogResult.OK), state.Text);
            }
            // Changing the password ends the old session: the earlier token is refused, while a
            // fresh login with the new password returns a token.
            Assert.Throws<AggregateException>(() => relay.Call("account", null, login.Token).Result);
            Assert.NotEmpty(RemoteJson.Text(relay.Call("auth/login", new { username = "ham4", password = "another long password" }, null).Result, "token"));
        }

        [Fact]
        public void ARefusedSignInShowsTheRelaysReason() {
            using (MainWindow window = MainWindowTests.Open()) {
                // The refusal races the end of the link, so it is tried a few times.
                for (int attempt = 0; attempt < 10; attempt++) {
                    // An expired token must end with the relay's reason in the connection label on
                    // every attempt, not only when the link happens to close first.
                    Task applied = window.ApplyRemote(new RemoteOptions { Server = relay.Server, Mode = "remote" }, new RemoteLogin { Token = "expired" });
                    Assert.True(Ui.Pump(() => applied.IsCompleted));
                    Assert.Equal("Relay link lost: Sign in again.", MainWindowTests.Connection(window));
                }
                window.Close();
            }
        }

        [Fact]
        public void AnErrorStatusWithAnEmptyBodyIsAnIOError() {
            // A local HttpListener answers a single request with 502 and an empty body. The client
            // turns that reply into an IOException whose message is the status reason phrase, and
            // Result wraps it in an AggregateException.
            string server = Relay.FreeAddress();
            using (HttpListener gateway = new HttpListener()) {
                gateway.Prefixes.Add(server);
                gateway.Start();
                Task.Run(() => { HttpListenerContext context = gateway.GetContext(); context.Response.StatusCode = 502; context.Response.Close(); });
                Task<Dictionary<string, object>> request = Relay.Call(server, "account", null, "token");
                IOException error = Assert.IsType<IOException>(Assert.Throws<AggregateException>(() => request.Result).InnerException);
                Assert.Equal("Bad Gateway", error.Message);
            }
        }

        [Fact]
        public void HostAndRemoteShareTheAmplifier() {
            // The owner registers, names a station DL5XYZ and is granted access. That grant is
            // what this sharing needs and what the unpaid account lacks.
            RemoteLogin owner = relay.Register("ham5");
            relay.Call("stations", new { name = "DL5XYZ" }, owner.Token).Wait();
            relay.Grant("ham5");
            using (Amplifier amplifier = new Amplifier()) {
                // Only the host gets the amplifier port. The settings are reset before the remote
                // window opens, so the remote does not open the same port.
                Files.WriteSettings((0, amplifier.Port));
                using (MainWindow host = MainWindowTests.Open())
                using (RemoteAccessDialog hostAccess = SignIn("ham5")) {
                    Assert.True(Ui.Pump(() => MainWindowTests.Strip(host).EndsWith("STANDBY")));
                    Apply(hostAccess, 1, host);
                    Assert.Equal("Sharing this amplifier through the relay", MainWindowTests.Connection(host));
                    Files.WriteSettings();
                    using (MainWindow remote = MainWindowTests.Open())
                    using (RemoteAccessDialog remoteAccess = SignIn("ham5")) {
                        Apply(remoteAccess, 2, remote);
                        Assert.Equal("Connected to the shared amplifier", MainWindowTests.Connection(remote));
                        Assert.True(Ui.Pump(() => MainWindowTests.Strip(remote).EndsWith("STANDBY")));

                        // Operate from the remote travels through the relay to the host's
                        // amplifier. The connection label shows the link still up 2.5 s later.
                        Ui.Named<CommandButton>(remote, "operate").PerformClick();
                        Assert.True(Ui.Pump(() => MainWindowTests.Strip(remote).EndsWith("OPERATE") || MainWindowTests.Strip(remote).EndsWith("TRANSMIT")));
                        Ui.Wait(2500);
                        Assert.Equal("Connected to the shared amplifier", MainWindowTests.Connection(remote));

                        // A third client connects with the remote's options and login and collects
                        // acks. Its command is dated by the relay's clock, created 5 s ago and
                        // expired 4.25 s ago. It must therefore come back with ok false and an
                        // error mentioning expired.
                        using (RemoteClient probe = new RemoteClient()) {
                            List<Dictionary<string, object>> acks = new List<Dictionary<string, object>>();
                            probe.Message += message => { if (RemoteJson.Text(message, "type") == "ack") lock (acks) acks.Add(message); };
                            Task connected = probe.Connect(remoteAccess.Options, remoteAccess.Login);
                            Assert.True(Ui.Pump(() => connected.IsCompleted) && probe.Connected);
                            long now = probe.ServerNow;
                            probe.Queue(new { type = "command", id = "late", command = "20\n", created = now - 5000, expires = now - 4250, session = probe.Session });
                            Assert.True(Ui.Pump(() => { lock (acks) return acks.Count > 0; }));
                            Assert.False(RemoteJson.Flag(acks[0], "ok"));
                            Assert.Contains("expired", RemoteJson.Text(acks[0], "error"));
                            Ui.Wait(1000);
                            // A second's wait gives the host time to react; its strip must still
                            // not read STANDBY.
                            Assert.DoesNotContain("STANDBY", MainWindowTests.Strip(host));
                        }
                        remote.Close();
                    }
                    host.Close();
                }
            }
        }
    }
}
