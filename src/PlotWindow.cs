/*
 * Runs the main window: it keeps the open charts as tab pages and drives downloads of sensor data
 * from connected devices into the selected chart. Three lists are kept in the same order,
 * _chart_data, tabs and tabControl1.TabPages, so one index names the same chart in each. Shared
 * singletons (the device and link databases, the download action list, the status window, the
 * temperature setting and the user info) raise events that handlers may receive off the UI thread,
 * so those handlers move to it with Invoke or BeginInvoke before they touch controls. Picking a
 * device asks it for its sensor list, and the completion of that request refills the port list and
 * date pickers; the download button then either starts an action that fills the selected chart or
 * aborts one in progress. Child windows open with this form disabled, and their close handlers
 * call Enable, which enables the form again and opens the naming window for the next unnamed
 * device in the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Ionic.Zip;

namespace TView
{
    public partial class PlotWindow : Form
    {
        /// <summary>
        /// Lets debug() post its text back onto the UI thread with BeginInvoke when it is called
        /// from another thread.
        /// </summary>
        private delegate void DebugDelegate(String text);

        /// <summary>
        /// Command-line file names. userInfoWindowClosed opens them the first time the user-info
        /// window raises Changed and then sets this to null, so later changes to the user info do
        /// not open them again.
        /// </summary>
        private string[] _args;
        private ToolTip _tip;
        /// <summary>
        /// True only while UpdateDateTimePicker is writing a picker value, so that
        /// select_custom_range can tell a value set by code from one the user typed, and does not
        /// switch the range to Custom.
        /// </summary>
        private bool _settingAutoRange;
        /// <summary>
        /// ID of the device whose naming window was opened from the unnamed queue, or -1.
        /// deviceAddWindowClosed reads it to open a download schedule for that device and then sets
        /// it back to -1.
        /// </summary>
        private int _new_device_id;
        /// <summary>
        /// Holds at most one firmware window. The menu handler closes any earlier one before it
        /// builds a new one, and the window's FormClosed handler sets this back to null.
        /// </summary>
        private FirmwareUpdateForm _firmware_update_form;
        /// <summary>
        /// The latest child window of each kind. Their close handlers read the result from these
        /// fields, so each field must still point at the window whose FormClosed is being handled.
        /// </summary>
        private DeviceManagerWindow dm;
        private DeviceSelectionWindow dsw;
        private AlarmSettings asw;
        private EditCurvesWindow ecw;
        private RemoveCurvesWindow rcw;
        private DownloadScheduleManager _download_schedule_manager;

        /// <summary>
        /// Builds the controls, then subscribes to the shared singletons. The subscriptions come
        /// after the initial control states are set, so the start-up changes do not reach handlers
        /// that would act on them.
        /// </summary>
        public PlotWindow(string[] args)
        {
            // Created before InitializeComponent, so a handler raised while the controls are built
            // finds an empty list and not null.
            _chart_data = new List<ChartData>();
            InitializeComponent();
            // Both chart dialogs start in the user's documents folder; RestoreDirectory, set in
            // the designer, keeps that start folder after each use.
            openDataFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            TXVSaveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The designer leaves this Setup item disabled; it is switched on here at run time.
            emailAlertsToolStripMenuItem.Enabled = true;
            emailAlertsToolStripMenuItem.Visible = true;
          
            _args = args;
            _tray_icon = null;

            dm = null;
            dsw = null;
            asw  = null;
            trw  = null;
            ecw  = null;
            rcw = null;
            // Runs in step with deviceComboBox.Items: item i shows the name of the device whose ID
            // is _deviceComboBoxIDs[i].
            _deviceComboBoxIDs = new List<int>();

            // Holds an index into deviceComboBox and _deviceComboBoxIDs, not a device ID;
            // GetSelectedDeviceDataID turns it into an ID. -1 means no device is selected.
            _selectedDeviceDataID = -1;
            // Port combo index minus one, so -1 stands for "All Sensors" and 0 for "Sensor 1".
            _selectedPort = -1;

            _settingAutoRange = false;

            // One tooltip object is shared by every tab page; Chart_Add_Existing registers each
            // new page with it.
            _tip = new ToolTip();
            _tip.ToolTipTitle = "TIP:";

            _firmware_update_form = null;

            _new_device_id = -1;

            Debug.SetHandles(this);

            // The queue exists before DeviceAdded is subscribed, because DeviceAddedHandler adds
            // to it. The Contains test in the scan below stops a device that was both reported by
            // the event and found by the scan from being queued twice.
            _new_unnamed_device_queue = new List<DeviceData>();
            DeviceDatabase.Instance.DeviceAdded += new DeviceDatabase.DeviceAddedEventHandler(DeviceAddedHandler);
            DeviceDatabase.Instance.DeviceNamed += new DeviceDatabase.DeviceNamedEventHandler(DeviceNamedHandler);
            DeviceDatabase.Instance.DeviceRemoved += new DeviceDatabase.DeviceRemovedEventHandler(DeviceRemovedHandler);
            DeviceDatabase.Instance.DeviceRemoving += new DeviceDatabase.DeviceRemovedEventHandler(DeviceRemovingHandler);
            // Devices found before this window subscribed are queued for naming too.
            lock (_new_unnamed_device_queue)
                foreach (DeviceData d in DeviceDatabase.Instance.Devices)
                    if (d.Name == null && !_new_unnamed_device_queue.Contains(d))
                        _new_unnamed_device_queue.Add(d);

            // Every download action, for any device or chart, refreshes the scale controls and the
            // download button when it starts and when it ends.
            TViewDownloadActionList.Instance.Started += new TViewDownloadActionList.StartedDelegate(Instance_Started);
            TViewDownloadActionList.Instance.Complete += new TViewDownloadActionList.CompleteDelegate(Instance_Complete);

            _download_schedule_manager = null;

            _about = null;

            // Index 0 is the designer's "All Sensors" item. Setting it raises
            // SelectedIndexChanged, so portComboBox_Click sets _selectedPort to -1, and since no
            // device is selected yet it calls no_device_selected.
            portComboBox.SelectedIndex = 0;
            // The designer has already checked this button, so assigning true again changes
            // nothing and raises no CheckedChanged.
            allDataRadioButton.Checked = true;

            // The designer sets DrawMode to OwnerDrawFixed, so the items show only through this
            // handler, which also greys out devices with no live link.
            deviceComboBox.DrawItem += new DrawItemEventHandler(deviceComboBox_DrawItem);
            // The form starts with no device chosen, so the range buttons, port list and download
            // button stay disabled until a connected device is picked.
            deviceComboBox.SelectedIndex = -1;
            no_device_selected();    

            // Tab background colours. Chart_Add_Existing picks them in turn by the number of tabs,
            // and tabControl1_DrawItem paints each tab header in its page colour.
            tab_colors = new Color[7];
            tab_colors[0] = Color.Coral;
            tab_colors[1] = Color.Tan;
            tab_colors[2] = Color.Goldenrod;
            tab_colors[3] = Color.LightGreen;
            tab_colors[4] = Color.LightBlue;
            tab_colors[5] = Color.Thistle;
            tab_colors[6] = Color.LightPink;

            // A starting value only. UpdateDownloadButton works the state out again right away,
            // and with no device selected it gives DOWNLOAD_DISABLED.
            _download_button_state = DownloadButtonState.DOWNLOAD;
            UpdateDownloadButton();

            // The checkbox follows the shared unit setting. Its CheckedChanged handler, wired in
            // the designer, writes the same unit back, and TemperatureSettingChanged is subscribed
            // only afterwards, so it does not run for this first sync.
            if (Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT)
                displayInFCheckBox.Checked = true;
            else
                displayInFCheckBox.Checked = false;
            Temperature.Instance.SettingChanged += new Temperature.SettingChangedDelegate(TemperatureSettingChanged);

            // UserInfo raises Changed when its window finishes; userInfoWindowClosed then enables
            // the form again and opens any command-line files.
            UserInfo.Instance.Owner = this;
            UserInfo.Instance.Changed += new UserInfo.ChangedDelegate(userInfoWindowClosed);

            // No status event has arrived yet, so StatusUpdate is called once by hand to paint the
            // button for the current overall status.
            DeviceStatusWindow.Instance.StatusUpdate += new DeviceStatusWindow.StatusUpdateDelegate(StatusUpdate);
            DeviceStatusWindow.Instance.StatusItemAdded += new DeviceStatusWindow.StatusItemAddedDelegate(StatusItemAdded);
            DeviceStatusWindow.Instance.StatusItemDeleted += new DeviceStatusWindow.StatusItemDeletedDelegate(StatusItemDeleted);
            StatusUpdate(DeviceStatusWindow.Instance, DeviceStatusWindow.Instance.StatusAll);

            // Messages queued through MessageQueue, such as the firmware error below, are shown
            // through DisplayMessage.
            MessageQueue.SetReceiver(new MessageQueue.MessageReceivedDelegate(DisplayMessage));

            // Called with -1, which matches no device, so the first named device is selected if
            // there is one. That selection raises deviceComboBoxSelectedChanged, which clears it
            // again if the device has no live link.
            FillDeviceComboBox(-1);
            Debug.status("Searching for devices...");
        }

        private delegate void StatusUpdateDelegate( DeviceStatusWindow window, DeviceStatusWindow.StatusAllEnum new_status );
        /// <summary>
        /// Paints the status button for the overall status and stamps the update time. It uses
        /// Invoke, so a caller on another thread waits until the button has changed. The two longer
        /// labels use an 18-point font instead of 24; any other enum value leaves the button as it
        /// is but still updates the time.
        /// </summary>
        private void StatusUpdate(DeviceStatusWindow window, DeviceStatusWindow.StatusAllEnum new_status)
        {
            if ( InvokeRequired )
            {
                StatusUpdateDelegate d = new StatusUpdateDelegate(StatusUpdate);
                Invoke(d, new object[] { window, new_status });
            }
            else
            {
                switch ( new_status )
                {
                    case DeviceStatusWindow.StatusAllEnum.OK:
                    {
                        statusButton.BackColor = System.Drawing.Color.Green;
                        statusButton.Text = "OK";
                        statusButton.Font = new Font("Microsoft Sans Serif", 24, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
                        break;
                    }
                    case DeviceStatusWindow.StatusAllEnum.LOW_BATTERY:
                    {
                        statusButton.BackColor = System.Drawing.Color.Orange;
                        statusButton.Text = "LOW BATT";
                        statusButton.Font = new Font("Microsoft Sans Serif", 18, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
                        break;
                    }
                    case DeviceStatusWindow.StatusAllEnum.ALARM:
                    {
                        statusButton.BackColor = System.Drawing.Color.Red;
                        statusButton.Text = "ALARM";
                        statusButton.Font = new Font("Microsoft Sans Serif", 18, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
                        break;
                    }
                }
                StatusUpdated();
            }
        }

        private delegate void StatusUpdatedDelegate();
        /// <summary>
        /// Writes the local time into the Last Update label. The IsDisposed test comes first, so
        /// events that arrive after the form is gone do nothing.
        /// </summary>
        private void StatusUpdated()
        {
            if (this.IsDisposed)
                return;

            if ( InvokeRequired )
            {
                StatusUpdatedDelegate d = new StatusUpdatedDelegate(StatusUpdated);
                Invoke(d);
            }
            else
                lastUpdate.Text = DateTime.Now.ToString();
        }

        /// <summary>
        /// Adding or deleting a status item only refreshes the time stamp; the button colour
        /// changes only through StatusUpdate.
        /// </summary>
        private void StatusItemAdded(DeviceStatusWindow window, StatusFusion.CommonEvent item)
        {
            StatusUpdated();
        }

        private void StatusItemDeleted(DeviceStatusWindow window, StatusFusion.CommonEvent item)
        {
            StatusUpdated();
        }

        /// <summary>
        /// Closes the charts one at a time, starting with the selected one; each close may ask to
        /// save. If the user cancels any prompt, the form stays open. Charts closed before that
        /// point stay closed. Chart_Close selects a neighbour after each close, so the loop ends
        /// when the list is empty.
        /// </summary>
        private void PlotWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            while (_chart_data.Count > 0)
                if ( !Chart_Close(true) )
                {
                    e.Cancel = true;
                    return;
                }

            // The window is hidden before TViewExit.Shutdown runs, so the user no longer sees it
            // while shutdown proceeds.
            Hide();
            TViewExit.Shutdown();
        }

        public void DisplayMessage(Message message)
        {
            message.Show();
        }

        /// <summary>
        /// Gives -1 when there is no tab or the index is out of range, and also when reading
        /// SelectedIndex throws. The setter does not clamp: it throws for an index outside the
        /// tabs.
        /// </summary>
        private int SelectedChartIndex
        {
            get
            {
                int index;
                try
                {
                    index = tabControl1.SelectedIndex;
                    if(index < 0 || index >= tabControl1.TabCount)
                        return -1;
                }
                catch
                {
                    return -1;
                }

                return index;
            }
            set
            {
                if (value < 0 || value >= tabControl1.TabCount)
                    throw new Exception("Unable to set tab to invalid index");

                tabControl1.SelectedIndex = value;
            }
        }

        /// <summary>
        /// Returns the chart at the selected tab's index, which works because _chart_data is kept
        /// in tab order; it returns null when no tab is selected.
        /// </summary>
        private ChartData  SelectedChart
        {
            get
            {
                int index = SelectedChartIndex;
                if (index < 0)
                    return null;
                return _chart_data[index];
            }
        }

        private List<int> _deviceComboBoxIDs;

        private delegate void FillDeviceComboBoxDelegate(int selected_device_data_id);
        /// <summary>
        /// Rebuilds the device list from every named device in the database; unnamed devices are
        /// skipped until they get a name. Example: A (ID 5, named), B (ID 7, unnamed), C (ID 9,
        /// named) called with 9 gives items [A, C], IDs [5, 9] and index 1. With no match, index 0
        /// is used.
        /// </summary>
        private void FillDeviceComboBox( int selected_device_data_id )
        {
            if (deviceComboBox.InvokeRequired)
            {
                // Queued, not waited for: the device database raises its events with its lock
                // held, and filling the list reads the database.
                FillDeviceComboBoxDelegate d = new FillDeviceComboBoxDelegate(FillDeviceComboBox);
                deviceComboBox.BeginInvoke(d, new object[] { selected_device_data_id });
                return;
            }

            int index = 0;
            deviceComboBox.Items.Clear();
            _deviceComboBoxIDs.Clear();

            for (int i = 0; i < DeviceDatabase.Instance.Devices.Count; i++)
            {
                DeviceData d = DeviceDatabase.Instance.Devices[i];
                if (d.Name == null)
                    continue;

                deviceComboBox.Items.Add(d.Name);
                _deviceComboBoxIDs.Add(d.ID);
                if (d.ID == selected_device_data_id) index = _deviceComboBoxIDs.Count - 1;
            }

            if ( deviceComboBox.Items.Count > 0 )
            {
                // Assigning SelectedIndex raises deviceComboBoxSelectedChanged when the index
                // changes, so the link check and the enabling of the download controls run from
                // here.
                deviceComboBox.SelectedIndex = index;
                _selectedDeviceDataID = index;
            }
            else
                _selectedDeviceDataID = -1;
        }

        private int _selectedDeviceDataID;
        private int _selectedPort;

        /// <summary>
        /// Turns the stored combo index into a device ID; it returns -1 for no selection or for an
        /// index left over from a longer list.
        /// </summary>
        private int GetSelectedDeviceDataID( )
        {
            int i = _selectedDeviceDataID;
            if (i < 0 || i >= _deviceComboBoxIDs.Count)
                return -1;

            return _deviceComboBoxIDs[i];
        }

        private int GetSelectedPort( )
        {
            return _selectedPort;
        }

        private List<DeviceData> _new_unnamed_device_queue;
        /// <summary>
        /// Opens the naming window for the oldest queued device, one at a time and only while the
        /// user-info window is not waiting. The form stays disabled until that window closes;
        /// childWindowClosed then calls Enable, which comes back here, so the queue empties one
        /// device per window.
        /// </summary>
        private void CheckUnnamedDeviceQueue()
        {
            lock ( _new_unnamed_device_queue )
            {
                if ( !UserInfo.Instance.WaitingOnUser && _new_unnamed_device_queue.Count > 0 )
                {
                    // Remembered so that deviceAddWindowClosed can offer a download schedule for
                    // this device once it has a name.
                    _new_device_id = _new_unnamed_device_queue[0].ID;
                    dm = new DeviceManagerWindow(_new_unnamed_device_queue[0]);
                    _new_unnamed_device_queue.RemoveAt(0);
                    dm.Visible = true;
                    dm.Owner = this;
                    dm.FormClosed += new FormClosedEventHandler(childWindowClosed);
                    dm.FormClosed += new FormClosedEventHandler(deviceAddWindowClosed);
                    this.Enabled = false;
                }
            }
        }
      
        /// <summary>
        /// Draws only the item text. e.Index is -1 when the empty box is drawn with nothing
        /// selected. A device with no live link is drawn light grey, matching
        /// deviceComboBoxSelectedChanged, which will not let it stay selected.
        /// </summary>
        private void deviceComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
                return;

            Brush font_color = Brushes.Black;
            if ( DeviceLinkDatabase.Instance.Get(_deviceComboBoxIDs[e.Index]) == null )
                font_color = Brushes.LightGray;

            Font font = deviceComboBox.Font;
            String text = (String)deviceComboBox.Items[e.Index];

            e.Graphics.DrawString(text, font, font_color, e.Bounds);
        }

        /// <summary>
        /// Refills the list with the newly named device selected. A device still without a name is
        /// ignored, since the list shows only named devices.
        /// </summary>
        private void DeviceNamedHandler(DeviceDatabase sender, int device_data_id)
        {
            DeviceData d = DeviceDatabase.Instance.Get(device_data_id);
            if (d.Name == null)
                return;

            FillDeviceComboBox(device_data_id);
        }

        private delegate void DeviceAddedHandlerDelegate(DeviceDatabase sender, int device_data_id);
        /// <summary>
        /// Runs on the UI thread through Invoke, so the device thread waits for it. An unnamed
        /// device is queued; the naming window opens now only if the form is enabled, otherwise
        /// Enable opens it once the current child window closes. A named device goes straight into
        /// the list, and if it already has a link its block-complete event is hooked.
        /// </summary>
        private void DeviceAddedHandler(DeviceDatabase sender, int device_data_id)
        {
            if (InvokeRequired)
            {
                DeviceAddedHandlerDelegate d = new DeviceAddedHandlerDelegate(DeviceAddedHandler);
                Invoke(d, new object[] { sender, device_data_id });
            }
            else
            {
                DeviceData d = DeviceDatabase.Instance.Get(device_data_id);
                if ( d.Name == null )
                {
                    lock ( _new_unnamed_device_queue )
                        _new_unnamed_device_queue.Add(d);
                    if(this.Enabled)
                        CheckUnnamedDeviceQueue();
                }
                else
                {
                    FillDeviceComboBox(device_data_id);

                    DeviceLinkHandle h = DeviceLinkDatabase.Instance.Get(device_data_id);
                    if (h != null)
                    {
                        DeviceLink l = h.DeviceLink;
                        // Each finished download block refreshes the scale controls, because the
                        // chart may now have a temperature or humidity axis.
                        l.DownloadBlockComplete += new DeviceLink.DownloadCompleteDelegate(tv_DownloadSensorDataBlockCompleteEvent);
                    }
                }
            }
        }

        private void Instance_Started(TViewDownloadAction action)
        {
            if (this.IsDisposed)
                return;

            SetScaleEnabled();
            UpdateDownloadButton();
        }

        /// <summary>
        /// The port list and date pickers change only when the finished action belongs to the
        /// selected device, ended without an exception or abort, and brought a sensor list. Actions
        /// for other devices only refresh the scale controls and the button.
        /// </summary>
        private void Instance_Complete(TViewDownloadAction action)
        {
            if (this.IsDisposed)
                return;

            DeviceLinkHandle h = DeviceLinkDatabase.Instance.Get(GetSelectedDeviceDataID());
            if ( GetSelectedDeviceDataID() == action.DeviceDataID &&
                 action.Exception == null &&
                 !action.Aborted &&
                 action.SensorInfoList != null )
            {
                // Example: a list of three sensors gives the port items "All Sensors", "Sensor 1",
                // "Sensor 2" and "Sensor 3".
                UpdateNumberOfPorts(action.SensorInfoList.Count());
                UpdateDateTimePickers(action.SensorInfoList);
            }

            SetScaleEnabled();
            UpdateDownloadButton();
        }

        private void tv_DownloadSensorDataBlockCompleteEvent(DeviceLink sender, DeviceDownloadInfo info, Exception e)
        {
            if (this.IsDisposed)
                return;
            SetScaleEnabled();
        }

        /// <summary>
        /// Refilled with -1, so the first remaining named device is selected, or none when no named
        /// device is left.
        /// </summary>
        private void DeviceRemovedHandler(DeviceDatabase sender, int device_data_id)
        {
            //update device combo box to remove this device
            if (this.IsDisposed)
                return;

            FillDeviceComboBox(-1);
        }

        private void DeviceRemovingHandler(DeviceDatabase sender, int device_data_id)
        {
            if (this.IsDisposed)
            {
                return;
            }
        }

        private delegate void MessageBoxCallback(String text, String caption, MessageBoxButtons buttons, MessageBoxIcon icon);
        /// <summary>
        /// Shows the box on the UI thread through Invoke, so a caller on another thread waits until
        /// it is dismissed. Once the form is disposed, it shows the box on the calling thread
        /// instead.
        /// </summary>
        private void MessageBoxShow(String text, String caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if ( InvokeRequired && !IsDisposed )
            {
                MessageBoxCallback d = new MessageBoxCallback(MessageBoxShow);
                this.Invoke(d, new object[] { text, caption, buttons, icon });
            }
            else
            {
                MessageBox.Show(text, caption, buttons, icon);
            }
        }

        /// <summary>
        /// Kept in the same order as tabs and tabControl1.TabPages: every insert and removal
        /// touches all three at the same index.
        /// </summary>
        private List<ChartData> _chart_data;

        private delegate void SetScaleEnabledDelegate();
        /// <summary>
        /// Turns the temperature and humidity limit controls on only when the selected chart has an
        /// axis of that kind. With no chart, all six are off. From another thread it queues itself
        /// with BeginInvoke and returns without waiting.
        /// </summary>
        private void SetScaleEnabled() //delegate-ized
        {
            if ( this == null || this.IsDisposed )
                return;

            if (this.InvokeRequired)
            {
                SetScaleEnabledDelegate d = new SetScaleEnabledDelegate(SetScaleEnabled);
                this.BeginInvoke(d);
            }
            else
            {
                ChartData chart_data = SelectedChart;

                if (chart_data == null)
                {
                    maxTemperatureTextBox.Enabled = false;
                    minTemperatureTextBox.Enabled = false;
                    autoScaleTemperatureButton.Enabled = false;
                    maxRHTextBox.Enabled = false;
                    minRHTextBox.Enabled = false;
                    autoScaleRHButton.Enabled = false;
                    return;
                }

                if (chart_data.GetAxis(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE) != null)
                {
                    maxTemperatureTextBox.Enabled = true;
                    minTemperatureTextBox.Enabled = true;
                    autoScaleTemperatureButton.Enabled = true;
                }
                else
                {
                    maxTemperatureTextBox.Enabled = false;
                    minTemperatureTextBox.Enabled = false;
                    autoScaleTemperatureButton.Enabled = false;
                }

                if (chart_data.GetAxis(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY) != null)
                {
                    maxRHTextBox.Enabled = true;
                    minRHTextBox.Enabled = true;
                    autoScaleRHButton.Enabled = true;
                }
                else
                {
                    maxRHTextBox.Enabled = false;
                    minRHTextBox.Enabled = false;
                    autoScaleRHButton.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Runs when a curve is added or removed. Removing the handler before adding it keeps at
        /// most one subscription, since removing a delegate that was never added has no effect. A
        /// chart with no curves gets no curve items in its context menu.
        /// </summary>
        private void ChartCurveMod(ChartData sender)
        {
            SetScaleEnabled();

            try
            {
                sender.GraphContextMenu -= new ChartData.GraphContextMenuHandler(GraphContextMenuCurveItems);
            }
            catch { }
            if (sender.CurveCount > 0) sender.GraphContextMenu += new ChartData.GraphContextMenuHandler(GraphContextMenuCurveItems);
        }

        /// <summary>
        /// Called each time the chart builds its context menu, and adds the remove and move items
        /// to that menu.
        /// </summary>
        private void GraphContextMenuCurveItems(ChartData chart_data, ContextMenuStrip menu_strip)
        {
            var item = new ToolStripMenuItem();
            item.Name = "remove_curve";
            item.Tag = "remove_curve";
            item.Text = "Remove a Plot from Graph";
            item.Click += new EventHandler(RemoveCurveFromGraph);
            menu_strip.Items.Add(item);

            item = new ToolStripMenuItem();
            item.Name = "move_curve";
            item.Tag = "move_curve";
            item.Text = "Move a Plot to Another Graph";
            item.Click += new EventHandler(MoveCurve);
            menu_strip.Items.Add(item);
        }

        /// <summary>
        /// Lists the titles of every tab except the selected one. Choice i in the window is
        /// therefore real chart i before the current one and i+1 after it; EditCurveWindowClosed
        /// undoes that shift.
        /// </summary>
        private void MoveCurve(object sender, EventArgs e)
        {
            ecw = new EditCurvesWindow();

            List<String> curve_names;
            List<String> chart_names = new List<string>();
            for (int i = 0; i < tabControl1.TabPages.Count; i++)
            {
                if (i == SelectedChartIndex)
                    continue;

                TabPage page = tabControl1.TabPages[i];
                chart_names.Add(page.Text);
            }

            ChartData chart = SelectedChart;

            if (chart == null)
                return;

            // The window shows the selected chart's curves in their chart order, so the indexes it
            // returns can be used with RemoveCurve.
            curve_names = chart.GetCompleteCurveNames();
            ecw.Setup(curve_names, chart_names);
            ecw.Visible = true;
            ecw.FormClosed += new FormClosedEventHandler(childWindowClosed);
            ecw.FormClosed += new FormClosedEventHandler(EditCurveWindowClosed);
            this.Enabled = false;
        }

        private void RemoveCurveFromGraph(object sender, EventArgs e)
        {
            rcw = new RemoveCurvesWindow();
            List<String> curve_names;

            ChartData chart = SelectedChart;
            if (chart == null)
                return;

            curve_names = chart.GetCompleteCurveNames();
            rcw.Setup(curve_names);

            rcw.Visible = true;
            rcw.FormClosed += new FormClosedEventHandler(childWindowClosed);
            rcw.FormClosed += new FormClosedEventHandler(RemoveCurveWindowClosed);
            this.Enabled = false;
        }

        /// <summary>
        /// Same order as _chart_data. It stays null until the first Load, and Form1_Load uses that
        /// to run its set-up only once.
        /// </summary>
        private List<TabPage> tabs;
        private void myInitializeComponent()
        {
            tabs = new List<TabPage>( );
            this.PerformLayout();
        }

        /// <summary>
        /// Names the new chart one above the highest N among titles of the form "Chart N". Example:
        /// titles "Chart 2", "Chart 5" and "Data" give "Chart 6". Gaps are not filled, and a title
        /// such as "Chart x" fails Convert and is skipped.
        /// </summary>
        private void Chart_Add(int index)
        {
            // determine chart's unlabeled chart number
            int unlabeled_num = 0;
            int index_test = 0;
            for (; index_test < _chart_data.Count; index_test++)
            {
                String title = _chart_data[index_test].Title;
                if (title.Length > 6 && title.Substring(0, 6) == "Chart ")
                {
                    try
                    {
                        int test = Convert.ToInt32(title.Substring(6));
                        if (test > unlabeled_num)
                        {
                            unlabeled_num = test;
                        }
                    }
                    catch { }
                }
            }
            unlabeled_num++;

            String title_text = "Chart " + unlabeled_num.ToString();
            // Legend visibility and position come from the View > Legend items, so a new chart
            // matches the charts already open.
            ChartData data = new ChartData(title_text, 6, 6, 748, 451, getLegendVisible(), getLegendPosition(), Color.Yellow);

            Chart_Add_Existing(data, index);
        }


        private Color[] tab_colors;

        /// <summary>
        /// Inserts the chart at index in _chart_data, tabs and the tab control together, then
        /// selects it. The curve events are hooked first so that later curve changes update the
        /// scale controls and the context menu.
        /// </summary>
        private void Chart_Add_Existing(ChartData cd, int index)
        {
            cd.CurveAdded += new ChartData.CurveAddedHandler(ChartCurveMod);
            cd.CurveRemoved += new ChartData.CurveRemovedHandler(ChartCurveMod);
            _chart_data.Insert(index, cd);
            TabPage new_page = new TabPage();
            cd.AddToControlCollection(new_page.Controls);

            new_page.Location = new System.Drawing.Point(4, 22);
            new_page.Name = "tabPage" + index.ToString();
            new_page.Padding = new System.Windows.Forms.Padding(3);
            new_page.Size = new System.Drawing.Size(758, 488);
            new_page.TabIndex = 0;
            new_page.Text = cd.Title;
            new_page.UseVisualStyleBackColor = true;
            // Counts the tabs before this one is inserted, so colours run in order of creation.
            // Example: the first tab gets Coral and the eighth wraps back to Coral.
            new_page.BackColor = tab_colors[tabControl1.Controls.Count % tab_colors.Length];
            _tip.SetToolTip(new_page, "Double click the tab to change the chart name.");

            tabs.Insert(index, new_page);
            tabControl1.TabPages.Insert(index, new_page);
            // Selecting the new tab raises Selected, so tabControl1_Click refreshes the file
            // indicators for it.
            tabControl1.SelectedIndex = index;

            NumChartsUpdated();
            SetSize();
        }

        /// <summary>
        /// Returns true when the chart was closed or the index names no chart, and false when the
        /// user cancels. A chart that has a file but unsaved changes is written back to that file
        /// on Yes. A chart that has curves but was never saved gets a Save As, and it is closed
        /// unsaved only if the user confirms. An empty chart that was never saved closes without a
        /// prompt.
        /// </summary>
        private bool Chart_Close(int index, Boolean ask_user)
        {
            if (index < 0 || index >= _chart_data.Count)
                return true;

            int current = SelectedChartIndex;

            DialogResult d;
            if ( _chart_data[index].Filename != null && _chart_data[index].Modified)
            {
                d = MessageBox.Show("Save changes to " + _chart_data[index].Filename + "?", "Save chart?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (d == DialogResult.Yes)
                {
                    string user, org;
                    UserInfo.Instance.GetUserInfo(out user, out org);
                    // Saves to the chart's existing file with the current user and organisation
                    // from UserInfo, the same way SaveChartMenuItem_Click does.
                    txv.write(_chart_data[index], _chart_data[index].Filename, user, org);
                }
                else if (d == DialogResult.Cancel)
                    return false;
            }
            else if ( _chart_data[index].Filename == null && _chart_data[index].CurveCount > 0 )
            {
                d = MessageBox.Show("The chart you are closing is not saved.  Would you like to save it before closing it?",
                                          "Chart will be lost!", MessageBoxButtons.YesNoCancel,
                                          MessageBoxIcon.Exclamation);
                if ( d == DialogResult.Yes )
                {
                    SaveChartMenuItem_Click(this, null);
                    if ( _chart_data[index].Filename == null )
                    {
                        d = MessageBox.Show("Chart not saved.  Close anyway?",
                                              "Chart will be lost!", MessageBoxButtons.YesNo,
                                              MessageBoxIcon.Exclamation);
                        if ( d != DialogResult.Yes )
                            return false;
                    }
                }
                else if ( d == DialogResult.Cancel )
                    return false;
            }

            // The tab, the chart and the tab page entry are removed at the same index, so the
            // three lists stay in step.
            tabControl1.Controls.RemoveAt(index);
            _chart_data.RemoveAt(index);
            if (index < tabs.Count)
                tabs.RemoveAt(index);
            // Reselects only when the closed tab was at or before the selected one. The tab that
            // moved into the slot is chosen, or the one before it when the last tab was closed.
            // Example: with three charts, closing index 2 while it is selected selects index 1.
            if ( current >= index )
            {
                if ( index < _chart_data.Count )
                    tabControl1.SelectedIndex = index;
                else if (0 < _chart_data.Count)
                    tabControl1.SelectedIndex = index - 1; ;
            }

            NumChartsUpdated();
            return true;
        }

        private Boolean Chart_Close(Boolean ask_user)
        {
            return Chart_Close(SelectedChartIndex, ask_user);
        }

        /// <summary>
        /// Save, Close and Print need a chart, so they are enabled only while at least one tab
        /// exists.
        /// </summary>
        private void NumChartsUpdated()
        {
            UpdateDownloadButton();
            SetScaleEnabled();

            if (tabControl1.TabCount == 0)
            {
                SaveChartMenuItem.Enabled = false;
                CloseChartMenuItem.Enabled = false;
                printChartToolStripMenuItem.Enabled = false;
            }
            else
            {
                SaveChartMenuItem.Enabled = true;
                CloseChartMenuItem.Enabled = true;
                printChartToolStripMenuItem.Enabled = true;
            }
        }

        /// <summary>
        /// Sets up the tab list and the first empty chart, then switches the tabs to owner drawing
        /// so that tabControl1_DrawItem paints them in their page colours.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Mono raises Load again whenever the window is remade, as Run in System Tray does.
            if (tabs != null)
                return;
	    myInitializeComponent();
            Chart_Add(0);
            tabControl1.SelectedIndex = 0;
            tabControl1.DrawMode = TabDrawMode.OwnerDrawFixed;
            // Hooked after the first chart is added, so building that chart does not clear the
            // limit boxes.
            tabControl1.SelectedIndexChanged += new EventHandler(tabControl1_SelectedIndexChanged);
            // The user-info window is shown at start. It disables this form until it raises
            // Changed. It waits for Shown: under Mono a form disabled before it is first shown
            // takes no input after it is enabled again.
            Shown += delegate { changeUserInformationToolStripMenuItem_Click(this, null); };
            SetSize( );
        }

        /// <summary>
        /// Clear raises TextChanged when a box held text, and the limit handlers then unlock that
        /// limit on the chart that is now selected.
        /// </summary>
        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            maxTemperatureTextBox.Clear();
            minTemperatureTextBox.Clear();
            maxRHTextBox.Clear();
            minRHTextBox.Clear();
            UpdateDownloadButton();
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            SetSize( );
        }

        /// <summary>
        /// Gives the tab control the form size minus 242 by 300, but never less than
        /// AutoScrollMinSize minus the same. Example: 1200 by 900 gives 958 by 600, while 800 by
        /// 600 gives the floor, 748 by 445. Each chart then sits 10 pixels inside its page.
        /// </summary>
        private void SetSize()
        {
            int w = Size.Width - 242;
            int h = Size.Height - 300;
            if (Size.Width <= AutoScrollMinSize.Width)
                w = AutoScrollMinSize.Width - 242;
            if (Size.Height <= AutoScrollMinSize.Height)
                h = AutoScrollMinSize.Height - 300;

            tabControl1.Size = new Size(w, h);
            // Reads tabs[i] for every chart, so it relies on tabs holding one page for each entry
            // in _chart_data.
            for (int i = 0; i < _chart_data.Count; i++)
            {
                ChartData cd = _chart_data[i];
                TabPage tp = tabs[i];

                cd.SetSize(10, 10, tp.Width - 20, tp.Height - 20);
            }            
        }

        /// <summary>
        /// Writes the text to the status bar. Text that arrives after disposal or during shutdown
        /// is dropped, and calls from other threads are queued with BeginInvoke.
        /// </summary>
        public void debug(String text)
        {
            if (this.IsDisposed || TViewExit.ShuttingDown)
                return;

            if ( InvokeRequired )
            {
                DebugDelegate d = new DebugDelegate(debug);
                this.BeginInvoke(d, new object[] { text });
            }
            else
                toolStripStatusText.Text = text;
        }

        /// <summary>
        /// An empty box unlocks the minimum. Text is read in the displayed unit and changed to
        /// Celsius when Fahrenheit is on, so the chart always gets Celsius; for example, 50 becomes
        /// 10. A value above the chart's current maximum is ignored, and text that does not parse
        /// only writes its error to the status bar.
        /// </summary>
        private void minTemperatureTextBox_TextChanged(object sender, EventArgs e)
        {
            ChartData chart = SelectedChart;
            if (chart == null)
                return;

            if ( minTemperatureTextBox.Text.Trim() == "" )
            {
                chart.UnlockMin(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE);
            }
            else
            {
                try
                {
                    double new_min = Convert.ToDouble(minTemperatureTextBox.Text);

                    if (Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT)
                        new_min = Temperature.FahrenheitToCelsius(new_min);

                    if (new_min > chart.GetMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE))
                    {
                        Debug.status("Ignoring temperature min, " + new_min + " > " + chart.GetMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE));
                        return;
                    }

                    chart.LockMin(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE, new_min);
                    Debug.status("Set Temperature Y axis min to " + new_min);
                }
                catch (FormatException fe)
                {
                    Debug.status(fe.Message);
                }
            }
        }

        /// <summary>
        /// Mirror of the minimum handler: empty unlocks, Fahrenheit input is changed to Celsius,
        /// and a value below the chart's current minimum is ignored.
        /// </summary>
        private void maxTemperatureTextBox_TextChanged(object sender, EventArgs e)
        {
            ChartData chart = SelectedChart;
            if (chart == null)
                return;

            if ( maxTemperatureTextBox.Text.Trim() == "" )
            {
                chart.UnlockMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE);
            }
            else
            {
                try
                {
                    double new_max = Convert.ToDouble(maxTemperatureTextBox.Text);

                    if (Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT)
                        new_max = Temperature.FahrenheitToCelsius(new_max);

                    if (new_max < chart.GetMin(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE))
                    {
                        Debug.status("Ignoring temperature max, " + new_max + " < " + chart.GetMin(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE));
                        return;
                    }

                    chart.LockMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE, new_max);
                    Debug.status("Set Temperature Y axis max to " + new_max);
                }
                catch (FormatException fe)
                {
                    Debug.status(fe.Message);
                }
            }
        }
        
        /// <summary>
        /// Emptying the boxes raises TextChanged, so both limits are unlocked before the axis is
        /// set back to automatic scaling at both ends.
        /// </summary>
        private void autoScaleTemperatureButton_Click(object sender, EventArgs e)
        {
            ChartData chart = SelectedChart;
            if (chart == null)
                return;

            minTemperatureTextBox.Text = "";
            maxTemperatureTextBox.Text = "";
            chart.SetMinAuto(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE, true );
            chart.SetMaxAuto(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE, true );
            Debug.status("Auto scaled temperature axis");
        }

        /// <summary>
        /// Same rules as the temperature minimum, except that humidity has no unit and is passed to
        /// the chart as typed.
        /// </summary>
        private void minRHTextBox_TextChanged(object sender, EventArgs e)
        {
            ChartData chart = SelectedChart;
            if (chart == null)
                return;

            if ( minRHTextBox.Text.Trim() == "" )
            {
                chart.UnlockMin(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY);
            }
            else
            {
                try
                {
                    double new_min = Convert.ToDouble(minRHTextBox.Text);
                    if (new_min > chart.GetMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY))
                    {
                        Debug.status("Ignoring RH min, " + new_min + " > " + chart.GetMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY));
                        return;
                    }

                    chart.LockMin(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY, new_min);
                    Debug.status("Set RH Y axis min to " + new_min);
                }
                catch (FormatException fe)
                {
                    Debug.status(fe.Message);
                }
            }
        }

        /// <summary>
        /// Humidity maximum: empty unlocks, a value below the current minimum is ignored, and
        /// anything else locks the axis at the typed value.
        /// </summary>
        private void maxRHTextBox_TextChanged(object sender, EventArgs e)
        {
            ChartData chart = SelectedChart;
            if (chart == null)
                return;
            if ( maxRHTextBox.Text.Trim() == "" )
            {
                chart.UnlockMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY);
            }
            else
            {
                try
                {
                    double new_max = Convert.ToDouble(maxRHTextBox.Text);
                    if (new_max < chart.GetMin(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY))
                    {
                        Debug.status("Ignoring RH max, " + new_max + " < " + chart.GetMin(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY));
                        return;
                    }

                    chart.LockMax(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY, new_max);
                    Debug.status("Set RH Y axis max to " + new_max);
                }
                catch (FormatException fe)
                {
                    Debug.status(fe.Message);
                }
            }
        }

        /// <summary>
        /// Clears both humidity boxes, which unlocks both limits through their handlers, then sets
        /// the axis back to automatic scaling.
        /// </summary>
        private void autoScaleRHButton_Click(object sender, EventArgs e)
        {
            ChartData chart = SelectedChart;
            if (chart == null)
                return;

            minRHTextBox.Text = "";
            maxRHTextBox.Text = "";
            chart.SetMinAuto(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY, true);
            chart.SetMaxAuto(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY, true);
            Debug.status("Auto scaled RH axis");
        }        

        /// <summary>
        /// Saves the selected chart to a file the user picks, stamped with the user and
        /// organisation from UserInfo. On success the file indicators are refreshed; any exception
        /// is shown in a box and written to the status bar and the log.
        /// </summary>
        private void SaveChartMenuItem_Click(object sender, EventArgs e)
        {
            if (SelectedChartIndex < 0)
                return;

            if (TXVSaveFileDialog.ShowDialog() == DialogResult.OK)
            {
                string name = TXVSaveFileDialog.FileName;
                ChartData cd = SelectedChart;

                try
                {
                    string user, org;
                    UserInfo.Instance.GetUserInfo(out user, out org);

                    txv.write(cd, name, user, org);
                    Debug.status("File saved to " + TXVSaveFileDialog.FileName);
                    update_file_saved(SelectedChartIndex);
                }
                catch (Exception ee)
                {
                    MessageBox.Show(ee.Message,
                                    "Unable to save " + name,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand);
                    Debug.status("Unable to write " + name + ".  Check the diagnostics screen for more information.");
                    Debug.log("Error while opening " + name + Environment.NewLine +
                                      ee.Message + Environment.NewLine +
                                      ee.StackTrace);
                }
            }
        }

        /// <summary>
        /// Shows the saved-file state of the chart at index. The open and closed lock images lie on
        /// top of each other, as do the pen and no-pen images, so each branch makes exactly one of
        /// each pair visible. A chart with no file hides everything.
        /// </summary>
        private void update_file_saved(int index) 
        {
            if (index < 0)
                return;

            ChartData cd = _chart_data[index];
            if (cd.Filename != null)
            {
                fileSavedText.Visible = true;
                if (cd.IsFileEncrypted)
                {
                    lock_closed_picture_box.Visible = true;
                    lock_open_picture_box.Visible = false;
                    dataEncryptedText.Text = "  Encrypted";
                }
                else
                {
                    lock_open_picture_box.Visible = true;
                    lock_closed_picture_box.Visible = false;
                    dataEncryptedText.Text = "Not Encrypted";
                }

                dataEncryptedText.Visible = true;
                if (cd.IsFileSigned)
                {
                    if (cd.IsSignatureValid)
                    {
                        pen_picture_box.Visible = true;
                        no_pen_picture_box.Visible = false;
                        dataSignedText.Text = "  Signature Verified";
                    }
                    else
                    {
                        pen_picture_box.Visible = false;
                        no_pen_picture_box.Visible = true;
                        dataSignedText.Text = "Signature Not Verified";
                    }
                    dataSignedText.Visible = true;
                }
                else
                {
                    pen_picture_box.Visible = false;
                    no_pen_picture_box.Visible = true;
                    dataSignedText.Text = "      Not Signed";
                    dataSignedText.Visible = true;
                }
            }
            else
            {
                fileSavedText.Visible = false;
                lock_closed_picture_box.Visible = false;
                lock_open_picture_box.Visible = false;
                dataEncryptedText.Visible = false;
                pen_picture_box.Visible = false;
                no_pen_picture_box.Visible = false;
                dataSignedText.Visible = false;
            }
        }

        /// <summary>
        /// Wired to the Selected event. The index is -1 when no tab is selected, and
        /// update_file_saved then returns at once.
        /// </summary>
        private void tabControl1_Click(object sender, TabControlEventArgs e)
        {
            update_file_saved(e.TabPageIndex);

            if(e.TabPageIndex >= 0)
                SetScaleEnabled();
        }

        /// <summary>
        /// Common FormClosed handler for child windows that disabled this form.
        /// </summary>
        private void childWindowClosed(object sender, FormClosedEventArgs e)
        {
            Enable();
        }

        private void childWindowVisibleChanged(object sender, EventArgs e)
        {
            Enable();
        }

        /// <summary>
        /// Enables the form and gives it focus, then opens the naming window for the next queued
        /// unnamed device, if any. That window disables the form again.
        /// </summary>
        private void Enable()
        {
            this.Enabled = true;
            Select();
            
            CheckUnnamedDeviceQueue();
        }

        /// <summary>
        /// Runs when the user-info window finishes. With command-line files, the start-up chart
        /// (the selected one) is closed without a prompt unless it holds unsaved curves, and each
        /// file opens in its own tab.
        /// </summary>
        private void userInfoWindowClosed(object sender)
        {
            childWindowClosed( sender, null );
            if (_args != null)
            {
                if (_args.Length > 0)
                {
                    Chart_Close(false);
                    foreach (string arg in _args)
                        OpenChart(arg);
                }
                _args = null;
            }
        }

        /// <summary>
        /// When naming was not cancelled, the list is refilled and the current device kept. A
        /// device that came from the unnamed queue then gets a schedule window set to all sensors,
        /// with a file path of the device name in the documents folder. A cancel clears the device
        /// selection.
        /// </summary>
        private void deviceAddWindowClosed(object sender, FormClosedEventArgs e)
        {
            if ( !dm.wasCancelled() )
            {
                FillDeviceComboBox(GetSelectedDeviceDataID());
                if (_new_device_id >= 0)
                {
                    try
                    {
                        DownloadScheduleWindow scheduleWindow =
                                new DownloadScheduleWindow(DownloadDatabase.Instance, -1);
                        scheduleWindow.setDevice(_new_device_id);
                        scheduleWindow.selectAllSensors();
                        DeviceData dd = DeviceDatabase.Instance.Get(_new_device_id);
                        scheduleWindow.setFilePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), dd.Name));

                        _new_device_id = -1;

                        scheduleWindow.Visible = true;
                        scheduleWindow.Owner = this;
                        scheduleWindow.FormClosed += new FormClosedEventHandler(childWindowClosed);
                        this.Enabled = false;
                    }
                    catch (Exception ee)
                    {
                        Debug.log(ee.Message + Environment.NewLine + ee.StackTrace);
                    }
                }
            }
            else
                deviceComboBox.SelectedIndex = -1;

            // Stores the combo index, which the refill or the cancel above may have changed.
            _selectedDeviceDataID = deviceComboBox.SelectedIndex;
        }

        /// <summary>
        /// Enables the range buttons, the port list and the download button. The pickers show for
        /// every range except All Data. Device info is then fetched again, so the port list and the
        /// date limits follow the device.
        /// </summary>
        private void valid_device_selected()
        {
            allDataRadioButton.Enabled = true;
            lastMonthRadioButton.Enabled = true;
            lastWeekRadioButton.Enabled = true;
            customRadioButton.Enabled = true;
            portComboBox.Enabled = true;
            downloadButton.Enabled = true;
            if (!allDataRadioButton.Checked)
                enable_download_time_pickers();
            else
                disable_download_time_pickers();

            downloadSelectedDeviceInfo();
        }

        private delegate void UpdateDateTimePickerDelegate(DateTimePicker picker, DateTime value);
        /// <summary>
        /// Clamps the value to the range a DateTimePicker accepts, because assigning a value
        /// outside it throws; for example, DateTime.MinValue becomes
        /// DateTimePicker.MinimumDateTime. The flag around the assignment tells select_custom_range
        /// that this change came from code.
        /// </summary>
        private void UpdateDateTimePicker(DateTimePicker picker, DateTime value)
        {
            if (picker.InvokeRequired)
            {
                UpdateDateTimePickerDelegate d = new UpdateDateTimePickerDelegate(UpdateDateTimePicker);
                picker.BeginInvoke(d, new object[] { picker, value });
            }
            else
            {
                _settingAutoRange = true;
                if (value < DateTimePicker.MinimumDateTime)
                    value = DateTimePicker.MinimumDateTime;
                else if (value > DateTimePicker.MaximumDateTime)
                    value = DateTimePicker.MaximumDateTime;
                picker.Value = value;
                _settingAutoRange = false;
            }
        }

        private delegate DateTime GetDateTimePickerValueDelegate(DateTimePicker picker);
        /// <summary>
        /// Uses Invoke, not BeginInvoke, because the caller needs the value back.
        /// </summary>
        private DateTime GetDateTimePickerValue(DateTimePicker picker)
        {
            if ( picker.InvokeRequired )
            {
                GetDateTimePickerValueDelegate d = new GetDateTimePickerValueDelegate(GetDateTimePickerValue);
                return (DateTime)picker.Invoke(d, new object[] { picker });
            }
            else
            {
                return picker.Value;
            }
        }

        private delegate void UpdateNumberOfPortsDelegate(int num_ports);
        /// <summary>
        /// Rebuilds the port list with "All Sensors" first, so item k (k of 1 or more) is "Sensor
        /// k" and maps to port k-1 in portComboBox_Click.
        /// </summary>
        private void UpdateNumberOfPorts(int num_ports)
        {
            if (portComboBox.InvokeRequired)
            {
                UpdateNumberOfPortsDelegate d = new UpdateNumberOfPortsDelegate(UpdateNumberOfPorts);
                portComboBox.BeginInvoke(d, new object[] { num_ports });
            }
            else
            {
                portComboBox.Items.Clear();
                portComboBox.Items.Add("All Sensors");

                for (int i = 0; i < num_ports; i++)
                    portComboBox.Items.Add("Sensor " + (i + 1));
            }
        }

        /// <summary>
        /// Keeps a Custom pick inside [lower, upper]. The whole date picker value is clamped first.
        /// The time picker is set to the bound only when the picked date is on or past that bound's
        /// date and its time of day lies beyond the bound's time. Example: a pick of day 25 at
        /// 18:00 with an upper bound of day 20 at 17:00 moves both pickers to the upper bound.
        /// </summary>
        private void LimitDateTimePickers(DateTimePicker date_picker, DateTimePicker time_picker, DateTime lower, DateTime upper)
        {
            DateTime selected = GetDateTimePickerValue(date_picker);
            if (selected < lower)
                UpdateDateTimePicker(date_picker, lower);
            else if (selected > upper)
                UpdateDateTimePicker(date_picker, upper);

            if (selected.Date <= lower.Date && selected.TimeOfDay < lower.TimeOfDay)
                UpdateDateTimePicker(time_picker, lower);
            else if (selected.Date >= upper.Date && selected.TimeOfDay > upper.TimeOfDay)
                UpdateDateTimePicker(time_picker, upper);
        }

        /// <summary>
        /// Works out the range for the Last Week and Last Month buttons: now minus seven days or
        /// one month, up to now. For any other button both ends are now.
        /// </summary>
        private void UpdateDateTimePickers()
        {
            DateTime start = DateTime.Now;
            DateTime end = DateTime.Now;

            if (lastWeekRadioButton.Checked)
                start = DateTime.Now.AddDays(-7);
            else if (lastMonthRadioButton.Checked)
                start = DateTime.Now.AddMonths(-1);

            UpdateDateTimePickers(start, end);
        }

        /// <summary>
        /// Custom keeps the user's picks and only clamps them into the range. Every other button
        /// overwrites both pairs, giving the date and time picker of each end the same DateTime,
        /// which downloadData later splits into date and time.
        /// </summary>
        private void UpdateDateTimePickers(DateTime start, DateTime end)
        {
            if (customRadioButton.Checked)
            {
                LimitDateTimePickers(start_date_picker, start_time_picker, start, end);

                LimitDateTimePickers(end_date_picker, end_time_picker, start, end);
            }
            else
            {
                UpdateDateTimePicker(start_date_picker, start);
                UpdateDateTimePicker(start_time_picker, start);
                UpdateDateTimePicker(end_date_picker, end);
                UpdateDateTimePicker(end_time_picker, end);
            }
        }

        /// <summary>
        /// For all ports, the range runs from the earliest sensor start to the latest sensor end.
        /// Example: sensor 1 runs 09:00–17:00 and sensor 2 runs 08:00–16:00, giving 08:00–17:00.
        /// For one port, that sensor's range is used.
        /// </summary>
        private void UpdateDateTimePickers(DeviceSensorInfoList sensor_info)
        {
            DateTime start, end;

            if (_selectedPort < 0 && sensor_info.Count() > 0)
            {
                start = sensor_info[0].StartTime;
                end = sensor_info[0].LastTime;

                for (int i = 1; i < sensor_info.Count(); i++)
                {
                    if (sensor_info[i].StartTime < start)
                        start = sensor_info[i].StartTime;
                    if (sensor_info[i].LastTime > end)
                        end = sensor_info[i].LastTime;
                }
            }
            else
            {
                start = sensor_info[_selectedPort].StartTime;
                end = sensor_info[_selectedPort].LastTime;
            }


            // Only All Data and Custom take the device's range. Last Week and Last Month keep
            // ranges counted back from now.
            if (allDataRadioButton.Checked || customRadioButton.Checked)
                UpdateDateTimePickers(start, end);
        }

        /// <summary>
        /// Disables every download control and hides the pickers until a connected device is
        /// chosen.
        /// </summary>
        private void no_device_selected()
        {
            allDataRadioButton.Enabled = false;
            lastMonthRadioButton.Enabled = false;
            lastWeekRadioButton.Enabled = false;
            customRadioButton.Enabled = false;
            portComboBox.Enabled = false;
            downloadButton.Enabled = false;
            disable_download_time_pickers();
        }

        /// <summary>
        /// Stores the new combo index. A device with no live link is refused at once: the selection
        /// is cleared and the download controls are disabled, so only connected devices can be
        /// chosen.
        /// </summary>
        private void deviceComboBoxSelectedChanged(object sender, EventArgs e)
        {
            _selectedDeviceDataID = deviceComboBox.SelectedIndex;
            if ( DeviceLinkDatabase.Instance.Get(GetSelectedDeviceDataID()) == null )
            {
                deviceComboBox.SelectedIndex = -1;
                _selectedDeviceDataID = -1;
            }
            else
            {
                String name = DeviceDatabase.Instance.DeviceName(GetSelectedDeviceDataID());
                if (name == "")
                    Debug.status("No device selected");
                else
                    Debug.status("Selected device '" + name + "'");
            }
            
            if (_selectedDeviceDataID >= 0)
                valid_device_selected();
            else
                no_device_selected();

            UpdateDownloadButton();
        }

        /// <summary>
        /// Wired to both Click and SelectedIndexChanged. Item 0, "All Sensors", gives port -1 and
        /// "Sensor k" gives k-1. With a device selected, the device info is fetched again so the
        /// date limits follow the chosen port.
        /// </summary>
        private void portComboBox_Click(object sender, EventArgs e)
        {
            _selectedPort = portComboBox.SelectedIndex - 1;
            if (_selectedDeviceDataID >= 0)
                valid_device_selected();
            else
                no_device_selected();
        }

        private void scheduleUploadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _download_schedule_manager = new DownloadScheduleManager();
            _download_schedule_manager.Visible = true;
            _download_schedule_manager.Owner = this;
            _download_schedule_manager.FormClosed += new FormClosedEventHandler(childWindowClosed);
            this.Enabled = false;
        }

        /// <summary>
        /// The form stays disabled until UserInfo raises Changed, which runs userInfoWindowClosed.
        /// </summary>
        private void changeUserInformationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            UserInfo.Instance.Visible = true;
            this.Enabled = false;
        }

        /// <summary>
        /// Uses the same two close handlers as the naming window opened from the queue.
        /// _new_device_id is left unchanged, so when it is -1 no schedule window follows the edit.
        /// </summary>
        private void showDeviceEdit( int device_index )
        {
            dm = new DeviceManagerWindow(DeviceDatabase.Instance.Get(device_index));
            dm.Visible = true;
            dm.Owner = this;
            dm.FormClosed += new FormClosedEventHandler(childWindowClosed);
            dm.FormClosed += new FormClosedEventHandler(deviceAddWindowClosed);
            this.Enabled = false;
        }

        /// <summary>
        /// Opens no window that would re-enable the form later, so it calls Enable itself; the
        /// selection window's close did not.
        /// </summary>
        private void showCommDiag(int device_index)
        {
            DeviceData dd = DeviceDatabase.Instance.Get(device_index);
            if(dd != null)
                dd.DebugFormVisible = true;
            Enable();
        }

        private void showAlarmSettings( int device_index )
        {
            asw = new AlarmSettings( device_index );
            asw.Visible = true;
            asw.Owner = this;
            asw.FormClosed += new FormClosedEventHandler(childWindowClosed);
            this.Enabled = false;
        }

        /// <summary>
        /// Remembers which menu opened the shared device selection window, so
        /// deviceSelectionWindowClosed knows which follow-up window to open.
        /// </summary>
        private enum DeviceSelectionTarget
        {
            USER_UPLOAD,
            EDIT_DEVICE,
            ALARM_SETTINGS,
            COMM_DIAG
        }; private DeviceSelectionTarget deviceSelectionTarget;

        /// <summary>
        /// A selection of -1 means the user picked nothing, so the form is enabled again at once.
        /// Otherwise the follow-up window takes over, and its own close handler enables the form.
        /// </summary>
        private void deviceSelectionWindowClosed(object sender, FormClosedEventArgs e)
        {
            if ( dsw.getSelectedDevice() != -1 )
            {
                switch ( deviceSelectionTarget )
                {
                    case DeviceSelectionTarget.USER_UPLOAD:
                        break;

                    case DeviceSelectionTarget.EDIT_DEVICE:
                        showDeviceEdit( dsw.getSelectedDevice() );
                        break;

                    case DeviceSelectionTarget.ALARM_SETTINGS:
                        showAlarmSettings( dsw.getSelectedDevice() );
                        break;

                    case DeviceSelectionTarget.COMM_DIAG:
                        showCommDiag(dsw.getSelectedDevice());
                        break;
                }
            }
            else
            {
                childWindowClosed(sender, e);
            }
        }

        private void manageThermaViewerDevicesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            deviceSelectionTarget = DeviceSelectionTarget.EDIT_DEVICE;
            dsw = new DeviceSelectionWindow( "Edit ThermaViewers", false );
            dsw.Visible = true;
            dsw.Owner = this;
            dsw.FormClosed += new FormClosedEventHandler(deviceSelectionWindowClosed);
            this.Enabled = false;
        }

        /// <summary>
        /// The entries in tabs are the same TabPage objects the tab control shows, so the new text
        /// appears on the tab itself.
        /// </summary>
        private void renameTab( int index, String title )
        {
            TabPage page = tabs[index];
            page.Text = title;
        } private TabRenameWindow trw;

        /// <summary>
        /// Sets the new name on both the tab and the chart title. Chart_Add reads that title when
        /// it numbers new charts.
        /// </summary>
        private void tabRenameClosed(object sender, FormClosedEventArgs e)
        {
            if (!trw.wasCancelled())
            {
                int index = SelectedChartIndex;
                if (index < 0)
                    return;
                renameTab(index, trw.GetText());
                SelectedChart.Title = trw.GetText();
            }
        }

        /// <summary>
        /// Wired to MouseDoubleClick and acts on the selected tab, filling the rename window with
        /// that tab's current text.
        /// </summary>
        private void tabControl1_MouseClick(object sender, MouseEventArgs e)
        {
            trw = new TabRenameWindow();

            int index = SelectedChartIndex;
            if (index < 0)
                return;

            TabPage page = tabs[index];
            trw.SetText(page.Text);
            trw.Visible = true;
            trw.Owner = this;
            this.Enabled = false;
            trw.FormClosed += new FormClosedEventHandler(childWindowClosed);
            trw.FormClosed += new FormClosedEventHandler(tabRenameClosed);
        }

        /// <summary>
        /// Opens a chart file in a new tab placed after the selected one. Paths are made absolute
        /// so they match the stored Filename of charts already open. For a file that is already
        /// open, Yes closes that chart (with its save prompt) and opens the file again at the same
        /// position, No opens a second copy, and Cancel stops.
        /// </summary>
        private void OpenChart(string filename)
        {
            int cur_index = SelectedChartIndex;
            filename = Path.GetFullPath(filename);
            for (int i = 0; i < _chart_data.Count; i++)
            {
                if (_chart_data[i].Filename != null && _chart_data[i].Filename.CompareTo(filename) == 0)
                {
                    DialogResult dr = MessageBox.Show("This file is already open.  Refresh the existing chart?",
                                                      "Info", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Asterisk);
                    if (dr == DialogResult.Yes)
                    {
                        if (!Chart_Close(i, true))
                            return;
                        // Example: the file is open at index 2, so cur_index becomes 1 and the
                        // chart read from the file is added back at index 2.
                        cur_index = i - 1;
                        break;
                    }
                    else if (dr == DialogResult.Cancel)
                        return;
                }
            }

            // With no tab selected, cur_index is -1 and the chart goes in at index 0. The chart is
            // first titled "Chart N", and the tab is renamed to the file's title after reading.
            Chart_Add(cur_index + 1);
            SelectedChartIndex = cur_index + 1;

            ChartData cd = SelectedChart;

            try
            {
                Cursor = Cursors.WaitCursor;
                string user, org;
                UserInfo.Instance.GetUserInfo(out user, out org);
                // txv.read returns non-fatal problems in a list. The chart is still shown, and the
                // problems are logged and shown in one box.
                List<string> error_list = txv.read(cd, filename, user, org);
                Cursor = Cursors.Default;

                Debug.status("File read " + filename);
                update_file_saved(SelectedChartIndex);
                renameTab(SelectedChartIndex, cd.Title);

                if (error_list != null && error_list.Count > 0)
                {
                    string error_prefix = "File " + filename + ": ";
                    string error_text = "";
                    for (int i = 0; i < error_list.Count; i++)
                    {
                        error_text += error_list[i] + "\n";
                        Debug.log(error_prefix + error_list[i]);
                    }
                    MessageBox.Show(error_text, "Error while reading file", MessageBoxButtons.OK);
                }
            }
            catch (Exception ee)
            {
                Cursor = Cursors.Default;

                MessageBox.Show(ee.Message,
                                "Unable to open " + filename,
                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Debug.status("Unable to open " + filename);
                Debug.log("Error while opening " + filename + ".\n" +
                          ee.Message);
                // The new chart is still the selected one here, so this removes the partly read
                // chart.
                Chart_Close(false);
            }
        }

        private void OpenChartMenuItem_Click(object sender, EventArgs e)
        { 
            if (openDataFileDialog.ShowDialog() == DialogResult.OK)
            {
                OpenChart(openDataFileDialog.FileName);
            }
        }

        /// <summary>
        /// New charts always go at the end of the tab row and become the selected tab.
        /// </summary>
        private void NewChartMenuItem_Click(object sender, EventArgs e)
        {
            
            Chart_Add(_chart_data.Count);
        }

        private void CloseChartMenuItem_Click(object sender, EventArgs e)
        {
            Chart_Close(true);
        }

        /// <summary>
        /// Close raises FormClosing, so Exit goes through the same save prompts and shutdown as
        /// closing the window.
        /// </summary>
        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void alarmSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            deviceSelectionTarget = DeviceSelectionTarget.ALARM_SETTINGS;
            dsw = new DeviceSelectionWindow( "View Alarm Settings", false );
            dsw.Visible = true;
            dsw.Owner = this;
            dsw.FormClosed += new FormClosedEventHandler(deviceSelectionWindowClosed);
            this.Enabled = false;
        }

        /// <summary>
        /// Uses the shared status window, set to show alarms only; the status button shows the same
        /// window with every event.
        /// </summary>
        private void alarmLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeviceStatusWindow.Instance.SetFilter(DeviceStatusWindow.Filter.ALARMS);
            DeviceStatusWindow.Instance.Visible = true;
        }

        /// <summary>
        /// The guide is opened by a relative name, so it is found only if it lies in the current
        /// directory; any failure is logged and reported as a missing file.
        /// </summary>
        private void usersGuideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            { OpenDocument("TView 6.0 user guide.pdf"); }
            catch (Exception ee)
            {
                Debug.log("Exception while opening user's guide: " +
                          ee.Message + Environment.NewLine +
                          ee.StackTrace);
                MessageBox.Show("Unable to locate user's guide in installation directory.", "Error opening user's guide",
                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void tViewDiagnosticsWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            TViewDiagnosticsWindow.Show();
        }

        private void communicationDiagnosticsWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            deviceSelectionTarget = DeviceSelectionTarget.COMM_DIAG;
            dsw = new DeviceSelectionWindow("Open Device Communications Diagnostics", false);
            dsw.Visible = true;
            dsw.Owner = this;
            dsw.FormClosed += new FormClosedEventHandler(deviceSelectionWindowClosed);
            this.Enabled = false;
        }

        /// <summary>
        /// An existing-chart choice is moved back to a real index by adding one at or past the
        /// source, which undoes the skip in MoveCurve. Example: charts 0–3 with 1 selected are
        /// listed as [0, 2, 3], so choice 1 becomes chart 2. A new chart is added at the end, and
        /// the original tab is selected again so that SelectedChartIndex still names the source.
        /// </summary>
        private void EditCurveWindowClosed(object sender, FormClosedEventArgs e)
        {
            if (ecw.GetResult() != EditCurvesWindow.Result.CANCEL)
            {
                int new_chart_index = 0;

                if (ecw.GetResult() == EditCurvesWindow.Result.MOVE_TO_EXISTING_CHART)
                {
                    new_chart_index = ecw.WhichExistingChart();
                    if (new_chart_index >= SelectedChartIndex)
                        new_chart_index++;
                }
                else if (ecw.GetResult() == EditCurvesWindow.Result.MOVE_TO_NEW_CHART)
                {
                    int original = SelectedChartIndex;
                    Chart_Add(tabs.Count);
                    tabControl1.SelectedIndex = original;
                    new_chart_index = _chart_data.Count - 1;
                }

                List<int> which_curves = ecw.WhichCurves();

                ChartData source = _chart_data[SelectedChartIndex];
                ChartData target = _chart_data[new_chart_index];

                // Each removal moves later curves down by one, so the remaining indexes are
                // lowered; this holds when WhichCurves lists them in ascending order. Example: [1,
                // 3] removes curve 1, then 3 becomes 2.
                for (int i = 0; i < which_curves.Count; i++)
                {
                    int curve_to_move = which_curves[i];
                    Curve c = source.RemoveCurve(curve_to_move);
                    target.AddCurve(c);

                    for (int j = i + 1; j < which_curves.Count; j++)
                        which_curves[j] = which_curves[j] - 1;
                }
            }
        }
        /// <summary>
        /// Removes the chosen curves from the selected chart, lowering each later index after every
        /// removal, as EditCurveWindowClosed does.
        /// </summary>
        private void RemoveCurveWindowClosed(object sender, FormClosedEventArgs e)
        {
            if (!rcw.wasCancelled())
            {
                List<int> curves_indexes = rcw.WhichCurves();

                ChartData cd = _chart_data[SelectedChartIndex];
                for (int i = 0; i < curves_indexes.Count; i++)
                {
                    int curve_index = curves_indexes[i];
                    cd.RemoveCurve(curve_index);
                    for (int j = i + 1; j < curves_indexes.Count; j++)
                        curves_indexes[j] = curves_indexes[j] - 1;
                }
            }
        }

        private void statusButton_Click(object sender, EventArgs e)
        {
            DeviceStatusWindow.Instance.SetFilter(DeviceStatusWindow.Filter.ALL);
            DeviceStatusWindow.Instance.Visible = true;
        }

        /// <summary>
        /// Destroys the current-readings window when it closes. The menu handler attaches this
        /// handler only while CurrentReadingWindow.IsInitialized is false.
        /// </summary>
        private void chartWindowClosed(object sender, FormClosedEventArgs e)
        {
            CurrentReadingWindow.DestroyInstance();
        }

        private void chartWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!CurrentReadingWindow.IsInitialized)
            {
                CurrentReadingWindow.Instance.FormClosed += new FormClosedEventHandler(chartWindowClosed);
            }
            CurrentReadingWindow.Instance.Visible = true;
            CurrentReadingWindow.Instance.Activate();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _about = new AboutWindow();
            _about.Visible = true;
            _about.FormClosed += new FormClosedEventHandler(childWindowClosed);
            this.Enabled = false;
        } private AboutWindow _about;

        /// <summary>
        /// Builds a ZIP of the whole log directory at the path the user picks. First the main log
        /// file is written from scratch with the assembly name and version, the diagnostics window
        /// text and each device's debug text, so the archive holds current data. A failure to
        /// delete an old file is ignored; any other failure is shown and logged.
        /// </summary>
        private void diagFileStripMenuItem_Click(object sender, EventArgs e)
        {
            if (debugSaveFileDialog.ShowDialog() == DialogResult.OK)
            {
                String output_file = debugSaveFileDialog.FileName;
                try
                {
                    File.Delete(output_file);
                }
                catch { }

                try
                {
                    String dl_file = LogFile.GetFilename("main_window");
                    try
                    {
                        File.Delete(dl_file);
                    }
                    catch { }

                    File.AppendAllText(dl_file, System.Reflection.Assembly.GetExecutingAssembly().GetName().FullName + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    TViewDiagnosticsWindow.AppendAllText(dl_file);
                    foreach (DeviceData dd in DeviceDatabase.Instance.Devices)
                        dd.AppendAllDebugText(dl_file);
                    Debug.status("Saved TView diagnostics to file " + dl_file);

                    String log_directory = LogFile.GetDirectory();
                    // Uses the Ionic ZipFile type; the using block disposes it after Save.
                    using (ZipFile zip = new ZipFile())
                    {
                        zip.AddDirectory(log_directory);
                        zip.Comment = String.Format("ELVORA log and settings ZIP file for debugging field issues");
                        zip.Save(output_file);
                    }
                }
                catch (Exception ee)
                {
                    String error_caption = "Save of diagnostics file " +
                                           output_file + "failed!";
                    String error_message = ee.Message;
                    MessageBox.Show(error_message, error_caption, MessageBoxButtons.OK);
                    Debug.status(error_caption);
                    Debug.log(error_message);
                }
            }
        }

        /// <summary>
        /// Disables and hides both labels and all four pickers together, so no half-visible range
        /// is left.
        /// </summary>
        private void disable_download_time_pickers()
        {
            start_date_picker.Enabled = false;
            end_date_picker.Enabled = false;
            start_time_picker.Enabled = false;
            end_time_picker.Enabled = false;

            start_label.Visible = false;
            end_label.Visible = false;
            start_date_picker.Visible = false;
            end_date_picker.Visible = false;
            start_time_picker.Visible = false;
            end_time_picker.Visible = false;
        }

        /// <summary>
        /// Shows and enables both labels and all four pickers together.
        /// </summary>
        private void enable_download_time_pickers()
        {
            start_date_picker.Enabled = true;
            end_date_picker.Enabled = true;
            start_time_picker.Enabled = true;
            end_time_picker.Enabled = true;

            start_label.Visible = true;
            end_label.Visible = true;
            start_date_picker.Visible = true;
            end_date_picker.Visible = true;
            start_time_picker.Visible = true;
            end_time_picker.Visible = true;
        }

        /// <summary>
        /// Starts an info-only action for the selected device: device info and the sensor list,
        /// with no readings. The result comes back through Instance_Complete, which refreshes the
        /// port list and the pickers. Exceptions from starting it are ignored.
        /// </summary>
        private void downloadSelectedDeviceInfo()
        {
            if (DeviceDatabase.Instance.Get(GetSelectedDeviceDataID()) == null)
                return;

            TViewDownloadAction action = new TViewDownloadAction(GetSelectedDeviceDataID(), SelectedChart);
            action.DownloadDeviceInfo = true;
            action.DownloadSensorInfoList = true;
            try
            {
                action.BeginExecute(null);
            }
            catch { }
        }

        /// <summary>
        /// All Data hides the pickers. The refreshed device info later sets them to the device's
        /// full range, because Instance_Complete applies ranges when All Data is checked.
        /// </summary>
        private void allDataRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (allDataRadioButton.Checked)
            {
                disable_download_time_pickers();
                downloadSelectedDeviceInfo();
            }
        }

        /// <summary>
        /// Sets the pickers to one month back from now before fetching device info; the completion
        /// does not overwrite them, because it applies ranges only for All Data and Custom.
        /// </summary>
        private void lastMonthRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (lastMonthRadioButton.Checked)
            {
                enable_download_time_pickers();
                UpdateDateTimePickers();
                downloadSelectedDeviceInfo();
            }
        }

        private void lastWeekRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (lastWeekRadioButton.Checked)
            {
                enable_download_time_pickers();
                UpdateDateTimePickers();
                downloadSelectedDeviceInfo();
            }
        }

        /// <summary>
        /// Custom shows the pickers and keeps their values; the device info that follows only
        /// clamps them into the device's range.
        /// </summary>
        private void customRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (customRadioButton.Checked)
            {
                enable_download_time_pickers();
                downloadSelectedDeviceInfo();
            }
        }

        /// <summary>
        /// Starts a download of the selected device into the selected chart. It stops with a
        /// message if the device is gone or has no live link. Curves on the chart from the same
        /// device, and from the same port unless all ports are chosen, are replaced only after a
        /// single Yes from the user.
        /// </summary>
        private void downloadData()
        {
            DeviceData dd = DeviceDatabase.Instance.Get(GetSelectedDeviceDataID());
            if (dd == null)
            {
                Debug.status("Unknown device selected.");
                MessageBoxShow("Unable to download data.  The selected device has been deleted.", "Download failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            DeviceLinkHandle h = DeviceLinkDatabase.Instance.Get(GetSelectedDeviceDataID());
            if (h == null)
            {
                Debug.status("Unconnected device selected.");
                MessageBoxShow("The selected device is not current connected.  Please check connection and try again.", "Download failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            ChartData chart_data = SelectedChart;
            List<Curve> curves = chart_data.GetCurves();
            bool replace_confirmed = false;

            for (int i = 0; i < curves.Count; i++)
            {
                if (curves[i].DeviceDataID == h.DeviceData.ID &&
                    (GetSelectedPort() < 0 || curves[i].Port == GetSelectedPort()))
                {
                    if (!replace_confirmed)
                    {
                        String ports = "port";
                        if (allDataRadioButton.Checked)
                            ports = "ports";
                        DialogResult dr = MessageBox.Show("There is already data from this device and " + ports + " on the current chart" +
                                                          "\nWould you like to replace the existing data?",
                                                          "Download not permitted", MessageBoxButtons.YesNo);
                        if (dr != DialogResult.Yes)
                            return;
                        replace_confirmed = true;
                    }

                    chart_data.RemoveCurve(i);
                    i--;
                }
            }

            TViewDownloadAction action = new TViewDownloadAction(h.DeviceData.ID, chart_data);

            action.DownloadDeviceInfo = true;
            action.DownloadSensorInfoList = true;

            // All Data asks for everything the device holds. Any other range joins the date part
            // of each date picker to the time of day of its time picker; for example, a start date
            // of day 3 and a start time of 14:30 give day 3 at 14:30.
            if (allDataRadioButton.Checked)
                action.DownloadAllData = true;
            else
            {
                action.DownloadData = true;
                action.SelectedStart = start_date_picker.Value.Date.Add(start_time_picker.Value.TimeOfDay);
                action.SelectedLast = end_date_picker.Value.Date.Add(end_time_picker.Value.TimeOfDay);
            }

            // -1 asks for all ports.
            action.Port = GetSelectedPort();
            action.BeginExecute(new TViewDownloadAction.CompleteCallbackDelegate(complete_callback));
        }

        /// <summary>
        /// Tells the user when a download that ended without an exception brought no points. The
        /// nested loops stop at the first curve that has any points. Errors are reported unless the
        /// program is shutting down, and the download button is refreshed in every case.
        /// </summary>
        private void complete_callback(TViewDownloadAction action, Exception e)
        {
            if (e == null)
            {
                if (action.Curves == null)
                    MessageBox.Show("No data was downloaded from the selected device.");
                else
                {
                    bool data_downloaded = false;
                    for (int i = 0; i < action.Curves.Count && !data_downloaded; i++)
                    {
                        if (action.Curves[i] != null && action.Curves[i].Count > 0)
                        {
                            for (int j = 0; j < action.Curves[i].Count; j++)
                            {
                                if (action.Curves[i][j].NumPoints > 0)
                                {
                                    data_downloaded = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!data_downloaded)
                        MessageBox.Show("The selected device has no data in the selected time period.  Please check the date/time of the data on the device you wish to download and try again.",
                                        "No data to download",
                                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                SetScaleEnabled();
            }
            else
            {
                if( !TViewExit.ShuttingDown )
                    MessageBoxShow("An error occurred while downloading sensor data: " + e.Message, "Error downloading data", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Debug.status("An error occurred while downloading sensor data: " + e.Message);
            }
            UpdateDownloadButton();
        }

        /// <summary>
        /// Each state sets the button's text, colour and Enabled in the setter. DOWNLOAD_DISABLED
        /// looks like DOWNLOAD but cannot be clicked, and WAIT covers the time between an abort
        /// request and the end of the action.
        /// </summary>
        private enum DownloadButtonState
        {
            DOWNLOAD, DOWNLOAD_DISABLED, ABORT, WAIT
        } private DownloadButtonState _download_button_state; private DownloadButtonState downloadButtonState
        {
            get
            {
                return _download_button_state;
            }
            set
            {
                _download_button_state = value;
                switch (_download_button_state)
                {
                    case DownloadButtonState.ABORT:
                        downloadButton.Text = "Abort Download";
                        downloadButton.BackColor = Color.Red;
                        downloadButton.Enabled = true;
                        break;

                    case DownloadButtonState.DOWNLOAD:
                        downloadButton.Text = "Click to Download";
                        downloadButton.BackColor = Color.Green;
                        downloadButton.Enabled = true;
                        break;

                    case DownloadButtonState.DOWNLOAD_DISABLED:
                        downloadButton.Text = "Click to Download";
                        downloadButton.BackColor = Color.Green;
                        downloadButton.Enabled = false;
                        break;

                    case DownloadButtonState.WAIT:
                        downloadButton.Text = "Please Wait...";
                        downloadButton.BackColor = Color.Gray;
                        downloadButton.Enabled = false;    
                        break;
                }
            }
        }

        /// <summary>
        /// Asks the download list to abort the selected device's downloads into the selected chart.
        /// It needs a live link for the device, and any exception from the abort is ignored.
        /// </summary>
        private void abortDownload()
        {
            DeviceLinkHandle h = DeviceLinkDatabase.Instance.Get(GetSelectedDeviceDataID());
            if (h == null)
            {
                Debug.status("Unknown device selected.");
                return;
            }

            try
            {
                TViewDownloadActionList.Instance.AbortDownloads(GetSelectedDeviceDataID(), SelectedChart, true);
            }
            catch { }
        }

        private delegate void UpdateDownloadButtonDelegate();
        /// <summary>
        /// No device or no chart gives DOWNLOAD_DISABLED. A download running for this device and
        /// chart gives ABORT, or WAIT once that download is being aborted. Anything else gives
        /// DOWNLOAD. A missing download list instance is treated as a download in progress.
        /// </summary>
        private void UpdateDownloadButton()
        {
            if (TViewExit.ShuttingDown)
                return;

            if (this.InvokeRequired)
            {
                UpdateDownloadButtonDelegate d = new UpdateDownloadButtonDelegate(UpdateDownloadButton);
                this.BeginInvoke(d);
            }
            else
            {
                DeviceData dd = DeviceDatabase.Instance.Get(GetSelectedDeviceDataID());
                if (dd == null || SelectedChartIndex < 0)
                    downloadButtonState = DownloadButtonState.DOWNLOAD_DISABLED;
                else
                {
                    downloadButton.Enabled = true;
                    if (TViewDownloadActionList.Instance == null || TViewDownloadActionList.Instance.DownloadInProgress(GetSelectedDeviceDataID(), _chart_data[SelectedChartIndex]))
                    {
                        if (TViewDownloadActionList.Instance != null && TViewDownloadActionList.Instance.DownloadAborted(GetSelectedDeviceDataID(), _chart_data[SelectedChartIndex]))
                            downloadButtonState = DownloadButtonState.WAIT;
                        else
                            downloadButtonState = DownloadButtonState.ABORT;
                    }
                    else
                        downloadButtonState = DownloadButtonState.DOWNLOAD;
                }
            }
        }

        /// <summary>
        /// The current state decides the action: ABORT aborts, WAIT ignores the click, and anything
        /// else starts a download. The button is then worked out again from the new state.
        /// </summary>
        private void downloadButton_Click(object sender, EventArgs e)
        {
            if ( downloadButtonState == DownloadButtonState.ABORT )
                abortDownload( );
            else if (downloadButtonState == DownloadButtonState.WAIT)
                return;
            else
                downloadData( );
            UpdateDownloadButton();
        }

        /// <summary>
        /// Exists only while the form runs in the tray; the Dispose override in the designer half
        /// disposes it if it is still present.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _tray_icon;
        /// <summary>
        /// Toggles tray mode. Checked hides the form and its taskbar entry and shows a tray icon
        /// whose menu holds Exit. Unchecked disposes the icon and shows the form again.
        /// </summary>
        private void runInSystemTrayToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            runInSystemTrayToolStripMenuItem1.Checked = !runInSystemTrayToolStripMenuItem1.Checked;
            ShowInTaskbar = !runInSystemTrayToolStripMenuItem1.Checked;

            if (ShowInTaskbar)
            {
                if (_tray_icon != null)
                {
                    _tray_icon.Dispose();
                    _tray_icon = null;
                }

                Visible = true;
            }
            else
            {
                ContextMenu cm = new ContextMenu();
                cm.MenuItems.Add("Exit", new EventHandler(ExitMenuItem_Click));

                _tray_icon = new NotifyIcon();
                _tray_icon.Text = Text;
                // Built from the stock application icon at 40 by 40 pixels.
                _tray_icon.Icon = new System.Drawing.Icon(SystemIcons.Application, 40, 40);
                _tray_icon.ContextMenu = cm;
                _tray_icon.Visible = true;
                // MouseClick, since Mono raises Click with no mouse details.
                _tray_icon.MouseClick += new MouseEventHandler(_tray_icon_Click);

                Visible = false;
            }
        }

        /// <summary>
        /// Only a left or middle mouse click on the icon restores the window. A right click is left
        /// to the icon's Exit menu, and non-mouse event args are ignored.
        /// </summary>
        void _tray_icon_Click(object sender, EventArgs e)
        {
            if (e.GetType() != typeof(MouseEventArgs))
                return;
            if (((MouseEventArgs)e).Button == MouseButtons.Right)
                return;

            runInSystemTrayToolStripMenuItem1_Click(sender, e);
        }

        /// <summary>
        /// Paints each tab header in its page's BackColor from tab_colors and centres the title,
        /// with the text rectangle moved down 2 pixels.
        /// </summary>
        private void tabControl1_DrawItem(object sender, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            TabPage tp = tabControl1.TabPages[e.Index];
            Brush TextBrush;

            StringFormat sf = new StringFormat();
            RectangleF r = new RectangleF(e.Bounds.X, e.Bounds.Y + 2, e.Bounds.Width, e.Bounds.Height - 2);
            sf.Alignment = StringAlignment.Center;
            string strTitle = tp.Text;

            TextBrush = new SolidBrush(tp.BackColor);
            g.FillRectangle(TextBrush, e.Bounds);
            TextBrush = new SolidBrush(tp.ForeColor);
            g.DrawString(strTitle, tabControl1.Font, TextBrush, r, sf);
        }

        /// <summary>
        /// A picker changed by the user moves the range choice to Custom. Changes made by code are
        /// let through while _settingAutoRange is set, so applying Last Week or Last Month does not
        /// flip the choice.
        /// </summary>
        private void select_custom_range()
        {
            if (_settingAutoRange)
                return;

            if ( !customRadioButton.Checked )
                customRadioButton.Select();
        }

        /// <summary>
        /// All four pickers share one handler path, so editing any of them switches the range to
        /// Custom.
        /// </summary>
        private void start_date_picker_ValueChanged(object sender, EventArgs e)
        {
            select_custom_range();
        }

        private void start_time_picker_ValueChanged(object sender, EventArgs e)
        {
            select_custom_range();
        }

        private void end_date_picker_ValueChanged(object sender, EventArgs e)
        {
            select_custom_range();
        }

        private void end_time_picker_ValueChanged(object sender, EventArgs e)
        {
            select_custom_range();
        }

        private void printChartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChartData chart_data = SelectedChart;
            if (chart_data == null)
                return;

            chart_data.Print();
        }
        
        /// <summary>
        /// Converts the numbers in the temperature limit boxes into the new unit; for example, 20
        /// becomes 68 on a switch to Fahrenheit. Empty or invalid text fails to parse and is left
        /// as it is. Each new Text raises TextChanged, which locks the same Celsius value again
        /// once Temperature.Instance.Setting holds the new unit.
        /// </summary>
        private void TemperatureSettingChanged(Temperature sender, Temperature.Units new_setting)
        {
            if (new_setting == Temperature.Units.FAHRENHEIGHT)
            {
                try
                {
                    double new_val = Convert.ToDouble(maxTemperatureTextBox.Text);
                    maxTemperatureTextBox.Text = Temperature.CelsiusToFahrenheit(new_val).ToString();
                }
                catch { }

                try
                {
                    double new_val = Convert.ToDouble(minTemperatureTextBox.Text);
                    minTemperatureTextBox.Text = Temperature.CelsiusToFahrenheit(new_val).ToString();
                }
                catch { }
            }
            else
            {
                try
                {
                    double new_val = Convert.ToDouble(maxTemperatureTextBox.Text);
                    maxTemperatureTextBox.Text = Temperature.FahrenheitToCelsius(new_val).ToString();
                }
                catch { }

                try
                {
                    double new_val = Convert.ToDouble(minTemperatureTextBox.Text);
                    minTemperatureTextBox.Text = Temperature.FahrenheitToCelsius(new_val).ToString();
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the shared unit setting; the SettingChanged event that follows drives
        /// TemperatureSettingChanged and the chart display.
        /// </summary>
        private void displayInFCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (displayInFCheckBox.Checked)
                Temperature.Instance.Setting = Temperature.Units.FAHRENHEIGHT;
            else
                Temperature.Instance.Setting = Temperature.Units.CELSIUS;
        }

        /// <summary>
        /// Shows the single current-readings window, brings it to the front and restores it if it
        /// was minimised. The close handler is attached only while the window is not yet
        /// initialised.
        /// </summary>
        private void currentReadingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!CurrentReadingWindow.IsInitialized)
            {
                CurrentReadingWindow.Instance.FormClosed += new FormClosedEventHandler(chartWindowClosed);
            }
            CurrentReadingWindow.Instance.Visible = true;
            CurrentReadingWindow.Instance.Activate();
            if (CurrentReadingWindow.Instance.WindowState == FormWindowState.Minimized)
                CurrentReadingWindow.Instance.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Writes the selected chart to an XLS file the user picks. Warnings returned by the writer
        /// are logged and shown in one box, and exceptions are reported the same way as for TXV
        /// saves.
        /// </summary>
        private void exportChartToXLSToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (SelectedChartIndex < 0)
                return;

            if (XLSSaveFileDialog.ShowDialog() == DialogResult.OK)
            {
                string name = XLSSaveFileDialog.FileName;
                ChartData cd = SelectedChart;

                try
                {
                    List<string> warnings = xls.write(cd, name);
                    update_file_saved(SelectedChartIndex);

                    if (warnings.Count > 0)
                    {
                        string all_warnings = "";
                        foreach (string st in warnings)
                            all_warnings += st + Environment.NewLine;
                        Debug.log(all_warnings);
                        Debug.status("File saved to " + XLSSaveFileDialog.FileName + ", with warnings");
                        MessageBox.Show(all_warnings, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                        Debug.status("File saved to " + XLSSaveFileDialog.FileName);
                }
                catch (Exception ee)
                {
                    MessageBox.Show(ee.Message,
                                    "Unable to save " + name,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand);
                    Debug.status("Unable to write " + name + ".  Check the diagnostics screen for more information.");
                    Debug.log("Error while opening " + name + Environment.NewLine +
                                      ee.Message + Environment.NewLine +
                                      ee.StackTrace);
                }
            }
        }

        private void communicationSetupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PortToScanWindow.OpenWindow();
        }

        private void emailAlertsToolStripMenuItem_Click(object sender, EventArgs e)
        {
           EmailAlertWindow.ShowWindow();
        }

        /// <summary>
        /// Opens a document with its viewer. Mono starts a document as a program, so on Linux it
        /// is handed to the desktop's opener.
        /// </summary>
        private static void OpenDocument(string file)
        {
            // The file name is wrapped in quotes so that a name with spaces reaches xdg-open as
            // one argument.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                System.Diagnostics.Process.Start("xdg-open", "\"" + file + "\"");
            else
                System.Diagnostics.Process.Start(file);
        }

        /// <summary>
        /// Opens the email alert guide the same way as the users guide, by a relative name, and
        /// reports any failure as a missing file.
        /// </summary>
        private void emailAlertSetupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                OpenDocument("TView with Email Alert.pdf");
            }
            catch (Exception ee)
            {
                Debug.log("Exception while opening email alert guide: " +
                          ee.Message + Environment.NewLine +
                          ee.StackTrace);
                MessageBox.Show("Unable to locate email alert guide in installation directory.", "Error opening email alert guide",
                                MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Closing an earlier firmware window raises its FormClosed handler, which enables the
        /// form, and the lines below then disable it again. The form stays disabled with a wait
        /// cursor until the new window closes. If building the window fails, both are restored at
        /// once and the error goes through MessageQueue.
        /// </summary>
        private void updateThermaViewerFirmwareToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_firmware_update_form != null)
            {
                _firmware_update_form.Close();
                _firmware_update_form = null;
            }

            this.Enabled = false;
            Application.UseWaitCursor = true;
            try
            {
                _firmware_update_form = new FirmwareUpdateForm();
                _firmware_update_form.FormClosed += new FormClosedEventHandler(_firmware_update_form_FormClosed);
                _firmware_update_form.Show();
            }
            catch (Exception ee)
            {
                MessageQueue.AddMessage(new Message(null,
                                         "Error occurred while trying to run firmware update: " + Environment.NewLine + ee.Message +
                                         "  Check the diagnostic logs for more information.",
                                         "Error updating firmware", MessageBoxButtons.OK, MessageBoxIcon.Error));
                Debug.log("Error occurred while trying to run firmware update: " + Environment.NewLine + ee.Message + Environment.NewLine + ee.StackTrace);
                this.Enabled = true;
                Application.UseWaitCursor = false;
            }
        }

        private delegate void _firmware_update_form_FormClosed_Delegate(object sender, FormClosedEventArgs e);
        /// <summary>
        /// Runs on the UI thread through Invoke. It clears the wait cursor, drops the reference and
        /// calls childWindowClosed, which enables the form and checks the unnamed device queue.
        /// </summary>
        private void _firmware_update_form_FormClosed(object sender, FormClosedEventArgs e)
        {
            if(InvokeRequired)
            {
                _firmware_update_form_FormClosed_Delegate d = new _firmware_update_form_FormClosed_Delegate(_firmware_update_form_FormClosed);
                Invoke(d, new object[] { sender, e });
            }
            else
            {
                Application.UseWaitCursor = false;
                _firmware_update_form = null;
                childWindowClosed(sender, e);
            }
        }

        /// <summary>
        /// The form stays disabled until the history window raises FormClosed.
        /// </summary>
        private void emailAlertsToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            EmailAlertHistoryWindow.ShowWindow();
            EmailAlertHistoryWindow.Instance.FormClosed += new FormClosedEventHandler(childWindowClosed);
            this.Enabled = false;
        }

        /// <summary>
        /// The three legend items act as one group: CheckOnClick checks the clicked item and its
        /// handler unchecks the other two. Clicking the checked item unchecks it, which leaves none
        /// checked and gives a visible legend at the bottom.
        /// </summary>
        private void bottomToolStripMenuItem_Click(object sender, EventArgs e)
        {
            rightToolStripMenuItem.Checked = false;
            noneToolStripMenuItem.Checked = false;
            updateLegends();
        }

        private void rightToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bottomToolStripMenuItem.Checked = false;
            noneToolStripMenuItem.Checked = false;
            updateLegends();
        }

        private void noneToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bottomToolStripMenuItem.Checked = false;
            rightToolStripMenuItem.Checked = false;
            updateLegends();
        }

        /// <summary>
        /// Only the None item hides the legend.
        /// </summary>
        private Boolean getLegendVisible()
        {
            if (noneToolStripMenuItem.Checked == true)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Right gives Right; with Bottom or no item checked, the position is BottomCenter.
        /// </summary>
        private ZedGraph.LegendPos getLegendPosition()
        {
            if (rightToolStripMenuItem.Checked == true)
                return ZedGraph.LegendPos.Right;
            else
                return ZedGraph.LegendPos.BottomCenter;
        }

        /// <summary>
        /// Applies the current legend choice to every open chart; charts added later read it in
        /// Chart_Add.
        /// </summary>
        private void updateLegends()
        {
            Boolean visible = getLegendVisible();
            ZedGraph.LegendPos position = getLegendPosition();
            foreach (ChartData graphObj in _chart_data)
            {
                graphObj.UpdateLegend(visible, position);
            }
        }
    }
}
