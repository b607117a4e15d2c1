/*
 * Shows the email alert log as a scrolling stack of labels in a single shared window. On
 * construction the window registers its shutdown with TViewExit, builds its controls and walks the
 * log with CopyAlertOperator. That operator turns each alert into a label whose color and suffix
 * follow the message state, with the body as its tooltip. The Instance property creates the window
 * on demand under a lock; closing the window or shutting down clears it, so a later access builds
 * a new window holding the log as it then stands.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TView
{
    public partial class EmailAlertHistoryWindow : Form
    {
        /// <summary>
        /// Visitor passed to EmailAlertLog.apply_operator; it runs while the log's lock is held and
        /// places labels one under another in log order, oldest first.
        /// </summary>
        private class CopyAlertOperator : EmailAlertLog.Operator
        {
            private EmailAlertHistoryWindow _window;
            /// <summary>
            /// Top of the next label within the panel, grown by each added label's height.
            /// </summary>
            private int _y;

            public CopyAlertOperator(EmailAlertHistoryWindow window)
            {
                _window = window;
                _y = 0;
            }

            public override void apply(EmailAlertLog.Alert alert)
            {
                string alert_name = "Unknown Alert";
                string alert_body = "";

                // An alarm takes precedence over a plain message, and the alarm is then read
                // through the Message type for body, summary, retries and sent time.
                EmailAlertQueue.Message message = null;

                if (alert.Message != null)
                    message = alert.Message;
                if (alert.Alarm != null)
                    message = alert.Alarm;

                alert_body = message.Body;
                alert_name = message.Summary + ", generated " + alert.AddedDateTime.ToString(); ;

                Label alert_label = new Label();
                alert_label.Name = "Label for " + alert_name;
                alert_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                alert_label.AutoSize = true;
                alert_label.Text = alert_name;
                // normal_color holds the panel background captured by the window's constructor.
                alert_label.BackColor = normal_color;

                _window.toolTip.SetToolTip(alert_label, alert_body);

                EmailAlertQueue.Message.MessageState status = EmailAlertQueue.Message.MessageState.INIT;

                if (alert.Alarm != null)
                    status = alert.Alarm.State;
                else if (alert.Message != null)
                    status = alert.Message.State;

                // Failure states are drawn bold red, SENT green and all others black; every state
                // except INIT appends its name in parentheses, e.g. SEND_FAILED with 3 retries
                // ends in " (email send failed after 3 tries)".
                switch (status)
                {
                    case EmailAlertQueue.Message.MessageState.INIT:
                        alert_label.ForeColor = Color.Black;
                        alert_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        break;
                    case EmailAlertQueue.Message.MessageState.DOWNLOAD_QUEUED:
                        alert_label.ForeColor = Color.Black;
                        alert_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        alert_label.Text = alert_label.Text + " (download of alarm settings queued)";
                        break;
                    case EmailAlertQueue.Message.MessageState.DOWNLOADING:
                        alert_label.ForeColor = Color.Black;
                        alert_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        alert_label.Text = alert_label.Text + " (downloading alarm settings)";
                        break;
                    case EmailAlertQueue.Message.MessageState.QUEUED:
                        alert_label.ForeColor = Color.Black;
                        alert_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        alert_label.Text = alert_label.Text + " (email queued)";
                        break;
                    case EmailAlertQueue.Message.MessageState.QUEUE_FAILED:
                        alert_label.ForeColor = Color.Red;
                        alert_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        alert_label.Text = alert_label.Text + " (email queue failed)";
                        break;
                    case EmailAlertQueue.Message.MessageState.SENDING:
                        alert_label.ForeColor = Color.Black;
                        alert_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        alert_label.Text = alert_label.Text + " (sending email)";
                        break;
                    case EmailAlertQueue.Message.MessageState.SEND_FAILED:
                        alert_label.ForeColor = Color.Red;
                        alert_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        alert_label.Text = alert_label.Text + " (email send failed";
                        if (message != null)
                            alert_label.Text = alert_label.Text + " after " + message.Retries.ToString() + " tries";
                        alert_label.Text = alert_label.Text + ")";
                        break;
                    case EmailAlertQueue.Message.MessageState.SENT:
                        alert_label.ForeColor = Color.Green;
                        alert_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        alert_label.Text = alert_label.Text + " (email sent";
                        if (message != null)
                            alert_label.Text = alert_label.Text + " " + message.Sent.ToString();
                        alert_label.Text = alert_label.Text + ")";
                        break;
                }

                // Places this label at the running offset and moves the offset down by its height
                // so the next label sits directly beneath it.
                alert_label.Location = new Point(0, _y);
                _y += alert_label.Height;

                _window.alertPanel.Controls.Add(alert_label);
            }
        }

        /// <summary>
        /// Guards creation and clearing of the shared window instance.
        /// </summary>
        private static object syncRoot = new Object();
        private static Color normal_color = new Color();
        private static Color highlight_color = Color.LightBlue;

        /// <summary>
        /// Marked volatile so the unlocked first check in Instance sees an assignment made by
        /// another thread.
        /// </summary>
        private static volatile EmailAlertHistoryWindow instance;

        /// <summary>
        /// Reads the panel's back color after InitializeComponent so the labels match the panel,
        /// then fills the panel from the log.
        /// </summary>
        public EmailAlertHistoryWindow()
        {
            TViewExit.AddCallback(this.Shutdown);

            InitializeComponent();

            normal_color = alertPanel.BackColor;

            CopyToTextBox();
        }

        public static bool IsInitialized
        {
            get
            {
                return instance != null;
            }
        }

        /// <summary>
        /// Double-checked creation: the outer test skips the lock once a window exists, and the
        /// inner test stops two threads that both saw null from building two windows.
        /// </summary>
        public static EmailAlertHistoryWindow Instance
        {
            get 
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        { 
                            instance = new EmailAlertHistoryWindow();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Each access goes through Instance, so a closed window is replaced by a fresh one built
        /// from the current log before it is shown; a minimized window is restored to normal.
        /// </summary>
        public static void ShowWindow()
        {
            Instance.Visible = true;
            Instance.Opacity = 100;
            Instance.Activate();           
            if (Instance.WindowState == FormWindowState.Minimized)
                Instance.WindowState = FormWindowState.Normal;
            Instance.BringToFront();
        }

        /// <summary>
        /// Clearing the reference here lets the next Instance access build a new window instead of
        /// handing back the closed one.
        /// </summary>
        private void EmailAlertHistoryWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            lock (syncRoot)
            {
                instance = null;
            }
        }
 

        /// <summary>
        /// Suspends panel layout while the labels are added and resumes it once every alert has
        /// been copied.
        /// </summary>
        private void CopyToTextBox()
        {
            alertPanel.SuspendLayout();
            EmailAlertLog.apply_operator(new CopyAlertOperator(this));
            alertPanel.ResumeLayout();
        }

        /// <summary>
        /// Exit callback registered in the constructor; any exception while closing is written to
        /// the console and not rethrown.
        /// </summary>
        private void Shutdown()
        {
            try
            {
                this.Close();

                lock (syncRoot)
                {
                    instance = null;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
