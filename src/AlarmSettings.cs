using System;
using System.Drawing;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// Shows a device's alarm settings, read from the device when the window opens.
    /// </summary>
    public class AlarmSettings : Form
    {
        private TextBox alarmTextBox;
        private Button closeButton;
        private TViewDownloadAction _action;

        public AlarmSettings(int device_data_id)
        {
            alarmTextBox = new TextBox();
            alarmTextBox.Multiline = true;
            alarmTextBox.ReadOnly = true;
            alarmTextBox.ScrollBars = ScrollBars.Both;
            alarmTextBox.Location = new Point(12, 12);
            alarmTextBox.Size = new Size(420, 250);
            alarmTextBox.Text = "Reading alarm settings from the device...";
            closeButton = new Button();
            closeButton.Text = "Close";
            closeButton.Location = new Point(357, 270);
            closeButton.Click += new EventHandler(closeButton_Click);
            Controls.AddRange(new Control[] { alarmTextBox, closeButton });
            CancelButton = closeButton;
            ClientSize = new Size(444, 305);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Alarm Settings for " + DeviceDatabase.Instance.DeviceName(device_data_id);
            FormClosed += new FormClosedEventHandler(AlarmSettings_FormClosed);

            _action = new TViewDownloadAction(device_data_id, null);
            _action.DownloadAlarmInfo = true;
            HandleCreated += delegate { _action.BeginExecute(action_Complete); };
        }

        /// <summary>
        /// Called on the action's thread.
        /// </summary>
        private void action_Complete(TViewDownloadAction action, Exception e)
        {
            string text;
            if (e != null)
                text = "Unable to read the alarm settings: " + e.Message;
            else if (action.AlarmInfo == null)
                text = "Unknown alarm settings";
            else
                text = action.AlarmInfo.ToString();
            try
            {
                BeginInvoke(new MethodInvoker(delegate { alarmTextBox.Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine); }));
            }
            catch (InvalidOperationException)
            {
                // The window closed before the reply came.
            }
        }

        private void AlarmSettings_FormClosed(object sender, FormClosedEventArgs e)
        {
            _action.AbortActions(true);
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
