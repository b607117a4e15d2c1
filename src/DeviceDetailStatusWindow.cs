using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// A device's detail window: its chart and its event log. There is one window per chart,
    /// since a chart's control can have one parent only; a device given a new schedule has a new
    /// chart.
    /// </summary>
    public class DeviceDetailStatusWindow : Form
    {
        private static Dictionary<object, DeviceDetailStatusWindow> _windows = new Dictionary<object, DeviceDetailStatusWindow>();

        private ChartData _chart;
        private TViewEventLog _log;
        private Panel chartPanel;
        private ListBox logListBox;
        private bool _refresh_pending;
        private volatile bool _shown;

        /// <summary>
        /// Shows the device's window, creating it when it is not open.
        /// </summary>
        public static void Create(int device_data_id, ChartData chart, TViewEventLog log)
        {
            // The chart's control can only join a form of its own thread, so the window is made
            // there.
            if (chart != null && chart.InvokeRequired)
            {
                chart.BeginInvoke(new MethodInvoker(delegate { Create(device_data_id, chart, log); }));
                return;
            }
            DeviceDetailStatusWindow window;
            object key = (object)chart ?? device_data_id;
            if (!_windows.TryGetValue(key, out window) || window.IsDisposed)
            {
                window = new DeviceDetailStatusWindow(device_data_id, chart, log);
                _windows[key] = window;
            }
            window.Visible = true;
            window.BringToFront();
        }

        private DeviceDetailStatusWindow(int device_data_id, ChartData chart, TViewEventLog log)
        {
            _chart = chart;
            _log = log;

            chartPanel = new Panel();
            chartPanel.Dock = DockStyle.Fill;
            logListBox = TViewDiagnosticsWindow.NewLogBox();
            logListBox.Dock = DockStyle.Bottom;
            logListBox.Height = 150;
            Controls.Add(chartPanel);
            Controls.Add(logListBox);
            ClientSize = new Size(760, 560);
            Text = "Device Status: " + DeviceDatabase.Instance.DeviceName(device_data_id);

            if (_chart != null)
            {
                _chart.AddToControlCollection(chartPanel.Controls);
                chartPanel.Resize += delegate { _chart.SetSize(0, 0, chartPanel.ClientSize.Width, chartPanel.ClientSize.Height); };
            }
            if (_log != null)
            {
                _log.EntryWritten += new TViewEventLog.EntryWrittenDelegate(log_Changed);
                _log.EntryDeleted += new TViewEventLog.EntryDeletedDelegate(log_Changed);
            }
            // Filled once shown, when the chart has its size.
            Shown += delegate
            {
                _shown = true;
                RefreshLog();
                if (_chart != null)
                {
                    _chart.SetSize(0, 0, chartPanel.ClientSize.Width, chartPanel.ClientSize.Height);
                    _chart.Redraw(true);
                }
            };
            FormClosed += delegate
            {
                if (_log != null)
                {
                    _log.EntryWritten -= log_Changed;
                    _log.EntryDeleted -= log_Changed;
                }
                if (_chart != null)
                    _chart.RemoveFromControlCollection(chartPanel.Controls);
                _windows.Remove((object)_chart ?? device_data_id);
            };
        }

        /// <summary>
        /// Raised inside the log's lock on the writer's thread, so the refresh is only queued.
        /// </summary>
        private void log_Changed(object sender)
        {
            if (_refresh_pending || !_shown)
                return;
            _refresh_pending = true;
            BeginInvoke(new MethodInvoker(RefreshLog));
        }

        private void RefreshLog()
        {
            _refresh_pending = false;
            if (_log != null)
                TViewDiagnosticsWindow.ShowLog(logListBox, _log);
        }
    }
}
