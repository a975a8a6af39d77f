/*
 * Runs a modal dialog that signs a user in to a remote server, lets them pick a connection mode
 * (USB only, share, or connect) and applies that choice, plus static helpers for other
 * subscription dialogs. The constructor builds the controls and restores a retained login.
 * UpdateMode then switches between a credential layout and a mode-choice layout depending on
 * SignedIn. Busy disables inputs around network calls and re-runs UpdateMode when they finish.
 * Login, loginUser and loginServer form the shared state: a login counts only while unexpired and
 * while the typed username and server match the ones it was obtained for. Connect either signs in
 * or calls Apply, which checks the subscription, registers or looks up a station, saves everything
 * and closes with OK.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalneNo {
    /// <summary>
    /// The caller reads Options and Login after the dialog closes with OK. Options is set only by
    /// Apply, while Login may also come from sign-in, the retained session or the subscription
    /// dialog.
    /// </summary>
    internal sealed class RemoteAccessDialog : ChromeDialog {
        readonly ComboBox modeChoice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(15,24,28), ForeColor = Color.Silver, Font = new Font("Segoe UI", 10) };
        readonly Label modeLabel = new Label { Text = "Connection mode" };
        /// <summary>
        /// Drawn over the combo box as placeholder text. UpdateMode shows it only when signed in
        /// and SelectedIndex is below zero.
        /// </summary>
        readonly Label modePrompt = new Label { Text = "Choose a connection mode...", ForeColor = Color.Gray, BackColor = Color.FromArgb(15,24,28), TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, Cursor = Cursors.Hand };
        internal RemoteOptions Options { get; private set; }
        internal RemoteLogin Login { get; private set; }
        readonly string serverAddress;
        readonly TextBox username = new TextBox(), password = new TextBox { UseSystemPasswordChar = true }, station = new TextBox();
        readonly Panel content; readonly Label help = new Label(), state = new Label { AutoSize = false, AutoEllipsis = true, ForeColor = Color.LightSkyBlue };
        /// <summary>
        /// Row captions keyed by the exact title passed to AddRow. UpdateMode indexes this
        /// dictionary by those strings, so a renamed row title would make those lookups throw
        /// KeyNotFoundException.
        /// </summary>
        readonly Dictionary<string, Label> rowLabels = new Dictionary<string, Label>();
        readonly Button connect = new Button { Text = "Connect" }, subscribe = new Button { Text = "Subscribe" }, manage = new Button { Text = "Manage Subscription" }, signOut = new Button { Text = "Log out" };
        readonly LinkLabel forgot = new LinkLabel { Text = "Forgot password?", LinkColor = Color.LightSkyBlue };
        /// <summary>
        /// Username and server the current Login was obtained for. SignedIn compares them with the
        /// form's current values, so a login stops counting once either differs.
        /// </summary>
        string loginUser = "", loginServer = "";

        internal RemoteAccessDialog(RemoteOptions options) {
            Text = "Mercury Remote"; ContentSize = new Size(560, 305); ForeColor = Color.Silver; Font = new Font("Segoe UI", 10);
            content = ContentPanel;
            serverAddress = options.Server;
            // The call-sign box shows the username instead when the stored station name equals the
            // default literal.
            username.Text = options.Username; station.Text = options.StationName == "Mercury LUX" ? options.Username : options.StationName;
            modeChoice.Items.AddRange(new object[] { "USB Only", "Share My MERCURY LUX", "Connect to My MERCURY LUX" });
            // An index of -1 leaves the list unselected, which keeps Connect disabled after
            // sign-in until a mode is picked.
            modeChoice.SelectedIndex = ModeIndex(options);
            AddRow("Username", username, 20);
            AddRow("Password", password, 65);
            AddRow("Call Sign", station, 110);
            help.Bounds = new Rectangle(20, 150, 520, 66); content.Controls.Add(help);
            content.Controls.Add(modeLabel);
            content.Controls.Add(modeChoice);
            content.Controls.Add(modePrompt);
            modePrompt.BringToFront();
            // The prompt label covers the combo box, so a click on it focuses the list and drops
            // it open.
            modePrompt.Click += delegate { modeChoice.Focus(); modeChoice.DroppedDown = true; };

            connect.Bounds = new Rectangle(20, 255, 180, 32); content.Controls.Add(connect);
            // Keep the account action beside Connect so pressing Enter still submits LOGIN,
            // while subscription remains immediately reachable before an account exists.
            subscribe.Bounds = new Rectangle(210, 255, 105, 32); content.Controls.Add(subscribe);
            manage.Bounds = new Rectangle(325, 255, 180, 32); content.Controls.Add(manage);
            signOut.Bounds = new Rectangle(420, 255, 120, 32); content.Controls.Add(signOut);
            state.Bounds = new Rectangle(20, 224, 520, 26); content.Controls.Add(state);
            forgot.Bounds = new Rectangle(200, 115, 180, 25); content.Controls.Add(forgot);
            forgot.LinkClicked += delegate {
                using (RecoveryDialog recover = new RecoveryDialog(ReadOptions(), null, false)) recover.ShowDialog(this);
            };
            connect.Click += async delegate {
                if (SignedIn(ReadOptions())) await Apply(); else await SignIn(false);
            };
            subscribe.Click += async delegate { await OpenSubscription(); };
            manage.Click += async delegate { await ShowSubscription(); };
            signOut.Click += async delegate { await SignOut(); };
            modeChoice.SelectedIndexChanged += delegate { UpdateMode(); };
            // Enter is the primary action.
            AcceptButton = connect;
            // The password box is emptied whenever the form closes, whatever the dialog result.
            FormClosed += delegate { password.Clear(); };
            // This retained login is for display/account convenience only; no amplifier access is inferred from it.
            RemoteLogin retained = RemoteSessionStore.Read(options);
            // Recording the stored username and server lets SignedIn accept the retained login for
            // as long as those fields stay unchanged.
            if (retained != null) { Login = retained; loginUser = options.Username; loginServer = options.Server; }
            UpdateMode();
        }

        void AddRow(string title, Control control, int top) {
            // Places the caption at x 20, three pixels below the row top, and the control at x 200
            // with a fixed 335 by 29 size.
            Label label = new Label { Text = title, Bounds = new Rectangle(20, top + 3, 175, 27) }; rowLabels[title] = label; content.Controls.Add(label);
            control.Bounds = new Rectangle(200, top, 335, 29); content.Controls.Add(control);
        }

        /// <summary>
        /// Expiry and clock are compared as Unix milliseconds. The username check is exact, but
        /// ReadOptions trims and lowercases the box, so typing " Alice " still matches a login
        /// stored for "alice". The server check ignores case.
        /// </summary>
        bool SignedIn(RemoteOptions options) { return Login != null && Login.Expires > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() && loginUser == options.Username && string.Equals(loginServer, options.Server, StringComparison.OrdinalIgnoreCase); }

        static int ModeIndex(RemoteOptions options) {
            if (options == null || !options.ModeConfigured) return -1;
            // "host" maps to 1 and "remote" to 2; any other mode string maps to 0, USB Only.
            return options.Mode == "host" ? 1 : options.Mode == "remote" ? 2 : 0;
        }

        /// <summary>
        /// signedOut selects the credential layout, and authenticated selects the mode-choice
        /// layout. The call-sign row is always hidden.
        /// </summary>
        void UpdateMode() { RemoteOptions options = ReadOptions(); bool authenticated = SignedIn(options), signedOut = !authenticated;
            username.Visible = password.Visible = signedOut;
            rowLabels["Username"].Visible = rowLabels["Password"].Visible = signedOut;
            station.Visible = rowLabels["Call Sign"].Visible = false; station.Enabled = false;
            // The prompt is visible only in the signed-in layout and only while no mode is chosen.
            modeLabel.Visible = modeChoice.Visible = authenticated; modePrompt.Visible = authenticated && modeChoice.SelectedIndex < 0;
            help.Visible = signedOut; forgot.Visible = signedOut;
            forgot.Location = new Point(200, 95);
            subscribe.Visible = signedOut; manage.Visible = signOut.Visible = authenticated; connect.Visible = true;
            connect.Text = signedOut ? "LOGIN" : "Connect"; signOut.Text = "Log out"; subscribe.Text = "Subscribe";
            help.Text = "Sign in to continue, or subscribe to create an account and start remote access.";
            // When signed in, the status line is rewritten on every call. Text assigned just
            // before Busy(false) or UpdateMode is replaced unless it is set afterwards, as Apply
            // and OpenSubscription do.
            if (authenticated) state.Text = "Signed in · " + SubscriptionText();
            // Signed out, the button acts as LOGIN and stays enabled; signed in, it needs a chosen
            // mode.
            connect.Enabled = signedOut || modeChoice.SelectedIndex >= 0;
            connect.BackColor = connect.Enabled ? Color.FromArgb(0, 112, 186) : Color.FromArgb(24,34,40);
            connect.ForeColor = connect.Enabled ? Color.White : Color.Gray;
            connect.FlatStyle = FlatStyle.Flat; connect.UseVisualStyleBackColor = false;
            connect.FlatAppearance.BorderColor = connect.Enabled ? Color.DeepSkyBlue : Color.DimGray;
            // Signed-out layout puts LOGIN and Subscribe side by side at y 178 with the help text
            // below. Manage and sign-out bounds are set here even though both buttons are hidden.
            if (signedOut) { help.Bounds = new Rectangle(20, 218, 520, 38); state.Bounds = new Rectangle(20, 262, 520, 25); connect.Bounds = new Rectangle(20, 178, 250, 34); subscribe.Bounds = new Rectangle(280, 178, 260, 34); manage.Bounds = new Rectangle(20, 290, 260, 32); signOut.Bounds = new Rectangle(290, 290, 250, 32); ContentSize = new Size(560, 305); }
            else {
                // Signed-in layout moves the mode picker to the top and shrinks the content height
                // from 305 to 230.
                modeLabel.Bounds = new Rectangle(20, 18, 520, 24); modeChoice.Bounds = new Rectangle(20, 45, 520, 32); modePrompt.Bounds = new Rectangle(28, 47, 472, 28);
                connect.Bounds = new Rectangle(180, 90, 200, 38);
                state.Bounds = new Rectangle(20, 135, 520, 36);
                help.Visible = false; manage.Bounds = new Rectangle(20, 180, 320, 36); signOut.Bounds = new Rectangle(355, 180, 185, 36);
                ContentSize = new Size(560, 230);
            }
        }

        /// <summary>
        /// Disables every input while a request runs. Clearing busy re-enables them all, then
        /// UpdateMode reapplies visibility, keeps the call-sign box disabled and enforces Connect's
        /// mode rule.
        /// </summary>
        void Busy(bool busy) { connect.Enabled = subscribe.Enabled = manage.Enabled = signOut.Enabled = username.Enabled = password.Enabled = station.Enabled = modeChoice.Enabled = !busy; if (!busy) UpdateMode(); }

        RemoteOptions ReadOptions() {
            // Both index -1 (nothing chosen) and index 0 give "local"; ModeConfigured is what
            // tells them apart.
            string mode = modeChoice.SelectedIndex == 1 ? "host" : modeChoice.SelectedIndex == 2 ? "remote" : "local";
            // The username is trimmed and lowercased, while the station-name fallback uses the
            // trimmed username without lowercasing.
            RemoteOptions result = new RemoteOptions { Mode = mode, ModeConfigured = modeChoice.SelectedIndex >= 0, Server = serverAddress, Username = username.Text.Trim().ToLowerInvariant(), StationName = string.IsNullOrWhiteSpace(station.Text) ? username.Text.Trim() : station.Text.Trim() };
            if (result.Mode != "local") RemoteJson.BaseUri(result.Server);
            return result;
        }

        /// <summary>
        /// Reads token, expiry and paid-until from the response, plus the station id when a station
        /// object is present.
        /// </summary>
        RemoteLogin ParseLogin(Dictionary<string, object> data) {
            RemoteLogin login = new RemoteLogin { Token = RemoteJson.Text(data, "token"), Expires = RemoteJson.Number(data, "expires"), PaidUntil = RemoteJson.Number(data, "paidUntil") };
            object station;
            if (data.TryGetValue("station", out station) && station is Dictionary<string, object>) login.StationId = RemoteJson.Text((Dictionary<string, object>)station, "id");
            return login;
        }

        /// <summary>
        /// register picks auth/register over auth/login, and every caller shown passes false. On
        /// any failure Login is cleared and the exception message becomes the status. The finally
        /// block re-enables the form and switches layout through UpdateMode, which replaces the
        /// success text set below.
        /// </summary>
        async Task<bool> SignIn(bool register) { Busy(true); try { RemoteOptions options = ReadOptions();
                using (RemoteApi api = new RemoteApi(options.Server)) { Dictionary<string, object> data = await api.Request(register ? "auth/register" : "auth/login", new { username = options.Username, password = password.Text }, null);
                    // The dialog may have closed while awaiting the server, so a disposed form is
                    // left untouched.
                    if (IsDisposed) return false;
                    // Identity and password clearing happen only after a successful response, and
                    // the username and server used are stored so SignedIn accepts this login.
                    Login = ParseLogin(data); loginUser = options.Username; loginServer = options.Server; password.Clear(); options.Save();
                    RemoteSessionStore.Save(options, Login);
                    state.Text = "Signed in. " + SubscriptionText(); return true; }
            } catch (Exception ex) { Login = null; if (!IsDisposed) state.Text = ex.Message; return false; }
            finally { if (!IsDisposed) Busy(false); }
        }

        string SubscriptionText() {
            // A missing login, or a PaidUntil at or before now, counts as no access. Otherwise the
            // date is shown in local time as year-month-day.
            return Login == null || Login.PaidUntil <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                ? "No active remote access. Use Manage Subscription to subscribe."
                : "Remote access active until " + DateTimeOffset.FromUnixTimeMilliseconds(Login.PaidUntil).ToLocalTime().ToString("yyyy-MM-dd") + ".";
        }

        /// <summary>
        /// Errors are collected into failure and written to the status line only after Busy(false).
        /// This ordering stops UpdateMode's signed-in status text from replacing the error.
        /// </summary>
        async Task Apply() { string failure = null; try {
                // The mode must be explicitly selected before either SHARE or REMOTE CONTROL can be applied.
                Options = ReadOptions();
                if (Options.Mode == "local") {
                    // USB-only is purely local. It deliberately does not consume a signed-in cloud connection.
                    Options.Save();
                    // Only the in-memory login is dropped here; the stored session is left in
                    // place.
                    Login = null;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                // Signing in here runs its own Busy cycle, so Busy is set again afterwards for the
                // account and station requests.
                if (!SignedIn(Options) && !await SignIn(false)) return;
                Busy(true);
                using (RemoteApi api = new RemoteApi(Options.Server)) { Dictionary<string, object> account = await api.Request("account", null, Login.Token);
                    if (IsDisposed) return;
                    // PaidUntil is refreshed from the account endpoint instead of reusing the
                    // value obtained at sign-in.
                    Login.PaidUntil = RemoteJson.Number(account, "paidUntil");
                    if (Login.PaidUntil <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) throw new InvalidOperationException("Sharing and remote control require an active subscription or owner-granted access. USB Only remains available.");
                    // Host mode registers a station under the call sign and keeps the returned id.
                    if (Options.Mode == "host") { Dictionary<string, object> station = await api.Request("stations", new { name = Options.StationName }, Login.Token); Login.StationId = RemoteJson.Text(station, "id"); if (IsDisposed) return; }
                    else {
                        // Remote mode needs a station already listed in the account response.
                        // Without an id the attempt fails with a message telling the user to share
                        // first.
                        object existing; if (account.TryGetValue("station", out existing) && existing is Dictionary<string, object>) Login.StationId = RemoteJson.Text((Dictionary<string, object>)existing, "id");
                        if (string.IsNullOrEmpty(Login.StationId)) throw new InvalidOperationException("Share the amplifier station first.");
                    }
                }
                // Options and session are persisted only after every check has passed.
                Options.Save(); RemoteSessionStore.Save(Options, Login); DialogResult = DialogResult.OK; Close();
            } catch (Exception ex) { failure = ex.Message; }
            finally { if (!IsDisposed) { Busy(false); if (failure != null) state.Text = failure; } }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task to fit the async click handler. The
        /// current login is passed on only if SignedIn accepts it.
        /// </summary>
        Task OpenSubscription() { RemoteOptions options = ReadOptions();
            using (SubscriptionDialog dialog = new SubscriptionDialog(options, SignedIn(options) ? Login : null)) {
                DialogResult result = dialog.ShowDialog(this);
                // A login returned by the subscription dialog replaces the current one, together
                // with the username and call sign it reports. It is persisted before the layout is
                // refreshed.
                if (dialog.Login != null) { Login = dialog.Login; loginUser = dialog.Username; loginServer = options.Server; username.Text = dialog.Username; station.Text = dialog.CallSign; password.Clear(); options.Username = dialog.Username; options.StationName = dialog.CallSign; options.Save(); RemoteSessionStore.Save(options, Login); state.Text = SubscriptionText(); UpdateMode(); }
                // Assigned after UpdateMode so the confirmation survives the status rewrite.
                if (result == DialogResult.OK && Login != null) state.Text = "Subscription confirmed. Choose a connection mode, then select Connect.";
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Requires a valid login first, signing in with the typed password if needed.
        /// </summary>
        async Task ShowSubscription() { try { RemoteOptions options = ReadOptions(); if (!SignedIn(options) && !await SignIn(false)) return;
                // Managing the subscription neither changes nor applies the currently selected session mode.
                using (SubscriptionManagementDialog dialog = new SubscriptionManagementDialog(options, Login)) dialog.ShowDialog(this);
                if (IsDisposed) return;
                // Restores the call-sign box from options with the same default-name rule as the
                // constructor.
                station.Text = options.StationName == "Mercury LUX" ? options.Username : options.StationName;
                UpdateMode();
            } catch (Exception ex) { if (!IsDisposed) state.Text = ex.Message; } }

        /// <summary>
        /// Server logout is attempted only for a valid login, and any error from it is swallowed.
        /// The stored session and local login are therefore cleared even when the server cannot be
        /// reached.
        /// </summary>
        async Task SignOut() { Busy(true); try { RemoteOptions options = ReadOptions(); if (SignedIn(options)) { try { using (RemoteApi api = new RemoteApi(options.Server)) await api.Request("auth/logout", new { }, Login.Token); } catch { } } RemoteSessionStore.Clear(); Login = null; loginUser = ""; loginServer = ""; state.Text = "Signed out."; UpdateMode(); } finally { if (!IsDisposed) Busy(false); } }
    }

    internal static class SubscriptionUi {
        /// <summary>
        /// Width is fixed at 560 and only the height varies. The form centers over its parent with
        /// minimize and maximize turned off.
        /// </summary>
        internal static void Style(ChromeDialog form, string title, int height) { form.Text = title; form.ContentSize = new Size(560, height); form.ContentPanel.BackColor = Color.FromArgb(12, 19, 24); form.ForeColor = Color.Silver; form.Font = new Font("Segoe UI", 10); form.MaximizeBox = form.MinimizeBox = false; form.StartPosition = FormStartPosition.CenterParent; }
        /// <summary>
        /// Places the label at x 20 and the control at x 185 on row y, with the label three pixels
        /// lower.
        /// </summary>
        internal static void Row(ChromeDialog form, string text, Control control, int y) { form.ContentPanel.Controls.Add(new Label { Text = text, Bounds = new Rectangle(20, y + 3, 165, 27) }); control.Bounds = new Rectangle(185, y, 350, 29); form.ContentPanel.Controls.Add(control); }
        internal static void OpenCheckout(string url, string serverBase) {
            // Only open PayPal or the service's own HTTPS checkout pages; any other or cleartext address is refused.
            Uri uri;
            // The server host used for comparison comes from RemoteJson.BaseUri applied to the
            // configured base address.
            Uri server = RemoteJson.BaseUri(serverBase);
            // For example, an https address on the server host with path /billing/order-checkout
            // passes, the same address over http fails the scheme check, and either PayPal host
            // passes with any path.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps
                || (uri.Host != "www.paypal.com" && uri.Host != "www.sandbox.paypal.com"
                    && (!uri.Host.Equals(server.Host, StringComparison.OrdinalIgnoreCase)
                        || (uri.AbsolutePath != "/billing/subscription-checkout" && uri.AbsolutePath != "/billing/order-checkout"))))
                throw new InvalidOperationException("Unexpected secure checkout address.");
            // Hands the address to the shell, which opens it with the default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        /// <summary>
        /// Unlike the dialog's ParseLogin, this reads only token, expiry and paid-until and leaves
        /// the station id unset.
        /// </summary>
        internal static RemoteLogin Parse(Dictionary<string, object> data) { return new RemoteLogin { Token = RemoteJson.Text(data, "token"), Expires = RemoteJson.Number(data, "expires"), PaidUntil = RemoteJson.Number(data, "paidUntil") }; }
    }
}
