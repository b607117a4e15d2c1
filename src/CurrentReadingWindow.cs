/*
 * Shows live readings for several devices in one shared window, with a panel per device holding a
 * close button, the device name, an optional chart and one reading row per sensor port. Adding a
 * device is a chain of non-modal steps: the Add button opens a device selection window, and its
 * close handler starts a download of device and sensor info. The download completion is marshalled
 * to the UI thread, builds the list of selectable port numbers and opens a port selector, whose
 * close handler creates a ChartPanel backed by a CurrentReadingThread. Each thread raises
 * device-info and current-value events, which are matched to their panel by thread reference and
 * applied on the UI thread through Invoke. Closing the window aborts every thread's downloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TView
{
    public class CurrentReadingWindow : Form
    {
        /// <summary>
        /// One entry per added device, in display order. FindChartPanel searches this list by
        /// thread reference, so a panel missing from it no longer receives updates.
        /// </summary>
        List<ChartPanel> chart_panels;
        /// <summary>
        /// Set only while the device selection dialog is open; selectClosed resets it to null.
        /// </summary>
        private DeviceSelectionWindow _select;
        /// <summary>
        /// Set only while the port selector is open; portClosed resets it to null.
        /// </summary>
        private PortSelector _port;
        /// <summary>
        /// Device picked in the selection window. It is set back to -1 when the add flow finishes
        /// or a download fails, so a later completion for that device falls through to re-enabling
        /// the Add button.
        /// </summary>
        private int _selected_device_data_id;
        private bool _show_plots;
        /// <summary>
        /// Filled with every database device ID when Add is clicked, and reset to null as the
        /// download and port steps run.
        /// </summary>
        private List<int> _device_data_ids;
        /// <summary>
        /// Set when the form starts closing, so that download callbacks arriving afterwards are
        /// dropped.
        /// </summary>
        private bool _closing;

        // Delegates used to marshal calls onto the UI thread.
        delegate void ShowPlotsToggleDelegate();
        delegate void RemoveDelegate(int index);
        delegate void UpdateDevicePanelDelegate(ChartPanel cp);
        delegate void LayoutDevicePanelDelegate(ChartPanel cp);
        delegate void thread_CurrentUpdateEventDelegate(CurrentReadingThread sender);
        delegate void DownloadCompleteDelegate(TViewDownloadAction action);

        /// <summary>
        /// Groups the controls and the reading thread for one device. readingPanels,
        /// readingPortLabels and readingLabels are parallel lists indexed by position in ports, not
        /// by port number, and readingLabels[n] holds one value label per channel of that sensor.
        /// </summary>
        private class ChartPanel
        {
            public Button xButton;
            public FlowLayoutPanel devicePanel;
            public List<TableLayoutPanel> readingPanels;
            public List<Label> readingPortLabels;
            public List<List<Label>> readingLabels;
            public Label deviceLabel;
            /// <summary>
            /// Supplies the chart and raises the update events that this window handles.
            /// </summary>
            public CurrentReadingThread thread;
            public PortCollection ports;
            /// <summary>
            /// Stays false until the first device-info event. Any later event of that kind is
            /// reported as a device swap.
            /// </summary>
            public bool Initialized;

            /// <summary>
            /// The ports field is left unset here; AddChart assigns it before the first layout.
            /// </summary>
            public ChartPanel()
            {
                xButton = null;
                devicePanel = null;
                readingPanels = null;
                readingPortLabels = null;
                readingLabels = null;
                deviceLabel = null;
                thread = null;
                Initialized = false;
            }
        }

        /// <summary>
        /// Private so that instances come only through Instance. It registers Shutdown with
        /// TViewExit before building the controls.
        /// </summary>
        private CurrentReadingWindow()
        {
            TViewExit.AddCallback(Shutdown);
            InitializeComponent();
            chart_panels = new List<ChartPanel>();
            _select = null;
            _port = null;
            _show_plots = true;
            _device_data_ids = null;
            _closing = false;

            FormClosing += CurrentReadingWindow_FormClosing;
        }

        // Local instance.
        private static volatile CurrentReadingWindow instance;
        /// <summary>
        /// Guards both the creation and the destruction of instance.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// The most recent device-info download. Completions from any other action are ignored.
        /// </summary>
        private TViewDownloadAction _current_action;
        /// <summary>
        /// One-based port numbers as strings, in the order shown by the port selector. portClosed
        /// maps the selected indexes back through this array.
        /// </summary>
        private object[] _available_port_strings;
        private Button closeButton;
        private Button addButton;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem removeToolStripMenuItem;
        private Button toggleButton;
        private FlowLayoutPanel flowLayoutPanel;
        private IContainer components = null;
                
        /// <summary>
        /// Hide errors are swallowed so that DestroyInstance still runs. Errors raised while
        /// disposing are written to the console.
        /// </summary>
        private void Shutdown()
        {
            try
            {
                Hide();
            }
            catch
            {
            }
            
            try
            {
                DestroyInstance();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }
        
        /// <summary>
        /// Checks whether the single instance of this class has been created.
        /// </summary>
        public static bool IsInitialized
        {
            get { return instance != null; }
        }

        /// <summary>
        /// Retrieves the single instance of this class.
        /// </summary>
        public static CurrentReadingWindow Instance
        {
            // Double-checked locking on a volatile field, so at most one window is created even
            // when two threads read Instance at once.
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new CurrentReadingWindow();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Destroys the single instance of this class.
        /// </summary>
        public static void DestroyInstance()
        {
            // Disposes and clears the instance under the same lock, so the next Instance call
            // builds a fresh window and IsInitialized reports false.
            lock (syncRoot)
            {
                if (instance != null)
                {
                    instance.Dispose();
                    instance = null;
                }
            }
        }

        /// <summary>
        /// Asks the thread of every non-null panel to stop downloading, without removing any panel.
        /// </summary>
        public void AbortDownloads()
        {
            for (int i = 0; i < chart_panels.Count; i++)
            {
                ChartPanel cp = chart_panels[i];

                if (cp != null && cp.thread != null)
                    cp.thread.AbortDownloading();
            }
        }

        /// <summary>
        /// If an earlier handler has already cancelled the close, the window stays usable and
        /// nothing is aborted.
        /// </summary>
        void CurrentReadingWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.Cancel)
                return;

            _closing = true;
            AbortDownloads();
        }

        /// <summary>
        /// The Add button is disabled for the whole add flow so that only one selection chain runs
        /// at a time.
        /// </summary>
        private void AddEnabled(bool value)
        {
            if (value)
            {
                addButton.Enabled = true;
            }
            else
            {
                addButton.Enabled = false;
            }
        }

        /// <summary>
        /// Reads the chart width from settings and clamps it to at least 100; for example, 60
        /// becomes 100 and 300 stays 300.
        /// </summary>
        private int GetWidth()
        {
            int width = Properties.Settings.Default.CurrentReadingPanelWidth;

            if (width < 100)
                width = 100;

            return width;
        }
        
        /// <summary>
        /// Flips the flag once on the UI thread, then rebuilds every panel. The rebuild is needed
        /// because UpdateDevicePanel adds the chart only while _show_plots is true.
        /// </summary>
        private void ShowPlotsToggle()
        {
            if (flowLayoutPanel.InvokeRequired)
            {
                ShowPlotsToggleDelegate d = ShowPlotsToggle;
                flowLayoutPanel.Invoke(d, new object[] { });
                return;
            }
            else
            {
                _show_plots = !_show_plots;

                SuspendLayout();
                flowLayoutPanel.SuspendLayout();

                for (int i=0; i<chart_panels.Count; i++)
                    UpdateDevicePanel(chart_panels[i]);

                flowLayoutPanel.ResumeLayout();
                ResumeLayout();
            }
        }

        /// <summary>
        /// Creates a new auto-sized label with the value font size from settings. It is used for
        /// both the sensor name labels and the value labels.
        /// </summary>
        private Label GetReadingLabel()
        {
            return new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft Sans Serif",
                    Properties.Settings.Default.CurrentReadingValueFontSize,
                    FontStyle.Regular,
                    GraphicsUnit.Point, ((byte)(0)))
            };
        }
        /// <summary>
        /// Rebuilds the contents of cp.devicePanel in a fixed order: close button, device name,
        /// chart if plots are shown, then one table per port. cp.devicePanel and cp.thread must
        /// already be set, and LayoutDevicePanel creates the panel first. The reading tables are
        /// kept across rebuilds, so the value labels keep their text when plots are toggled.
        /// </summary>
        private void UpdateDevicePanel(ChartPanel cp)
        {
            if (flowLayoutPanel.InvokeRequired)
            {
                UpdateDevicePanelDelegate d = UpdateDevicePanel;
                flowLayoutPanel.Invoke(d, new object[] { cp });
                return;
            }
            else
            {
                // Remove old stuff.
                cp.devicePanel.Controls.Clear();

                // Add the X to the new layout.
                cp.xButton = new Button();
                cp.xButton.Image = Properties.Resources.Ximage;
                cp.xButton.Name = "xButton";
                cp.xButton.Size = new System.Drawing.Size(26, 18);
                // Places the button at the panel's current right edge. The top-right anchor keeps
                // it there when the panel resizes.
                cp.xButton.Location = new Point(
                    cp.devicePanel.Size.Width - cp.xButton.Size.Width,
                    0
                    );
                cp.xButton.UseVisualStyleBackColor = true;
                cp.xButton.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
                // xButton_Click finds the panel by comparing the sender with each panel's xButton,
                // so the new button must be stored in cp before any click.
                cp.xButton.Click += new System.EventHandler(this.xButton_Click);
                cp.devicePanel.Controls.Add(cp.xButton);

                // Add the device name label to the new layout.
                cp.deviceLabel = new Label();
                cp.deviceLabel.Font = new Font("Microsoft Sans Serif",
                    Properties.Settings.Default.CurrentReadingTitleFontSize,
                    FontStyle.Regular,
                    GraphicsUnit.Point, ((byte)(0)));
                cp.deviceLabel.AutoSize = true;
                cp.deviceLabel.Text = DeviceDatabase.Instance.DeviceName(cp.thread.device_data_id);
                cp.devicePanel.Controls.Add(cp.deviceLabel);

                if (_show_plots)
                {
                    // Add the chart to the new layout.
                    cp.thread.Chart.AddToControlCollection(cp.devicePanel.Controls);
                    cp.thread.Chart.Redraw(true);
                }

                // Add the readings area.
                if (cp.readingPortLabels == null || cp.readingPanels == null || cp.readingLabels == null || cp.thread.DeviceInfo == null || cp.ports.Count != cp.readingLabels.Count)
                {
                    cp.readingPanels = new List<TableLayoutPanel>();
                    cp.readingPortLabels = new List<Label>();
                    cp.readingLabels = new List<List<Label>>();
                }

                int pn;

                // Only missing tables are created, for positions past the existing lists, but
                // every table is re-added to the rebuilt panel. For example, with two ports on the
                // first build, tables 0 and 1 are created and only the first shows the wait text.
                for (pn = 0; pn < cp.ports.Count; pn++)
                {
                    if (pn >= cp.readingLabels.Count)
                    {
                        TableLayoutPanel table = new TableLayoutPanel();
                        table.ColumnCount = 2;
                        table.RowCount = 1;
                        table.AutoSize = true;
                        cp.readingPanels.Add(table);

                        Label p_label = GetReadingLabel();
                        // Port numbers are zero-based, so Port 0 is shown as "Sensor 1: ".
                        p_label.Text = "Sensor " + (cp.ports[pn].Port + 1).ToString() + ": ";
                        cp.readingPortLabels.Add(p_label);
                        cp.readingLabels.Add(new List<Label>());

                        Label u_label = GetReadingLabel();
                        if (pn == 0)
                            u_label.Text = "Please wait...";
                        else
                            u_label.Text = "";

                        cp.readingLabels[pn].Add(u_label);

                        cp.readingPanels[pn].Controls.Add(cp.readingPortLabels[pn]);
                        cp.readingPanels[pn].Controls.Add(cp.readingLabels[pn][0]);
                    }

                    cp.devicePanel.Controls.Add(cp.readingPanels[pn]);
                }
            }
        }

        /// <summary>
        /// Removes the panel whose close button raised the click, stopping at the first match.
        /// </summary>
        private void xButton_Click(object sender, EventArgs e)
        {
            for(int i=0; i<chart_panels.Count; i++)
                if (chart_panels[i].xButton.Equals(sender))
                {
                    RemoveChart(chart_panels[i]);
                    return;
                }
        }

        /// <summary>
        /// Replaces devicePanel with a new top-down, auto-sized panel, rebuilds it and appends it
        /// to the end of the main flow panel. The chart is first detached from the old panel, with
        /// any error ignored, for example when no panel exists yet on the first layout.
        /// </summary>
        private void LayoutDevicePanel(ChartPanel cp)
        {
            if (flowLayoutPanel.InvokeRequired)
            {
                LayoutDevicePanelDelegate d = LayoutDevicePanel;
                flowLayoutPanel.Invoke(d, new object[] { cp });
                return;
            }
            else
            {
                DeviceLinkHandle link = DeviceLinkDatabase.Instance.Get(cp.thread.device_data_id);
                
                try
                {
                    cp.thread.Chart.RemoveFromControlCollection(cp.devicePanel.Controls);
                }
                catch
                {
                }
                
                // Allocate the new panel.                                    
                cp.devicePanel = new FlowLayoutPanel();
                
                cp.devicePanel.FlowDirection = FlowDirection.TopDown;
                cp.devicePanel.AutoSize = true;
                cp.devicePanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                
                UpdateDevicePanel(cp);

                flowLayoutPanel.Controls.Add(cp.devicePanel);
            }
        }

        /// <summary>
        /// Clears the main flow panel and lays every panel out again in list order, inside one
        /// suspended layout.
        /// </summary>
        private void LayoutAllChartPanels()
        {
            SuspendLayout();
            flowLayoutPanel.SuspendLayout();

            // Remove the panels from the layout.
            flowLayoutPanel.Controls.Clear();

            // Now re-add the panels.
            for (int i = 0; i < chart_panels.Count; i++)
                LayoutDevicePanel(chart_panels[i]);
                
            flowLayoutPanel.ResumeLayout();
            ResumeLayout();
        }

        /// <summary>
        /// Builds a chart sized from settings and a reading thread for the chosen ports, subscribes
        /// to the thread's events, then adds and lays out the panel. Because the panel joins
        /// chart_panels after the subscriptions, any event raised in between finds no panel and
        /// returns early.
        /// </summary>
        public void AddChart(int device_data_id, PortCollection ports)
        {
            ChartPanel cp = new ChartPanel();
            string name = DeviceDatabase.Instance.DeviceName(device_data_id);
            ChartData cd = new ChartData(
                name, 
                0, 0, GetWidth(), Properties.Settings.Default.CurrentReadingChartHeight,
                false, ZedGraph.LegendPos.Bottom, Color.White);

            // Lets this window trim the chart's context menu each time it is raised.
            cd.GraphContextMenu += new ChartData.GraphContextMenuHandler(cd_GraphContextMenu);

            cp.ports = ports;
            cp.thread = new CurrentReadingThread(device_data_id, cd);

            // The ports are handed to the thread before its events are hooked and before the panel
            // is laid out.
            cp.thread.SetupPorts(cp.ports);
            cp.thread.DeviceInfoUpdateEvent += new CurrentReadingThread.DeviceInfoUpdateDelegate(thread_DeviceInfoUpdateEvent);
            cp.thread.CurrentUpdateEvent += new CurrentReadingThread.CurrentUpdateDelegate(thread_CurrentUpdateEvent);

            SuspendLayout();
            flowLayoutPanel.SuspendLayout();

            // Add the panel.
            chart_panels.Add(cp);

            // Now layout the device panels.
            LayoutDevicePanel(cp);

            flowLayoutPanel.ResumeLayout();
            ResumeLayout();
        }

        /// <summary>
        /// Returns true when any panel for this device has a thread whose download has not been
        /// aborted. Several panels may share a device ID.
        /// </summary>
        public bool IsDownloadRunning(int device_data_id)
        {
            for (int i = 0; i < chart_panels.Count; i++)
                if (chart_panels[i].thread.device_data_id == device_data_id && chart_panels[i].thread.DownloadAborted == false)
                    return true;

            return false;
        }

        /// <summary>
        /// Removes every item named "set_default" from the chart menu, searching nested items too,
        /// before the menu is shown.
        /// </summary>
        void cd_GraphContextMenu(ChartData sender, ContextMenuStrip menuStrip)
        {
            ToolStripItem[] items = menuStrip.Items.Find("set_default", true);

            for (int i = 0; i < items.Count(); i++)
                menuStrip.Items.Remove(items[i]);
        }

        /// <summary>
        /// Aborts the thread, ignoring any error, then drops the panel from the list and the
        /// layout. Events the thread raises later find no panel in FindChartPanel and return early.
        /// </summary>
        private void RemoveChart(ChartPanel cp)
        {
            try
            {
                cp.thread.AbortDownloading();
            }
            catch
            {
            }

            SuspendLayout();
            flowLayoutPanel.SuspendLayout();

            chart_panels.Remove(cp);
            
            try
            {
                flowLayoutPanel.Controls.Remove(cp.devicePanel);
            }
            catch
            {
            }
            
            flowLayoutPanel.ResumeLayout();
            ResumeLayout();
        }

        /// <summary>
        /// Linear search by thread reference. It returns null when the thread belongs to no current
        /// panel.
        /// </summary>
        private ChartPanel FindChartPanel(CurrentReadingThread thread)
        {
            int i;

            for (i = 0; i < chart_panels.Count; i++)
                if (chart_panels[i].thread == thread)
                    break;

            if (i >= chart_panels.Count)
                return null;

            return chart_panels[i];
        }

        /// <summary>
        /// The first event only marks the panel as initialized. Any later one warns that the device
        /// was swapped, then rebuilds the panel either way.
        /// </summary>
        void thread_DeviceInfoUpdateEvent(CurrentReadingThread sender)
        {
            ChartPanel cp = FindChartPanel(sender);

            if (cp == null)
                return;

            if (cp.Initialized)
                MessageBox.Show("Device " + cp.deviceLabel.Text + " was swapped with another device.  Old data erased!", "Device changed", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            cp.Initialized = true;

            UpdateDevicePanel(cp);
        }

        /// <summary>
        /// Refreshes the value labels of one panel on the UI thread. Labels are indexed by position
        /// in ports, while SensorInfoList and GetValue are indexed by the port number p.
        /// </summary>
        void thread_CurrentUpdateEvent(CurrentReadingThread sender)
        {
            if (flowLayoutPanel.InvokeRequired)
            {
                thread_CurrentUpdateEventDelegate d = thread_CurrentUpdateEvent;
                flowLayoutPanel.Invoke(d, new object[] { sender });
                return;
            }
            else
            {
                ChartPanel cp = FindChartPanel(sender);

                if (cp == null || sender == null || sender.Current == null)
                    return;

                for (int port_num = 0; port_num < cp.ports.Count; port_num++)
                {
                    int p = cp.ports[port_num].Port;

                    if (sender.DeviceInfo == null || sender.SensorInfoList == null)
                    {
                        cp.readingLabels[port_num][0].Text = "Waiting for device to come online";
                    }
                    else
                    {
                        // Update the number of readings if changed.
                        int i;
                        // Resizes the row when the sensor's channel count differs from its label
                        // count. For example, 2 channels against 1 placeholder label clears the
                        // table, sets 3 columns (the port label plus 2) and adds 2 empty labels.
                        if (sender.SensorInfoList[p].Channels.Count != cp.readingLabels[port_num].Count)
                        {
                            cp.readingLabels[port_num] = new List<Label>();
                            cp.readingPanels[port_num].Controls.Clear();
                            cp.readingPanels[port_num].ColumnCount = sender.SensorInfoList[p].Channels.Count + 1;
                            cp.readingPanels[port_num].Controls.Add(cp.readingPortLabels[port_num]);

                            for (i = 0; i < sender.SensorInfoList[p].Channels.Count; i++)
                            {
                                Label label = GetReadingLabel();
                                label.Text = "";
                                cp.readingLabels[port_num].Add(label);
                                cp.readingPanels[port_num].Controls.Add(cp.readingLabels[port_num][i]);
                            }
                        }

                        // Now update the labels
                        for (i = 0; i < sender.SensorInfoList[p].Channels.Count; i++)
                        {
                            DeviceCurrentValue value = sender.Current.GetValue(p, i);
                            string s = "";

                            if (value != null)
                            {
                                if (value.ValueKnown)
                                {
                                    // Colour shows the alarm state: red for HIGH, blue for LOW and
                                    // green otherwise.
                                    if (value.Alarm == AlarmLimit.HIGH)
                                        cp.readingLabels[port_num][i].ForeColor = Color.Red;
                                    else if (value.Alarm == AlarmLimit.LOW)
                                        cp.readingLabels[port_num][i].ForeColor = Color.Blue;
                                    else
                                        cp.readingLabels[port_num][i].ForeColor = Color.Green;

                                    double val = value.Value;


                                    // Temperatures arrive in Celsius and are converted here,
                                    // before formatting, when the display unit is FAHRENHEIGHT.
                                    if (value.ChannelType == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE &&
                                        Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT)
                                        val = Temperature.CelsiusToFahrenheit(val);

                                    switch (value.ChannelType)
                                    {
                                        case DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY:
                                            // Humidity is rounded to a whole number, so 45.6 is
                                            // shown as "46%".
                                            s = string.Format("{0:0}", val) + "%";
                                            break;
                                        case DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE:
                                            // Temperature keeps two decimals with a degree sign
                                            // and a unit letter, so 21.456 in Celsius is shown as
                                            // "21.46˚C".
                                            s = string.Format("{0:0.00}", val) + "˚";
                                            
                                            if (Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT)
                                                s += "F";
                                            else
                                                s += "C";

                                            break;
                                        default:
                                            // Other channel types are shown unformatted.
                                            s = val.ToString();
                                            break;
                                    }
                                }
                                else
                                {
                                    // Only the first channel carries the no-signal message; the
                                    // other channels are blanked.
                                    if (i == 0)
                                    {
                                        cp.readingLabels[port_num][i].ForeColor = Color.DarkOrange;
                                        s = "No signal from sensor!";
                                    }
                                    else
                                        s = "";
                                }
                            }
                            else
                            {
                                // With no value yet, the first channel shows a waiting message in
                                // black.
                                cp.readingLabels[port_num][i].ForeColor = Color.Black;

                                if (i == 0)
                                    s = "Waiting for device to come online...";
                                else
                                    s = "";
                            }
                                
                            cp.readingLabels[port_num][i].Text = s;
                        }
                    }
                }
            }            
        }

        /// <summary>
        /// Removes the panel at the given index on the UI thread, unsubscribes from its thread's
        /// events and aborts it, then lays out all remaining panels again.
        /// </summary>
        private void Remove(int index)
        {
            if (flowLayoutPanel.InvokeRequired)
            {
                RemoveDelegate d = Remove;
                flowLayoutPanel.Invoke(d, new object[] { index });
                return;
            }
            else
            {
                // Remove from this window.
                ChartPanel cp = chart_panels[index];
                flowLayoutPanel.Controls.Remove(cp.devicePanel);
                cp.thread.DeviceInfoUpdateEvent -= thread_DeviceInfoUpdateEvent;
                cp.thread.CurrentUpdateEvent -= thread_CurrentUpdateEvent;
                cp.thread.AbortDownloading();
                chart_panels.RemoveAt(index);

                // Now re-layout all the chart panels.
                LayoutAllChartPanels();
            }
        }

        private void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < chart_panels.Count; i++)
            {
                ChartPanel cp = chart_panels[i];
            }            
        }
        
        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Ends the add flow. Each selected index is mapped through _available_port_strings to a
        /// zero-based port. For example, with {"1","3"} available, picking index 1 gives "3", which
        /// becomes port 2.
        /// </summary>
        private void portClosed(object sender, FormClosedEventArgs e)
        {
            AddEnabled(true);
            List<int> selectedPorts = _port.getSelectedItems();
            _port.Visible = false;
            _port = null;

            if (selectedPorts.Count > 0)
            {
                PortCollection selects = new PortCollection();

                foreach (int i in selectedPorts)
                    selects.Add(new PortConfigurationElement(Convert.ToInt32(_available_port_strings[i]) - 1));

                AddChart(_selected_device_data_id, selects);
            }

            Activate();
            _selected_device_data_id = -1;
        }

        /// <summary>
        /// A negative selection means no device was chosen and the Add button is re-enabled.
        /// Otherwise, once the link exists, device info and sensor info are downloaded
        /// asynchronously, and Add stays disabled until the flow ends.
        /// </summary>
        private void selectClosed(object sender, FormClosedEventArgs e)
        {
            _selected_device_data_id = _select.getSelectedDevice();
            _select.Visible = false;
            _select = null;
            if (_selected_device_data_id >= 0)
            {
                DeviceLinkHandle link = DeviceLinkDatabase.Instance.Get(_selected_device_data_id);
                if (link == null)
                {
                    Debug.status("Device ID " + _selected_device_data_id.ToString() + " is no longer in the database.");
                    AddEnabled(true);
                }
                else
                {
                    // Determine available ports for this device.
                    _current_action = new TViewDownloadAction(_selected_device_data_id, null);
                    _current_action.DownloadDeviceInfo = true;
                    _current_action.DownloadSensorInfoList = true;
                    _current_action.BeginExecute(_current_action_CompleteCallback);
                    _device_data_ids = null;
                }
            }

            else
                AddEnabled(true);
        }

        /// <summary>
        /// Runs when the download finishes and drops results that arrive after close or belong to
        /// an older action. On failure it resets the selected device, so DownloadComplete
        /// re-enables Add instead of opening the port selector.
        /// </summary>
        private void _current_action_CompleteCallback(TViewDownloadAction action, Exception caught)
        {
            if (IsDisposed || _closing) return;
            if (action != _current_action) return;

            if (caught != null)
            {
                Debug.log("Current reading download of device info from " + action.DeviceName + " failed: " + caught.Message);

                if (action.DeviceDataID == _selected_device_data_id)
                {
                    MessageBox.Show("Unable to download data from TV.  Check connection.", "Error downloading TV data.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    _selected_device_data_id = -1;
                }
            }

            DownloadComplete(action);
        }

        /// <summary>
        /// Marshals to the UI thread, then builds the port choices. It uses connected sensors if
        /// the sensor list was downloaded, otherwise every port the device reports, otherwise four
        /// ports.
        /// </summary>
        private void DownloadComplete(TViewDownloadAction action)
        {
            if (InvokeRequired)
            {
                DownloadCompleteDelegate d = DownloadComplete;
                Invoke(d, new object[] { action });
            }
            else
            {
                // Verify that this is the device we selected.
                
                if (action.DeviceDataID == _selected_device_data_id)
                {
                    // Present selection to ports associated with this device.
                    _device_data_ids = null;                                        
                    
                    if (action.SensorInfoList != null)
                    {
                        // Both device info and sensor info downloaded.
                        int c;
                        int i;

                        // Two passes are made: one counts the connected sensors to size the array,
                        // the next fills it. With sensors 0 and 2 connected out of four, the
                        // result is {"1","3"}.
                        for (c = 0, i = 0; i < action.SensorInfoList.Count(); i++)
                            if (action.SensorInfoList[i].IsSensorConnected)
                                c++;

                        _available_port_strings = new object[c];

                        for (c = 0, i = 0; i < action.SensorInfoList.Count(); i++)
                            if (action.SensorInfoList[i].IsSensorConnected)
                                _available_port_strings[c++] = (i+1).ToString();
                    }
                    else if (action.DeviceInfo != null)
                    {
                        // Without a sensor list, every port that DeviceInfo reports is offered,
                        // whether or not a sensor is connected.
                        _available_port_strings = new object[action.DeviceInfo.NumPorts];

                        for (int i = 0; i < action.DeviceInfo.NumPorts; i++)
                            _available_port_strings[i] = (i+1).ToString();
                    }
                    else
                    {
                        // We weren't able to determine the port info,
                        // so assume 4 ports.
                        _available_port_strings = new object[4];

                        for (int i = 0; i < 4; i++)
                            _available_port_strings[i] = (i+1).ToString();
                    }

                    // The port selector is non-modal; the flow continues in portClosed when it
                    // closes.
                    _port = new PortSelector();
                    _port.SetItems(_available_port_strings);
                    _port.FormClosed += new FormClosedEventHandler(portClosed);
                    _port.Visible = true;
                }
                else
                    AddEnabled(true);
            }
        }

        /// <summary>
        /// Starts the add flow: it records all device IDs, disables Add and opens the device
        /// selection window.
        /// </summary>
        private void addButton_Click(object sender, EventArgs e)
        {
            _device_data_ids = new List<int>();

            for (int i = 0; i < DeviceDatabase.Instance.Devices.Count; i++)
            {
                _device_data_ids.Add(DeviceDatabase.Instance.Devices[i].ID);
            }

            _select = new DeviceSelectionWindow("Select device to add", true);
            AddEnabled(false);
            _select.FormClosed += new FormClosedEventHandler(selectClosed);
            _select.Visible = true;
        }

        /// <summary>
        /// The button text names the next action, so it is set from the state before the toggle;
        /// while plots are shown, it becomes "Show Plots".
        /// </summary>
        private void toggleButton_Click(object sender, EventArgs e)
        {
            if (_show_plots)
                toggleButton.Text = "Show Plots";
            else
                toggleButton.Text = "Hide Plots";
            toggleButton.Invalidate();

            ShowPlotsToggle();
        }

        /// <summary>
        /// Keeps fixed margins around the flow panel. The designer's 775x619 client area gives the
        /// same 751x561 panel.
        /// </summary>
        private void CurrentReadingWindow_Resize(object sender, EventArgs e)
        {
            flowLayoutPanel.Size = new Size(
                ClientSize.Width - 24,
                ClientSize.Height - 58);
        }

        /// <summary>
        /// Disposes the designer container before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the three bottom-anchored buttons, the context menu and the auto-scrolling flow
        /// panel, and wires their events.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.toggleButton = new Button();
            this.closeButton = new Button();
            this.addButton = new Button();
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.removeToolStripMenuItem = new ToolStripMenuItem();
            this.flowLayoutPanel = new FlowLayoutPanel();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();

            // toggleButton
            this.toggleButton.Anchor = AnchorStyles.Bottom;
            this.toggleButton.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.toggleButton.Location = new Point(225, 579);
            this.toggleButton.Name = "toggleButton";
            this.toggleButton.Size = new Size(97, 28);
            this.toggleButton.TabIndex = 0;
            this.toggleButton.Text = "Hide Plots";
            this.toggleButton.UseVisualStyleBackColor = true;
            this.toggleButton.Click += new EventHandler(this.toggleButton_Click);

            // closeButton
            this.closeButton.Anchor = AnchorStyles.Bottom;
            this.closeButton.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.closeButton.Location = new Point(431, 579);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(97, 28);
            this.closeButton.TabIndex = 1;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new EventHandler(this.closeButton_Click);

            // addButton
            this.addButton.Anchor = AnchorStyles.Bottom;
            this.addButton.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.addButton.Location = new Point(328, 579);
            this.addButton.Name = "addButton";
            this.addButton.Size = new Size(97, 28);
            this.addButton.TabIndex = 2;
            this.addButton.Text = "Add";
            this.addButton.UseVisualStyleBackColor = true;
            this.addButton.Click += new EventHandler(this.addButton_Click);

            // contextMenuStrip1
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] { this.removeToolStripMenuItem });
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(118, 26);

            // removeToolStripMenuItem
            this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
            this.removeToolStripMenuItem.Size = new Size(117, 22);
            this.removeToolStripMenuItem.Text = "Remove";
            this.removeToolStripMenuItem.Click += new EventHandler(this.removeToolStripMenuItem_Click);

            // flowLayoutPanel
            this.flowLayoutPanel.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            this.flowLayoutPanel.AutoScroll = true;
            this.flowLayoutPanel.Location = new Point(12, 12);
            this.flowLayoutPanel.Name = "flowLayoutPanel";
            this.flowLayoutPanel.Size = new Size(751, 561);
            this.flowLayoutPanel.TabIndex = 4;

            // CurrentReadingWindow
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(775, 619);
            this.Controls.Add(this.flowLayoutPanel);
            this.Controls.Add(this.toggleButton);
            this.Controls.Add(this.addButton);
            this.Controls.Add(this.closeButton);
            this.Name = "CurrentReadingWindow";
            this.Text = "Current Readings";
            this.Resize += new EventHandler(this.CurrentReadingWindow_Resize);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
