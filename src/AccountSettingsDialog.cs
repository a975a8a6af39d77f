/*
 * Shows the signed-in account's username, call sign and recovery email, and lets the user save a
 * call sign, request a recovery-email change or open the password dialog. The account data is
 * loaded from the server once the form is first shown. Each server action opens its own RemoteApi
 * on options.Server and sends login.Token. Each action writes either the reply or the exception
 * message into the status label. A password change or a recovery-email request ends the session:
 * the stored session is cleared, the token and expiry are blanked, and the dialog closes with
 * DialogResult.OK. The password and email boxes are emptied whenever the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalneNo {
    internal sealed class AccountSettingsDialog : ChromeDialog {
        /// <summary>
        /// Shared with the caller. A successful call-sign save writes StationName here and
        /// StationId into login, so the new values outlive the dialog.
        /// </summary>
        readonly RemoteOptions options;
        readonly RemoteLogin login;
        readonly Label usernameValue = new Label();
        readonly Label status = new Label() { ForeColor = Color.LightSkyBlue };
        readonly TextBox callSign = new TextBox() { MaxLength = 50 };
        readonly TextBox email = new TextBox() { MaxLength = 254 };
        readonly TextBox currentPassword = new TextBox() { UseSystemPasswordChar = true, MaxLength = 128 };
        readonly Button saveCallSign = new Button() { Text = "Save Call Sign" };
        readonly Button sendEmail = new Button() { Text = "Verify New Email" };
        readonly Button changePassword = new Button() { Text = "Change Password" };
        internal AccountSettingsDialog(RemoteOptions selected, RemoteLogin session) {
            options = selected;
            login = session;
            SubscriptionUi.Style(this, "DALTELIN - Account Settings", 370);
            Label title = new Label() {
                Text = "ACCOUNT",
                Bounds = new Rectangle(20, 16, 515, 22),
                ForeColor = Color.White,
                Font = new Font(Font, FontStyle.Bold)
            };
            ContentPanel.Controls.Add(title);
            ContentPanel.Controls.Add(new Label() { Text = "Username", Bounds = new Rectangle(20, 49, 165, 27) });
            usernameValue.Bounds = new Rectangle(185, 49, 350, 27);
            ContentPanel.Controls.Add(usernameValue);
            SubscriptionUi.Row(this, "Call Sign", callSign, 83);
            callSign.Width = 220;
            // This text, and the text set for sendEmail further down, replaces the text given in
            // the field initializers, so the initializer labels never show.
            saveCallSign.Text = "Save";
            saveCallSign.Bounds = new Rectangle(415, 83, 120, 29);
            ContentPanel.Controls.Add(saveCallSign);
            Label recovery = new Label() {
                Text = "RECOVERY EMAIL", Bounds = new Rectangle(20, 125, 515, 22), ForeColor = Color.White,
                Font = new Font(Font, FontStyle.Bold)
            };
            ContentPanel.Controls.Add(recovery);
            ContentPanel.Controls.Add(new Label() {
                Text = "Enter an email you can access. Confirm the change with your current password.",
                Bounds = new Rectangle(20, 149, 515, 22), ForeColor = Color.Silver
            });
            SubscriptionUi.Row(this, "Recovery email", email, 175);
            SubscriptionUi.Row(this, "Current password", currentPassword, 215);
            sendEmail.Text = "Send verification link";
            sendEmail.Bounds = new Rectangle(185, 254, 350, 32);
            ContentPanel.Controls.Add(sendEmail);
            changePassword.Bounds = new Rectangle(20, 302, 330, 32);
            Button close = new Button() { Text = "Close", Bounds = new Rectangle(365, 302, 170, 32) };
            ContentPanel.Controls.Add(changePassword);
            ContentPanel.Controls.Add(close);
            status.Bounds = new Rectangle(20, 342, 515, 22);
            status.AutoEllipsis = true;
            ContentPanel.Controls.Add(status);
            // The async delegates cannot let exceptions escape, because SaveCallSign and
            // VerifyEmail catch every exception themselves and report it in status.
            saveCallSign.Click += async delegate { await SaveCallSign(); };
            sendEmail.Click += async delegate { await VerifyEmail(); };
            changePassword.Click += delegate {
                // The child dialog gets the same options and login objects, so anything it changes
                // on them is visible here without copying.
                using (ChangePasswordDialog dialog = new ChangePasswordDialog(options, login)) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) {
                        // After the change succeeds, the saved session, the in-memory token and
                        // the expiry are all reset. The next server call therefore needs a fresh
                        // sign-in, as the status message tells the user.
                        RemoteSessionStore.Clear();
                        login.Token = "";
                        login.Expires = 0;
                        status.Text = "Password changed. Sign in again with the new password.";
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
            };
            close.Click += delegate { Close(); };
            // Loading waits for Shown so the window exists before the request starts. Code after
            // each await resumes on the UI thread, so it may set control text directly.
            Shown += async delegate { await LoadAccount(); };
            FormClosed += delegate { currentPassword.Clear(); email.Clear(); };
        }
        /// <summary>
        /// A missing or non-dictionary "station" entry leaves the call-sign box as it was. Username
        /// and email are always overwritten with whatever RemoteJson.Text returns.
        /// </summary>
        async Task LoadAccount() {
            try {
                using (RemoteApi api = new RemoteApi(options.Server)) {
                    Dictionary<string, object> snapshot = await api.Request("account", null, login.Token);
                    // The dialog can be closed while the request is awaited. Touching its disposed
                    // controls afterwards would throw, so every await in this class is followed by
                    // this check.
                    if (IsDisposed) return;
                    usernameValue.Text = RemoteJson.Text(snapshot, "username");
                    email.Text = RemoteJson.Text(snapshot, "email");
                    object value;
                    if (snapshot.TryGetValue("station", out value) && value is Dictionary<string, object>)
                        callSign.Text = RemoteJson.Text((Dictionary<string, object>)value, "name");
                }
            } catch (Exception ex) {
                if (!IsDisposed) status.Text = ex.Message;
            }
        }
        async Task SaveCallSign() {
            // Disabling the button stops a second click from starting an overlapping request. The
            // finally block re-enables it on success and on failure alike, unless the form is
            // gone.
            saveCallSign.Enabled = false;
            try {
                using (RemoteApi api = new RemoteApi(options.Server)) {
                    // The trimmed text is taken once, then sent here and stored below, so the local
                    // name matches the server's even if the box is edited while the request runs.
                    string name = callSign.Text.Trim();
                    Dictionary<string, object> result = await api.Request("stations", new { name }, login.Token);
                    if (IsDisposed) return;
                    // The station id the server returns replaces the session's StationId, and the
                    // trimmed name becomes the local StationName.
                    login.StationId = RemoteJson.Text(result, "id");
                    options.StationName = name;
                    status.Text = "Call Sign updated.";
                }
            } catch (Exception ex) {
                if (!IsDisposed) status.Text = ex.Message;
            } finally {
                if (!IsDisposed) saveCallSign.Enabled = true;
            }
        }
        async Task VerifyEmail() {
            // The public health check runs first, so a server without recovery reports that before
            // the password is ever sent. For example, if health's "recovery" value is anything but
            // "available", the throw below lands in the catch and its message is shown in status.
            sendEmail.Enabled = false;
            try {
                using (RemoteApi api = new RemoteApi(options.Server)) {
                    Dictionary<string, object> health = await api.Request("health", null, null);
                    if (IsDisposed) return;
                    if (RemoteJson.Text(health, "recovery") != "available")
                        throw new InvalidOperationException("Email verification is not activated yet. Contact help@support.example.");
                    Dictionary<string, object> result = await api.Request("account/recovery-email",
                        new { email = email.Text.Trim(), password = currentPassword.Text }, login.Token);
                    if (IsDisposed) return;
                    // The password is cleared as soon as the request succeeds, before the session
                    // is dropped and the form closes.
                    currentPassword.Clear();
                    status.Text = RemoteJson.Text(result, "message");
                    RemoteSessionStore.Clear();
                    login.Token = "";
                    login.Expires = 0;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            } catch (Exception ex) {
                if (!IsDisposed) status.Text = ex.Message;
            } finally {
                if (!IsDisposed) sendEmail.Enabled = true;
            }
        }
    }
}
