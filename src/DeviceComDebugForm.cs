/*
 * Shows a device connection's traffic and downloaded items in a window that exists from
 * construction but stays hidden until FormVisible shows it. SetDeviceCom subscribes to a
 * DeviceCom's stream-change and download events and passes that device's stream to SetStream,
 * which points the stream's send and receive text box properties at this form's boxes; detaching
 * clears those properties and unsubscribes. Download results may arrive on any thread and are
 * marshalled to the UI thread, where a box is cleared and refilled. A user's close only hides the
 * form; CloseForm detaches everything and really closes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using System.IO;

namespace TView
{
    public class DeviceComDebugForm : Form
    {
        private TextBox SendTextBox { get { return sentTextBox; } set { sentTextBox = value; } }
        private TextBox ReceiveTextBox { get { return chatterTextBox; } set { chatterTextBox = value; } }
        private TextBox ReceiveAsciiTextBox { get { return headerTextBox; } set { headerTextBox = value; } }
        private TextBox ReceiveBinaryTextBox { get { return dataTextBox; } set { dataTextBox = value; } }

        public delegate void DeviceOpenedDelegate(DeviceComDebugForm sender);
        public delegate void DeviceClosedDelegate(DeviceComDebugForm sender);
        public event DeviceOpenedDelegate DeviceOpenedEvent;
        public event DeviceClosedDelegate DeviceClosedEvent;

        private TextBox headerTextBox;
        private TextBox dataTextBox;
        private TextBox sentTextBox;
        private TextBox chatterTextBox;
        private Label headerLabel;
        private Label dataLabel;
        private Label sentLabel;
        private Label chatterLabel;
        private Label deviceInfoLabel;
        private TextBox deviceInfoTextBox;
        private TextBox sensorInfoTextBox;
        private Label sensorInfoLabel;
        private TextBox alarmInfoTextBox;
        private Label alarmInfoLabel;
        private TextBox debugInfoTextBox;
        private Label debugInfoLabel;
        private TextBox downloadItemTextBox;
        private Label downloadLabel;

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the traffic boxes in two rows at the top, four read-only info boxes below them
        /// and the download box across the bottom. The designer's Opacity 0 and ShowInTaskbar false
        /// make the form start out hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.headerTextBox = new System.Windows.Forms.TextBox();
            this.dataTextBox = new System.Windows.Forms.TextBox();
            this.sentTextBox = new System.Windows.Forms.TextBox();
            this.chatterTextBox = new System.Windows.Forms.TextBox();
            this.headerLabel = new System.Windows.Forms.Label();
            this.dataLabel = new System.Windows.Forms.Label();
            this.sentLabel = new System.Windows.Forms.Label();
            this.chatterLabel = new System.Windows.Forms.Label();
            this.deviceInfoLabel = new System.Windows.Forms.Label();
            this.deviceInfoTextBox = new System.Windows.Forms.TextBox();
            this.sensorInfoTextBox = new System.Windows.Forms.TextBox();
            this.sensorInfoLabel = new System.Windows.Forms.Label();
            this.alarmInfoTextBox = new System.Windows.Forms.TextBox();
            this.alarmInfoLabel = new System.Windows.Forms.Label();
            this.debugInfoTextBox = new System.Windows.Forms.TextBox();
            this.debugInfoLabel = new System.Windows.Forms.Label();
            this.downloadItemTextBox = new System.Windows.Forms.TextBox();
            this.downloadLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // headerTextBox
            // 
            this.headerTextBox.Location = new System.Drawing.Point(12, 32);
            this.headerTextBox.Multiline = true;
            this.headerTextBox.Name = "headerTextBox";
            this.headerTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.headerTextBox.Size = new System.Drawing.Size(335, 76);
            this.headerTextBox.TabIndex = 0;
            // 
            // dataTextBox
            // 
            this.dataTextBox.Location = new System.Drawing.Point(353, 32);
            this.dataTextBox.Multiline = true;
            this.dataTextBox.Name = "dataTextBox";
            this.dataTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.dataTextBox.Size = new System.Drawing.Size(350, 76);
            this.dataTextBox.TabIndex = 1;
            // 
            // sentTextBox
            // 
            this.sentTextBox.Location = new System.Drawing.Point(12, 134);
            this.sentTextBox.Multiline = true;
            this.sentTextBox.Name = "sentTextBox";
            this.sentTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.sentTextBox.Size = new System.Drawing.Size(335, 60);
            this.sentTextBox.TabIndex = 2;
            // 
            // chatterTextBox
            // 
            this.chatterTextBox.Location = new System.Drawing.Point(353, 134);
            this.chatterTextBox.Multiline = true;
            this.chatterTextBox.Name = "chatterTextBox";
            this.chatterTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.chatterTextBox.Size = new System.Drawing.Size(350, 60);
            this.chatterTextBox.TabIndex = 3;
            // 
            // headerLabel
            // 
            this.headerLabel.AutoSize = true;
            this.headerLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.headerLabel.Location = new System.Drawing.Point(134, 9);
            this.headerLabel.Name = "headerLabel";
            this.headerLabel.Size = new System.Drawing.Size(62, 20);
            this.headerLabel.TabIndex = 4;
            this.headerLabel.Text = "Header";
            // 
            // dataLabel
            // 
            this.dataLabel.AutoSize = true;
            this.dataLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dataLabel.Location = new System.Drawing.Point(492, 9);
            this.dataLabel.Name = "dataLabel";
            this.dataLabel.Size = new System.Drawing.Size(44, 20);
            this.dataLabel.TabIndex = 5;
            this.dataLabel.Text = "Data";
            // 
            // sentLabel
            // 
            this.sentLabel.AutoSize = true;
            this.sentLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.sentLabel.Location = new System.Drawing.Point(144, 111);
            this.sentLabel.Name = "sentLabel";
            this.sentLabel.Size = new System.Drawing.Size(43, 20);
            this.sentLabel.TabIndex = 6;
            this.sentLabel.Text = "Sent";
            // 
            // chatterLabel
            // 
            this.chatterLabel.AutoSize = true;
            this.chatterLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chatterLabel.Location = new System.Drawing.Point(492, 111);
            this.chatterLabel.Name = "chatterLabel";
            this.chatterLabel.Size = new System.Drawing.Size(62, 20);
            this.chatterLabel.TabIndex = 7;
            this.chatterLabel.Text = "Chatter";
            // 
            // deviceInfoLabel
            // 
            this.deviceInfoLabel.AutoSize = true;
            this.deviceInfoLabel.Location = new System.Drawing.Point(53, 197);
            this.deviceInfoLabel.Name = "deviceInfoLabel";
            this.deviceInfoLabel.Size = new System.Drawing.Size(59, 13);
            this.deviceInfoLabel.TabIndex = 8;
            this.deviceInfoLabel.Text = "DeviceInfo";
            // 
            // deviceInfoTextBox
            // 
            this.deviceInfoTextBox.Location = new System.Drawing.Point(12, 213);
            this.deviceInfoTextBox.Multiline = true;
            this.deviceInfoTextBox.Name = "deviceInfoTextBox";
            this.deviceInfoTextBox.ReadOnly = true;
            this.deviceInfoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.deviceInfoTextBox.Size = new System.Drawing.Size(162, 69);
            this.deviceInfoTextBox.TabIndex = 9;
            // 
            // sensorInfoTextBox
            // 
            this.sensorInfoTextBox.Location = new System.Drawing.Point(536, 213);
            this.sensorInfoTextBox.Multiline = true;
            this.sensorInfoTextBox.Name = "sensorInfoTextBox";
            this.sensorInfoTextBox.ReadOnly = true;
            this.sensorInfoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.sensorInfoTextBox.Size = new System.Drawing.Size(167, 69);
            this.sensorInfoTextBox.TabIndex = 11;
            // 
            // sensorInfoLabel
            // 
            this.sensorInfoLabel.AutoSize = true;
            this.sensorInfoLabel.Location = new System.Drawing.Point(584, 197);
            this.sensorInfoLabel.Name = "sensorInfoLabel";
            this.sensorInfoLabel.Size = new System.Drawing.Size(58, 13);
            this.sensorInfoLabel.TabIndex = 10;
            this.sensorInfoLabel.Text = "SensorInfo";
            // 
            // alarmInfoTextBox
            // 
            this.alarmInfoTextBox.Location = new System.Drawing.Point(180, 213);
            this.alarmInfoTextBox.Multiline = true;
            this.alarmInfoTextBox.Name = "alarmInfoTextBox";
            this.alarmInfoTextBox.ReadOnly = true;
            this.alarmInfoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.alarmInfoTextBox.Size = new System.Drawing.Size(164, 69);
            this.alarmInfoTextBox.TabIndex = 13;
            // 
            // alarmInfoLabel
            // 
            this.alarmInfoLabel.AutoSize = true;
            this.alarmInfoLabel.Location = new System.Drawing.Point(238, 197);
            this.alarmInfoLabel.Name = "alarmInfoLabel";
            this.alarmInfoLabel.Size = new System.Drawing.Size(51, 13);
            this.alarmInfoLabel.TabIndex = 12;
            this.alarmInfoLabel.Text = "AlarmInfo";
            // 
            // debugInfoTextBox
            // 
            this.debugInfoTextBox.Location = new System.Drawing.Point(350, 213);
            this.debugInfoTextBox.Multiline = true;
            this.debugInfoTextBox.Name = "debugInfoTextBox";
            this.debugInfoTextBox.ReadOnly = true;
            this.debugInfoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.debugInfoTextBox.Size = new System.Drawing.Size(180, 69);
            this.debugInfoTextBox.TabIndex = 15;
            // 
            // debugInfoLabel
            // 
            this.debugInfoLabel.AutoSize = true;
            this.debugInfoLabel.Location = new System.Drawing.Point(411, 197);
            this.debugInfoLabel.Name = "debugInfoLabel";
            this.debugInfoLabel.Size = new System.Drawing.Size(57, 13);
            this.debugInfoLabel.TabIndex = 14;
            this.debugInfoLabel.Text = "DebugInfo";
            // 
            // downloadItemTextBox
            // 
            this.downloadItemTextBox.Location = new System.Drawing.Point(12, 301);
            this.downloadItemTextBox.Multiline = true;
            this.downloadItemTextBox.Name = "downloadItemTextBox";
            this.downloadItemTextBox.ReadOnly = true;
            this.downloadItemTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.downloadItemTextBox.Size = new System.Drawing.Size(691, 124);
            this.downloadItemTextBox.TabIndex = 20;
            // 
            // downloadLabel
            // 
            this.downloadLabel.AutoSize = true;
            this.downloadLabel.Location = new System.Drawing.Point(329, 285);
            this.downloadLabel.Name = "downloadLabel";
            this.downloadLabel.Size = new System.Drawing.Size(55, 13);
            this.downloadLabel.TabIndex = 22;
            this.downloadLabel.Text = "Download";
            // 
            // TViewDeviceDebugForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(715, 437);
            this.Controls.Add(this.downloadLabel);
            this.Controls.Add(this.downloadItemTextBox);
            this.Controls.Add(this.debugInfoTextBox);
            this.Controls.Add(this.debugInfoLabel);
            this.Controls.Add(this.alarmInfoTextBox);
            this.Controls.Add(this.alarmInfoLabel);
            this.Controls.Add(this.sensorInfoTextBox);
            this.Controls.Add(this.sensorInfoLabel);
            this.Controls.Add(this.deviceInfoTextBox);
            this.Controls.Add(this.deviceInfoLabel);
            this.Controls.Add(this.chatterLabel);
            this.Controls.Add(this.sentLabel);
            this.Controls.Add(this.dataLabel);
            this.Controls.Add(this.headerLabel);
            this.Controls.Add(this.chatterTextBox);
            this.Controls.Add(this.sentTextBox);
            this.Controls.Add(this.dataTextBox);
            this.Controls.Add(this.headerTextBox);
            this.Name = "TViewDeviceDebugForm";
            this.Opacity = 0D;
            this.ShowInTaskbar = false;
            this.Text = "Communcations Debug";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private TViewStream _stream;
        /// <summary>
        /// Guarded by lock(this) together with _stream, the same lock the text methods take.
        /// </summary>
        private DeviceCom _device_com;
        /// <summary>
        /// Set only by KillMe; while it is false OnClosing cancels a close and hides the form
        /// instead.
        /// </summary>
        private bool _closing;
        private List<byte[]> _receive_buffer;

        /// <summary>
        /// Show() in the constructor leaves the form hidden and without a window handle until the
        /// user opens it on the main window's thread; until then the text boxes are written
        /// directly.
        /// </summary>
        public DeviceComDebugForm()
        {
            this.InitializeComponent();
            _stream = null;
            _device_com = null;
            _closing = false;
            DeviceOpenedEvent = null;
            DeviceClosedEvent = null;
            DebugDialogClosed = null;
            _receive_buffer = new List<byte[]>();
            this.Load += new EventHandler(this.Form_Load);
            this.Show();
        }

        /// <summary>
        /// Opacity 0 keeps the form out of sight on Windows, but not on an X display without a
        /// compositor, where Show would map it: there a form meant hidden stays unmapped until
        /// FormVisible shows it.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value && Opacity != 0);
        }

        private void Form_Load(object sender, EventArgs e)
        {
            // Without a handle from the constructor, Load comes with the user's first opening,
            // which FormVisible has made visible.
            if (Opacity != 0) return;
            // Reasserts the hidden, taskbar-free state when Load comes while the form is still
            // meant to be hidden.
            this.Visible = false;
            Opacity = 0;
            ShowInTaskbar = false;
        }

        private void Form_Shown(object sensor, EventArgs e)
        {
            this.Visible = false;
            this.Opacity = 100;
        }

        public void AppendAllText(String filename)
        {
            // Each call reopens the file and creates it if missing. HEADER starts without a
            // newline; every later heading is preceded by one, so it begins its own line even when
            // the box text before it lacks a trailing newline.
            System.IO.File.AppendAllText(filename, "HEADER" + Environment.NewLine);
            System.IO.File.AppendAllText(filename, this.headerTextBox.Text);
            System.IO.File.AppendAllText(filename, Environment.NewLine + "DATA" + Environment.NewLine);
            System.IO.File.AppendAllText(filename, this.dataTextBox.Text);
            System.IO.File.AppendAllText(filename, Environment.NewLine + "SENT" + Environment.NewLine);
            System.IO.File.AppendAllText(filename, this.sentTextBox.Text);
            System.IO.File.AppendAllText(filename, Environment.NewLine + "CHATTER" + Environment.NewLine);
            System.IO.File.AppendAllText(filename, this.chatterTextBox.Text);
            System.IO.File.AppendAllText(filename, Environment.NewLine + "DEVICE_INFO" + Environment.NewLine);
            System.IO.File.AppendAllText(filename, this.deviceInfoTextBox.Text);
            System.IO.File.AppendAllText(filename, Environment.NewLine + "ALARM_INFO" + Environment.NewLine);
            System.IO.File.AppendAllText(filename, this.alarmInfoTextBox.Text);
            System.IO.File.AppendAllText(filename, Environment.NewLine + "DEBUG_INFO" + Environment.NewLine);
            System.IO.File.AppendAllText(filename, this.debugInfoTextBox.Text);
            System.IO.File.AppendAllText(filename, Environment.NewLine + "SENSOR_INFO" + Environment.NewLine);
            System.IO.File.AppendAllText(filename, this.sensorInfoTextBox.Text);
            System.IO.File.AppendAllText(filename, Environment.NewLine + "DOWNLOAD_ITEM" + Environment.NewLine);
            System.IO.File.AppendAllText(filename, this.downloadItemTextBox.Text);
        }

        /// <summary>
        /// Under Mono a text box that scrolls waits for an X event that the message loop of another
        /// UI thread may take first, and then waits for ever. Holding Mono's X lock keeps any such
        /// loop out until the text box is done.
        /// </summary>
        internal static object TextLock
        {
            get
            {
                // GetType returns null outside Mono's X11 backend and the ?. chain then yields
                // null, so elsewhere the lock falls back to this class's Type object, one lock
                // shared by every instance.
                object x_lock = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")?.GetField("XlibLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
                return x_lock ?? typeof(DeviceComDebugForm);
            }
        }

        /// <summary>
        /// Opacity and ShowInTaskbar are set together with Visible, so the form cannot show in the
        /// taskbar while invisible. The first showing makes the text boxes' windows, which scroll
        /// to the text already in them.
        /// </summary>
        public bool FormVisible
        {
            get
            {
                return this.Visible;
            }

            set
            {
              lock (TextLock)
              {
                // Under Mono a change of ShowInTaskbar makes the window again, at a new place;
                // there the designer's setting stays.
                if (value)
                {
                    if (Environment.OSVersion.Platform != PlatformID.Unix) ShowInTaskbar = true;
                    // Opacity goes nonzero before Visible is set, because SetVisibleCore passes
                    // true on only when Opacity is not 0; in the other order, showing would leave
                    // the form hidden.
                    this.Opacity = 100;
                }
                else
                {
                    if (Environment.OSVersion.Platform != PlatformID.Unix) ShowInTaskbar = false;
                    this.Opacity = 0;
                }
                this.Visible = value;
              }
            }
        }

        private void KillMe(Object o, EventArgs e)
        {
            // Detaching before Close keeps stream and device callbacks from reaching boxes that
            // are being disposed. _closing must be true before Close so that OnClosing lets the
            // close through.
            RemoveStreamEventHandlers();
            RemoveDeviceEventHandlers();
            _closing = true;
            Close();
        }

        public delegate void DebugDialogClosedDelegate(Object sender);
        public event DebugDialogClosedDelegate DebugDialogClosed;

        public void CloseForm()
        {
            if (this.IsDisposed) return;
            // Invoke waits, so the form is closed by the time CloseForm returns. WinForms passes
            // the form and EventArgs.Empty to an EventHandler invoked without arguments.
            if (this.InvokeRequired) this.Invoke(new EventHandler(KillMe));
            else KillMe(this, EventArgs.Empty);
        }


        private delegate void AddCallback(TextBox textbox, string s);

        private void AddText(TextBox textbox, string s)
        {
            if (textbox == null) return;
            if (textbox.InvokeRequired)
            {
                AddCallback d = new AddCallback(AddText);
                // BeginInvoke queues without waiting, so a device thread never blocks on the UI.
                // Calls posted from one thread run in order, which keeps a clear queued ahead of
                // the appends that follow it.
                textbox.BeginInvoke(d, new object[] { textbox, s });
            }
            else if (!textbox.IsDisposed)
            {
                // This is the same lock SetStream and the detach methods take, so a write and a
                // stream change never overlap. Both text methods take this before TextLock, in the
                // same order.
                lock (this) lock (TextLock)
                {
                    textbox.AppendText(s);
                }
            }
        }

        private delegate void RemoveCallback(TextBox textbox, int count);

        private void RemoveText(TextBox textbox, int count)
        {
            if (textbox == null || count == 0) return;
            if (textbox.InvokeRequired)
            {
                RemoveCallback d = new RemoveCallback(RemoveText);
                textbox.BeginInvoke(d, new object[] { textbox, count });
            }
            else if (!textbox.IsDisposed)
            {
                lock (this) lock (TextLock)
                {
                    // A negative count clears everything, and so does any count past the end.
                    // Otherwise the first count characters are dropped: "ABCDEF" with count 2
                    // becomes "CDEF".
                    if (count < 0 || count > textbox.TextLength) textbox.ResetText();
                    else textbox.Text = textbox.Text.Substring(count);
                }
            }
        }

        private void RemoveDeviceEventHandlers()
        {
            lock (this)
            {
                if (_device_com != null)
                {
                    // Removing with a new delegate works because delegates compare equal by target
                    // and method.
                    _device_com.StreamChanged -= new DeviceCom.StreamChangedDelegate(_device_StreamChanged);
                    _device_com.DownloadBlockComplete -= new DeviceCom.DownloadCompleteDelegate(_device_DownloadBlockComplete);
                    _device_com.DownloadComplete -= new DeviceCom.DownloadCompleteDelegate(_device_DownloadComplete);
                }
            }
        }

        public void SetDeviceCom(DeviceCom device_com)
        {
            // Detaching first means a replaced device never keeps feeding this form. A null device
            // only detaches and returns before SetStream, so the current stream stays attached.
            RemoveDeviceEventHandlers();
            lock (this)
            {
                _device_com = device_com;
                if (device_com == null) return;
                _device_com.StreamChanged += new DeviceCom.StreamChangedDelegate(_device_StreamChanged);
                _device_com.DownloadBlockComplete += new DeviceCom.DownloadCompleteDelegate(_device_DownloadBlockComplete);
                _device_com.DownloadComplete += new DeviceCom.DownloadCompleteDelegate(_device_DownloadComplete);
            }
            // Called outside the lock, because SetStream takes it again itself.
            this.SetStream(device_com.Stream);
        }

        private void _device_StreamChanged(DeviceCom sender)
        {
            // Ignores events still arriving from a device this form has been moved off.
            if (sender != _device_com) return;
            SetStream(_device_com.Stream);
        }

        private void _device_DownloadComplete(DeviceCom sender, DeviceDownloadInfo info, Exception e)
        {
            if (sender != _device_com) return;
            // GetType() == matches the exact type only, so a subclass of DeviceSensorInfoList is
            // ignored. A failed download (e set) leaves the box as it was.
            if (e == null && info.GetType() == typeof(DeviceSensorInfoList)) 
            {
                if (!this.sensorInfoTextBox.IsDisposed)
                {
                    // -1 clears the whole box. RemoveText and AddText each marshal themselves, so
                    // from a worker thread the clear and every entry are queued to the UI in that
                    // order. Entries are appended with no separator between them.
                    RemoveText(sensorInfoTextBox, -1);

                    DeviceSensorInfoList sensor_info_list = (DeviceSensorInfoList)info;
                    for (int i = 0; i < sensor_info_list.Count(); i++)
                        AddText(sensorInfoTextBox, sensor_info_list[i].ToString());
                }
            }
        }

        private void _device_DownloadBlockComplete(DeviceCom sender, DeviceDownloadInfo info, Exception e)
        {
            if (sender != _device_com) return;
            // Unlike the info-list handler, this one does not check the exception; only exact
            // DeviceSensorData blocks are shown.
            if (info.GetType() != typeof(DeviceSensorData)) return;
            UpdateSensorDataTextBoxDelegate d = new UpdateSensorDataTextBoxDelegate(UpdateSensorDataTextBox);
            // The whole rebuild goes to the UI thread as one call, so the clear and the new text
            // run back to back there.
            if (this.InvokeRequired) this.BeginInvoke(d, new Object[] { downloadItemTextBox, (DeviceSensorData)info });
            else d(downloadItemTextBox, (DeviceSensorData)info);
        }

        private void RemoveStreamEventHandlers()
        {
            lock (this)
            {
                if (_stream != null)
                {
                    // Nulling the stream's box properties stops it writing into this form. The
                    // stream object itself stays in _stream until it is replaced.
                    _stream.ReceiveAsciiTextBox = null;
                    _stream.ReceiveBinaryTextBox = null;
                    _stream.ReceiveTextBox = null;
                    _stream.SendTextBox = null;
                }
            }
        }

        public void SetStream(TViewStream stream)
        {
            RemoveStreamEventHandlers();
            lock (this)
            {
                _stream = stream;
                if (_stream == null) return;
                // The stream's ASCII output goes to the Header box, binary output to Data,
                // received text to Chatter and sent text to Sent.
                _stream.ReceiveAsciiTextBox = ReceiveAsciiTextBox;
                _stream.ReceiveBinaryTextBox = ReceiveBinaryTextBox;
                _stream.ReceiveTextBox = ReceiveTextBox;
                _stream.SendTextBox = SendTextBox;
            }
        }

        private delegate void UpdateSensorDataTextBoxDelegate(TextBox textbox, DeviceSensorData block_data);
        private void UpdateSensorDataTextBox(TextBox textbox, DeviceSensorData block_data)
        {
            // Guards a call that lands after the form has been disposed.
            if (this.IsDisposed) return;
            RemoveText(textbox, -1);
            // Builds one string with a line per item, then appends it in one call. For items A and
            // B the box gets A, newline, B, newline. An empty Items list leaves the box cleared.
            string s = "";
            for (int i = 0; i < block_data.Items.Count; i++)
                s += block_data.Items[i].ToString() + Environment.NewLine;
            AddText(textbox, s);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Raised on every close attempt, including a user's close that is turned into a hide
            // below.
            if (DebugDialogClosed != null) DebugDialogClosed(this);
            if (!_closing) 
            {
                // Cancelling keeps the form and its handle alive so it can be shown again; only a
                // close started by KillMe gets through.
                e.Cancel = true;
                FormVisible = false;
            }
        }
    }
}
