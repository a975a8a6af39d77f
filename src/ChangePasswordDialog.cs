/*
 * Collects the current, new and confirmation passwords and checks them locally. It then confirms
 * that the server supports password changes before sending the change with the session token. On
 * success the dialog closes with DialogResult.OK, and the password boxes are emptied whenever it
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalneNo {
    internal sealed class ChangePasswordDialog : ChromeDialog {
        readonly RemoteOptions options;
        readonly RemoteLogin login;
        readonly TextBox current = new TextBox() { UseSystemPasswordChar = true, MaxLength = 128 };
        readonly TextBox next = new TextBox() { UseSystemPasswordChar = true, MaxLength = 128 };
        readonly TextBox confirm = new TextBox() { UseSystemPasswordChar = true, MaxLength = 128 };
        readonly Button save = new Button() { Text = "Change Password" };
        readonly Label status = new Label() { ForeColor = Color.LightSkyBlue };

        internal ChangePasswordDialog(RemoteOptions selected, RemoteLogin session) {
            options = selected;
            login = session;
            SubscriptionUi.Style(this, "DALTELIN - Change Password", 315);
            SubscriptionUi.Row(this, "Current password", current, 25);
            SubscriptionUi.Row(this, "New password", next, 67);
            SubscriptionUi.Row(this, "Confirm password", confirm, 109);
            ContentPanel.Controls.Add(new Label() { Text = "Use 12–128 characters. You will need to sign in again after changing it.",
				Bounds = new Rectangle(20, 150, 515, 36) });
            save.Bounds = new Rectangle(20, 194, 330, 33);
            ContentPanel.Controls.Add(save);
            Button cancel = new Button() { Text = "Close", Bounds = new Rectangle(365, 194, 170, 33) };
            ContentPanel.Controls.Add(cancel);
			status.Bounds = new Rectangle(20, 237, 515, 57);
			ContentPanel.Controls.Add(status);
            save.Click += async delegate { await Save(); };
            cancel.Click += delegate { Close(); };
            FormClosed += delegate { current.Clear(); next.Clear(); confirm.Clear(); };
        }

        /// <summary>
        /// The local checks run in order, and the first one that fails sets status and returns
        /// before the button is disabled. For example, a new password of 8 characters stops at the
        /// length check even when the confirmation differs. Only the current password is tested for
        /// being blank or whitespace.
        /// </summary>
        async Task Save() {
            if (string.IsNullOrWhiteSpace(current.Text)) { status.Text = "Enter your current password."; return; }
            if (next.Text.Length < 12 || next.Text.Length > 128) { status.Text = "Use a 12–128 character password."; return; }
            if (next.Text != confirm.Text) { status.Text = "The new passwords do not match."; return; }
            if (next.Text == current.Text) { status.Text = "Choose a new password different from your current password."; return; }
			save.Enabled = false;
			try {
				using (RemoteApi api = new RemoteApi(options.Server)) {
					Dictionary<string, object> health = await api.Request("health", null, null);
					if (IsDisposed) return;
					// The "accountPasswordChange" health flag gates the request, so a server
					// without the feature gets an explanation instead of the account/password
					// call.
					if (!RemoteJson.Flag(health, "accountPasswordChange"))
						throw new InvalidOperationException("Password changes are not enabled on this server yet. Update the DALTELIN remote server, then try again.");
					Dictionary<string, object> result = await api.Request("account/password",
						new { currentPassword = current.Text, newPassword = next.Text }, login.Token);
					if (IsDisposed) return;
					// The server's message is set just before the form closes, and the button is
					// not re-enabled because the form is then disposed.
					status.Text = RemoteJson.Text(result, "message");
					DialogResult = DialogResult.OK;
					Close();
				}
            } catch (Exception ex) {
                if (!IsDisposed) status.Text = ex.Message;
            } finally {
                if (!IsDisposed) save.Enabled = true;
            }
        }
    }
}
