/*
 * Shows one reusable dialog for the e-mail alert settings. The controls are loaded from
 * EmailAlertSingleton.Instance when the window is built, and Save copies every value back, so the
 * window keeps no settings of its own. AddRow lays the controls out on a fixed grid, and
 * UpdateEnabled ties the SMTP fields to the delivery choice. The test button saves before it
 * sends. The certificate prompt is hooked into the singleton once per process, not once per
 * window.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// Edits the e-mail alert settings. Each value goes through EmailAlertSingleton's setters,
    /// which save the settings.
    /// </summary>
    public class EmailAlertWindow : Form
    {
        private static object syncRoot = new Object();
        private static volatile EmailAlertWindow instance;
        /// <summary>
        /// Set after the first window subscribes the prompt, so later windows skip the
        /// subscription; each extra subscription would add another call to the prompt.
        /// </summary>
        private static bool certificate_prompt_wired = false;

        private CheckBox alertsEnabledCheckBox;
        private TextBox sendToTextBox;
        private TextBox replyToTextBox;
        private TextBox subjectTextBox;
        private TextBox bodyTextBox;
        private RadioButton directRadioButton;
        private RadioButton smtpRadioButton;
        private TextBox smtpServerTextBox;
        private NumericUpDown smtpPortUpDown;
        private CheckBox sslCheckBox;
        private CheckBox defaultCredentialsCheckBox;
        private TextBox usernameTextBox;
        private TextBox passwordTextBox;
        /// <summary>
        /// True once the user has edited the password box, so Save writes a password only when one
        /// was typed.
        /// </summary>
        private bool _password_changed;
        private int _row;

        public static void ShowWindow()
        {
            lock (syncRoot)
            {
                // A closed window is disposed, so it is rebuilt; a window that is only hidden or
                // minimized is shown again with its unsaved edits.
                if (instance == null || instance.IsDisposed)
                    instance = new EmailAlertWindow();
            }
            instance.Visible = true;
            if (instance.WindowState == FormWindowState.Minimized)
                instance.WindowState = FormWindowState.Normal;
            instance.Activate();
            instance.BringToFront();
        }

        /// <summary>
        /// Asks whether to trust an SMTP server's certificate that did not verify.
        /// </summary>
        private static bool StoreX509CertificateException(object sender, X509Certificate certificate, X509Chain chain)
        {
            // Only an explicit Yes trusts the certificate; No, closing the prompt or any other
            // result returns false.
            return X509CertificateExceptionForm.Show(null, "The e-mail server's certificate could not be verified.", certificate) == DialogResult.Yes;
        }

        private Control AddRow(string label, Control control)
        {
            Label l = new Label();
            l.Text = label;
            // The label sits 3 pixels lower than its control so the text lines up: for row 2 the
            // label is at y 71 and the control at y 68.
            l.Location = new Point(12, 15 + 28 * _row);
            l.AutoSize = true;
            control.Location = new Point(170, 12 + 28 * _row);
            // Text-like controls get a fixed 300-pixel width, while check boxes and radio buttons
            // size to their caption.
            if (!(control is CheckBox) && !(control is RadioButton))
                control.Width = 300;
            else
                control.AutoSize = true;
            Controls.Add(l);
            Controls.Add(control);
            _row++;
            return control;
        }

        private EmailAlertWindow()
        {
            EmailAlertSingleton alert = EmailAlertSingleton.Instance;
            lock (syncRoot)
            {
                if (!certificate_prompt_wired)
                    alert.StoreX509CertificateException += new EmailAlert.StoreX509CertificateExceptionDelegate(StoreX509CertificateException);
                certificate_prompt_wired = true;
            }

            alertsEnabledCheckBox = (CheckBox)AddRow("Alerts", new CheckBox() { Text = "Send e-mail alerts", Checked = alert.AlertsEnabled });
            sendToTextBox = (TextBox)AddRow("Send to", new TextBox() { Text = alert.SendTo });
            replyToTextBox = (TextBox)AddRow("Reply-to address", new TextBox() { Text = alert.ReplyToAddress });
            subjectTextBox = (TextBox)AddRow("Subject", new TextBox() { Text = alert.Subject });
            bodyTextBox = (TextBox)AddRow("Footer", new TextBox() { Text = alert.Body, Multiline = true, Height = 50 });
            // Skips a row because the 50-pixel footer box runs from y 124 to 174, and without the
            // gap the next control at y 152 would overlap it.
            _row++;
            directRadioButton = (RadioButton)AddRow("Delivery", new RadioButton() { Text = "Send directly to the recipients' mail servers", Checked = !alert.UseSmtpServer });
            smtpRadioButton = (RadioButton)AddRow("", new RadioButton() { Text = "Send through an SMTP server", Checked = alert.UseSmtpServer });
            smtpServerTextBox = (TextBox)AddRow("SMTP server", new TextBox() { Text = alert.SmtpServer });
            // Minimum and Maximum are set before Value, and the stored port is clamped to 1
            // through 65535, because NumericUpDown throws when Value is out of range. A stored 0
            // becomes 1, and a port such as 587 would exceed the default Maximum of 100 if Value
            // came first.
            smtpPortUpDown = (NumericUpDown)AddRow("SMTP port", new NumericUpDown() { Minimum = 1, Maximum = 65535, Value = Math.Max(1, Math.Min(65535, alert.SmtpPort)) });
            sslCheckBox = (CheckBox)AddRow("", new CheckBox() { Text = "Use SSL", Checked = alert.SmtpUseSSL });
            defaultCredentialsCheckBox = (CheckBox)AddRow("", new CheckBox() { Text = "Use default credentials", Checked = alert.SmtpUseDefaultCredentials });
            usernameTextBox = (TextBox)AddRow("User name", new TextBox() { Text = alert.SmtpUsername });
            passwordTextBox = (TextBox)AddRow("Password", new TextBox() { PasswordChar = '*' });
            if (alert.SmtpPassword.Length > 0)
                passwordTextBox.Text = "********";
            // The stored password is never shown; eight stars only mark that one exists. The flag
            // is reset after the stars are set and before the handler is attached, so only the
            // user's own typing counts as a change. Leaving the box alone keeps the stored
            // password, while clearing it counts as a change.
            _password_changed = false;
            passwordTextBox.TextChanged += delegate { _password_changed = true; };
            // Only the SMTP button is watched, because checking either radio button unchecks the
            // other, so this handler fires on every switch.
            smtpRadioButton.CheckedChanged += delegate { UpdateEnabled(); };
            defaultCredentialsCheckBox.CheckedChanged += delegate { UpdateEnabled(); };
            UpdateEnabled();

            // The buttons go below the last row: with 14 rows used they sit at y 412, and the
            // client height is 452.
            Button testButton = new Button() { Text = "Send Test", Location = new Point(170, 20 + 28 * _row), Width = 90 };
            testButton.Click += new EventHandler(testButton_Click);
            Button saveButton = new Button() { Text = "Save", Location = new Point(300, 20 + 28 * _row) };
            saveButton.Click += delegate { Save(); Close(); };
            Button cancelButton = new Button() { Text = "Cancel", Location = new Point(395, 20 + 28 * _row) };
            cancelButton.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { testButton, saveButton, cancelButton });
            CancelButton = cancelButton;
            ClientSize = new Size(484, 60 + 28 * _row);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Text = "Email Alert Setup";
        }

        private void UpdateEnabled()
        {
            bool smtp = smtpRadioButton.Checked;
            smtpServerTextBox.Enabled = smtp;
            smtpPortUpDown.Enabled = smtp;
            sslCheckBox.Enabled = smtp;
            defaultCredentialsCheckBox.Enabled = smtp;
            usernameTextBox.Enabled = smtp && !defaultCredentialsCheckBox.Checked;
            passwordTextBox.Enabled = smtp && !defaultCredentialsCheckBox.Checked;
        }

        private void Save()
        {
            EmailAlertSingleton alert = EmailAlertSingleton.Instance;
            alert.AlertsEnabled = alertsEnabledCheckBox.Checked;
            alert.SendTo = sendToTextBox.Text;
            alert.ReplyToAddress = replyToTextBox.Text;
            alert.Subject = subjectTextBox.Text;
            alert.Body = bodyTextBox.Text;
            alert.UseSmtpServer = smtpRadioButton.Checked;
            alert.SmtpServer = smtpServerTextBox.Text;
            alert.SmtpPort = (int)smtpPortUpDown.Value;
            alert.SmtpUseSSL = sslCheckBox.Checked;
            alert.SmtpUseDefaultCredentials = defaultCredentialsCheckBox.Checked;
            alert.SmtpUsername = usernameTextBox.Text;
            // The flag is cleared afterwards, so a later Save from the same window, such as Save
            // after a test, does not write the same password again.
            if (_password_changed)
                alert.SmtpPassword = StringEncrypt.ToSecureString(passwordTextBox.Text);
            _password_changed = false;
            Debug.log(GetType().ToString() + " saved");
        }

        private void testButton_Click(object sender, EventArgs e)
        {
            // Saves first so the test uses exactly what is on screen; those values stay saved even
            // if the window is then cancelled.
            Save();
            Cursor = Cursors.WaitCursor;
            try
            {
                EmailAlertSingleton.Send("This is a test of the TView e-mail alerts.");
                MessageBox.Show(this, "The test e-mail was sent.", "Email Alert Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // An exception from the send is shown by its message instead of escaping the click
                // handler.
                MessageBox.Show(this, ex.Message, "Email Alert Test failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }
    }
}
