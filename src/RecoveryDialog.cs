/*
 * Serves two flows, chosen by enroll. One changes the signed-in account's recovery email using the
 * email and current password, with the session token. The other requests a password reset while
 * signed out using the username and email, with no token. Both first require the server's health
 * "recovery" value to be "available". On success the reply message is shown, the password box is
 * cleared and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalneNo {
    internal sealed class RecoveryDialog : ChromeDialog {
        readonly RemoteOptions options;
        readonly RemoteLogin login;
        readonly bool changeEmail;
		readonly TextBox username = new TextBox() { MaxLength = 40 };
        readonly TextBox email = new TextBox() { MaxLength = 254 };
        readonly TextBox password = new TextBox() { UseSystemPasswordChar = true, MaxLength = 128 };
        readonly Button send = new Button() { Text = "Send email" };
        readonly Label status = new Label() { ForeColor = Color.LightSkyBlue };

        internal RecoveryDialog(RemoteOptions selected, RemoteLogin session, bool enroll) {
            options = selected;
            login = session;
            changeEmail = enroll;
            SubscriptionUi.Style(this, enroll ? "DALTELIN - Recovery Email" : "DALTELIN - Forgot Password", 285);
			// The username is filled in for both flows, although its box is only placed on the
			// form when enroll is false.
			username.Text = selected.Username;
            ContentPanel.Controls.Add(new Label() { Text = enroll ?
                "Enter your current password and confirm the link sent to your email." :
                "Enter your username and the recovery email registered to your account.",
				Bounds = new Rectangle(20, 20, 515, 48) });
            // Only two of the three text boxes are added to the form, and the one left out is
            // never shown.
            if (enroll) {
                SubscriptionUi.Row(this, "Recovery email", email, 85);
                SubscriptionUi.Row(this, "Current password", password, 127);
            } else {
                SubscriptionUi.Row(this, "Username", username, 85);
                SubscriptionUi.Row(this, "Recovery email", email, 127);
            }
            send.Bounds = new Rectangle(20, 180, 330, 33);
            ContentPanel.Controls.Add(send);
            Button cancel = new Button() { Text = "Close", Bounds = new Rectangle(365, 180, 170, 33) };
            ContentPanel.Controls.Add(cancel);
            cancel.Click += delegate { Close(); };
			status.Bounds = new Rectangle(20, 220, 515, 58);
			ContentPanel.Controls.Add(status);
            send.Click += async delegate { await Send(); };
            FormClosed += delegate { password.Clear(); email.Clear(); };
        }

        async Task Send() {
            send.Enabled = false;
            try {
                using (RemoteApi api = new RemoteApi(options.Server)) {
                    Dictionary<string, object> health = await api.Request("health", null, null);
                    if (IsDisposed) return;
                    if (RemoteJson.Text(health, "recovery") != "available")
                        throw new InvalidOperationException("Email recovery is not activated yet. Contact help@support.example.");
					Dictionary<string, object> result;
					// In the enroll flow the session token authorises the call. In the reset flow
					// null is sent, since the user is not signed in.
					if (changeEmail) {
						result = await api.Request("account/recovery-email",
							new { email = email.Text.Trim(), password = password.Text }, login.Token);
                    } else {
                        result = await api.Request("auth/request-reset",
                            new { username = username.Text.Trim(), email = email.Text.Trim() }, null);
                    }
                    if (IsDisposed) return;
                    // The password is cleared after either request succeeds. In the reset flow the
                    // box is already empty, so this changes nothing there.
                    password.Clear();
                    status.Text = RemoteJson.Text(result, "message");
                }
            } catch (Exception ex) {
                if (!IsDisposed) status.Text = ex.Message;
            } finally {
                if (!IsDisposed) send.Enabled = true;
            }
        }
    }
}
