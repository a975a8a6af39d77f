/*
 * Edits settings 0, 1, 18 and 10 of the main window's array and opens remote access. A save writes
 * the values, reads the array back and shows it again, so the fields and MainWindow.ApplySettings
 * both get what AppSettings kept after validation. Remote Access passes an accepted
 * RemoteAccessDialog's options and login to MainWindow.ApplyRemote while this dialog stays open.
 */
using System.Drawing;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalneNo {
    /// <summary>
    /// Serial port, baud, meter style and temperature unit. Save writes the settings, reads them
    /// back through AppSettings' validation and applies them to the main window at once.
    /// </summary>
    internal sealed class SetupDialog : ChromeDialog {
        readonly MainWindow window;
        // Editable, so a port that GetPortNames does not list (a pseudo-terminal) can be typed.
        readonly ComboBox port = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDown, MaxLength = 32 };
        readonly ComboBox baud = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDown };
        /// <summary>
        /// Fixed lists, so style and unit can only be the strings that ShowStyle and UpdateReadings
        /// test for.
        /// </summary>
        readonly ComboBox style = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox unit = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly Button save = new Button() { Text = "Save" };
        readonly Label status = new Label() { ForeColor = Color.LightSkyBlue };

        internal SetupDialog(MainWindow owner) {
            window = owner;
            SubscriptionUi.Style(this, "Setup", 290);
            port.Items.AddRange(SerialPort.GetPortNames());
            baud.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            style.Items.AddRange(new object[] { "BARS", "SSB", "ANALOG" });
            unit.Items.AddRange(new object[] { "C", "F" });
            SubscriptionUi.Row(this, "Serial port", port, 20);
            SubscriptionUi.Row(this, "Baud", baud, 62);
            SubscriptionUi.Row(this, "Meter style", style, 104);
            SubscriptionUi.Row(this, "Temperature unit", unit, 146);
            ShowSettings(AppSettings.Read());
            save.Bounds = new Rectangle(20, 192, 160, 33);
            Button remote = new Button() { Text = "Remote Access", Bounds = new Rectangle(190, 192, 170, 33) };
            Button close = new Button() { Text = "Close", Bounds = new Rectangle(370, 192, 165, 33) };
            ContentPanel.Controls.AddRange(new Control[] { save, remote, close });
            status.Bounds = new Rectangle(20, 232, 515, 50);
            ContentPanel.Controls.Add(status);
            save.Click += async delegate { await Save(); };
            close.Click += delegate { Close(); };
            remote.Click += async delegate {
                using (RemoteAccessDialog dialog = new RemoteAccessDialog(RemoteOptions.Read())) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) await window.ApplyRemote(dialog.Options, dialog.Login);
                }
            };
        }

        void ShowSettings(string[] settings) { port.Text = settings[0]; baud.Text = settings[1]; style.SelectedItem = settings[18]; unit.SelectedItem = settings[10]; }

        /// <summary>
        /// When the write failed, the dialog stays open with AppSettings.SaveWarning; the settings
        /// still apply for this session.
        /// </summary>
        async Task Save() {
            // Starts from the stored array, so the entries this dialog does not edit, such as
            // themes and window size, keep their stored values.
            string[] settings = AppSettings.Read();
            settings[0] = port.Text.Trim(); settings[1] = baud.Text.Trim(); settings[18] = (string)style.SelectedItem; settings[10] = (string)unit.SelectedItem;
            AppSettings.Write(settings);
            settings = AppSettings.Read();
            ShowSettings(settings);
            // Save stays disabled while the main window applies the settings, which may wait for
            // USB to stop. The dialog can be closed during that wait, hence the IsDisposed check
            // before it is touched again.
            save.Enabled = false;
            await window.ApplySettings(settings);
            if (IsDisposed) return;
            save.Enabled = true;
            if (AppSettings.SaveWarning != null) { status.Text = AppSettings.SaveWarning; return; }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
