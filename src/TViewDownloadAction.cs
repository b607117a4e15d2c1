/*
 * Runs one download request against a single device and collects the results. The caller sets
 * flags, a port and a time range, then runs Execute either directly or on a background thread
 * through BeginExecute. Execute fetches each requested info block through a link handle that is
 * looked up again for every device call. When data is requested, it walks the sensor ports one at
 * a time, works out each port's start and sample count, and downloads in chunks of up to 1000
 * samples into per-port item lists and per-channel curves. Setting Complete to true ends the
 * request once: it detaches the action, marks the curves finished and invokes the callback. An
 * abort sets a flag that is polled between steps and waits on a monitor that Execute pulses on
 * exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TView
{
    // This class represents a single download request
    public class TViewDownloadAction
    {
        // Delegate for Download function's optional status function
        // This will be called after the entire download is complete
        public delegate void CompleteCallbackDelegate(TViewDownloadAction action, Exception e);
        /// <summary>
        /// Set by BeginExecute. It is invoked from the Complete setter when Complete first changes
        /// from false to true, and it receives the stored Exception, which is null when no error
        /// was caught.
        /// </summary>
        private CompleteCallbackDelegate _complete_callback;
        public CompleteCallbackDelegate CompleteCallback { get { return _complete_callback; } private set { _complete_callback = value; } }

        /// <summary>
        /// One ID serves three lookups: the device record for DeviceName, the link handle for every
        /// device call, and the filter for the device-removed event.
        /// </summary>
        int _device_data_id;
        public int DeviceDataID { get { return _device_data_id; } }

        // List of communicationsthreads
        List<TViewDownloadActionList> _action_lists;
        /// <summary>
        /// Lists this action is registered with. The Complete setter and AddActionList lock on this
        /// list object, and the Complete setter swaps in a new empty list once it has detached the
        /// action from the old ones.
        /// </summary>
        private List<TViewDownloadActionList> ActionLists { get { return _action_lists; } set { _action_lists = value; } }

        // Input chart to be updated (may be null)
        ChartData _chart;
        public ChartData ChartData { get { return _chart; } private set { _chart = value; } }

        // Output curves read, these will be updated as we download new data
        // If the curves is already filled in, then it will be appended.
        // If a curve is null, then a new curve will be inserted
        // If there are more elements than needed, an exception will be thrown
        List<List<Curve>> _curves;
        /// <summary>
        /// Indexed as Curves[port][channel]. AddCurveIfNeeded fills in null slots, and Execute
        /// appends each downloaded chunk to every channel curve of the current port.
        /// </summary>
        public List<List<Curve>> Curves { get { return _curves; } set { _curves = value; } }

        // Device info (the one in the output will be valid even if you supply a value in here
        DeviceInfo _device_info;
        public DeviceInfo DeviceInfo { get { return _device_info; } set { _device_info = value; } }

        // Sensor info (the one in the output will be valid even if you supply a value in here
        DeviceSensorInfoList _sensor_info;
        public DeviceSensorInfoList SensorInfoList { get { return _sensor_info; } set { _sensor_info = value; } }

        // Alarm info (the one in the output will be valid even if you supply a value in here
        DeviceAlarmInfo _alarm_info;
        public DeviceAlarmInfo AlarmInfo { get { return _alarm_info; } set { _alarm_info = value; } }

        // Debug info
        DeviceDebugInfo _debug_info;
        public DeviceDebugInfo DebugInfo { get { return _debug_info; } set { _debug_info = value; } }

        // <0 therefore read all sensors.  Otherwise, if >=0, only read this sensor
        int _port;
        /// <summary>
        /// Execute compares this against zero: below zero it picks ports itself in a loop,
        /// otherwise it downloads the given port once and leaves the loop.
        /// </summary>
        public int Port { get { return _port; } set { _port = value; } }

        // Start time and last time
        DateTime _selected_start;
        public DateTime SelectedStart { get { return _selected_start; } set { _selected_start = value; } }

        DateTime _selected_last;
        public DateTime SelectedLast { get { return _selected_last; } set { _selected_last = value; } }

        // Download start and number (may be different from selected depending on what is really recorded)
        List<DateTime> _start;
        /// <summary>
        /// One entry per sensor port, rebuilt by Execute. Each entry holds the time that the port's
        /// first downloaded sample is taken to be at.
        /// </summary>
        public List<DateTime> Start { get { return _start; } set { _start = value; } }

        List<int> _num_samples;
        public List<int> NumSamples { get { return _num_samples; } set { _num_samples = value; } }

        // Items downloaded
        List<List<TViewItem>> _items;
        public List<List<TViewItem>> Items { get { return _items; } set { _items = value; } }

        // Which device ports have downloaded data?
        List<bool> _port_downloaded;
        public List<bool> PortDownloaded { get { return _port_downloaded; } set { _port_downloaded = value; } }

        // Current
        DeviceCurrent _current;
        public DeviceCurrent Current { get { return _current; } set { _current = value; } }

        /// <summary>
        /// Index of the port being downloaded. DownloadBlockHandler also reads it to decide which
        /// item list and curves receive a block.
        /// </summary>
        private int _current_port;
        /// <summary>
        /// Holds the last handle fetched through NewDeviceLinkHandle. AbortActions reads it to
        /// cancel an in-flight transfer, and Execute's finally block clears it.
        /// </summary>
        DeviceLinkHandle _device_link_handle;

        private DeviceLinkHandle DeviceLinkHandle
        {
            get { return _device_link_handle; }
            set { _device_link_handle = value; }
        }

        /// <summary>
        /// Each read performs a fresh database lookup and overwrites the cached handle, so every
        /// device call re-resolves the link. It throws when the device has no link.
        /// </summary>
        private DeviceLinkHandle NewDeviceLinkHandle
        {
            get
            {
                _device_link_handle = DeviceLinkDatabase.Instance.Get(_device_data_id);
                if (null == DeviceLinkHandle)
                    throw new Exception("Unable to communcation with device.  Probably the device isn't connected.");
                return DeviceLinkHandle;
            }
        }

        /// <summary>
        /// Returns an empty string instead of null when there is no device record or the record has
        /// no name.
        /// </summary>
        public string DeviceName
        {
            get
            {
                DeviceData dev = DeviceDatabase.Instance.Get(_device_data_id);
                if (dev == null || dev.Name == null)
                    return "";
                else
                    return dev.Name;
            }
        }

        // Flags indicating which piece of data to download
        bool _download_device_info;
        public bool DownloadDeviceInfo { get { return _download_device_info; } set { _download_device_info = value; } }
        bool _download_sensor_info;
        public bool DownloadSensorInfoList { get { return _download_sensor_info; } set { _download_sensor_info = value; } }
        bool _download_alarm_info;
        public bool DownloadAlarmInfo { get { return _download_alarm_info; } set { _download_alarm_info = value; } }
        bool _download_debug_info;
        public bool DownloadDebugInfo { get { return _download_debug_info; } set { _download_debug_info = value; } }
        bool _download_data;
        public bool DownloadData { get { return _download_data; } set { _download_data = value; } }
        bool _download_all_data;
        public bool DownloadAllData { get { return _download_all_data; } set { _download_all_data = value; } }
        bool _download_current;
        public bool DownloadCurrent { get { return _download_current; } set { _download_current = value; } }
        bool _reboot_to_bootloader;
        public bool RebootToBootloader { get { return _reboot_to_bootloader; } set { _reboot_to_bootloader = value; } }

        int _msec_to_timeout;

        bool _download_aborted;
        public bool Aborted { get { return _download_aborted; } private set { _download_aborted = value; } }

        bool _complete;
        Exception _exception;
        public Exception Exception { get { return _exception; } private set { _exception = value; } }

        /// <summary>
        /// Completion is one-way in effect: only the change from false to true runs the cleanup and
        /// the callback, and any other assignment just stores the value.
        /// </summary>
        private bool Complete
        {
            get { return _complete; }
            set
            {
                // The callback runs on whichever thread sets Complete, which may be the background
                // thread or a caller of AbortActions, and it runs while this lock is held.
                lock (ActionLists)
                {
                    // Remove from action lists if complete
                    if (!_complete && value)
                    {
                        foreach (TViewDownloadActionList list in ActionLists)
                            list.RemoveAction(this);
                        ActionLists = new List<TViewDownloadActionList>();
                        // Removing a newly created delegate works because delegate equality
                        // compares the target object and the method, so it matches the one added
                        // in the constructor.
                        DeviceDatabase.Instance.DeviceRemoved -= new DeviceDatabase.DeviceRemovedEventHandler(Instance_DeviceRemoved);

                        CurvesAreComplete();

                    if (null != CompleteCallback)
                        CompleteCallback(this, Exception);
                    }
                }
                // The flag is stored only after the callback returns, so the callback still sees
                // Complete as false.
                _complete = value;
            }
        }

        /// <summary>
        /// Non-null only for a run started by BeginExecute. Execute uses it to tell a background
        /// run from a direct call, and Execute's finally block clears it.
        /// </summary>
        Thread _execute_thread = null;
        /// <summary>
        /// Records that Execute has already pulsed, so an abort that arrives after Execute finishes
        /// does not wait out the full timeout for a pulse that already happened.
        /// </summary>
        bool _execute_sync_pulsed = false;
        object _execute_sync = new object();

        // Constructor to get default action request
        public TViewDownloadAction(int device_data_id, ChartData chart_data_destination)
        {
            ActionLists = new List<TViewDownloadActionList>();
            CompleteCallback = null;
            _device_data_id = device_data_id;
            ChartData = chart_data_destination;
            Curves = null;
            DeviceInfo = null;
            SensorInfoList = null;
            AlarmInfo = null;
            DebugInfo = null;
            Current = null;
            Port = -1; // Default means all entities            
            _current_port = -1;
            SelectedStart = DateTime.Now;
            SelectedLast = DateTime.Now;
            Start = null;
            NumSamples = null;
            Items = null;
            PortDownloaded = null;
            DownloadDeviceInfo = false;
            DownloadSensorInfoList = false;
            DownloadAlarmInfo = false;
            DownloadDebugInfo = false;
            DownloadData = false;
            DownloadAllData = false;
            DownloadCurrent = false;
            RebootToBootloader = false;
            Aborted = false;
            // Assigning false here takes the setter's plain path, so no cleanup or callback runs.
            Complete = false;
            Exception = null;
            DeviceLinkHandle = null;
            // Register for device removed event
            DeviceDatabase.Instance.DeviceRemoved += new DeviceDatabase.DeviceRemovedEventHandler(Instance_DeviceRemoved);
        }

        /// <summary>
        /// Only reacts to this action's own device. It records the reason, unsubscribes, and then
        /// calls the blocking AbortActions overload, which waits for a background run to stop.
        /// </summary>
        void Instance_DeviceRemoved(DeviceDatabase sender, int device_data_id)
        {
            if (device_data_id == _device_data_id)
            {
                Exception = new Exception("Device was deleted before download completed");
                sender.DeviceRemoved -= new DeviceDatabase.DeviceRemovedEventHandler(Instance_DeviceRemoved);
                AbortActions();
            }
        }


        /// <summary>
        /// Once the action is complete it is never registered again. Otherwise the action and the
        /// list each keep a reference to the other, and the Complete setter later undoes both.
        /// </summary>
        private void AddActionList(TViewDownloadActionList action_list)
        {
            lock (ActionLists)
            {
                if (Complete)
                    return;
                ActionLists.Add(action_list);
                action_list.AddAction(this);
            }
        }

        // Make sure this port has curves initialized
        private void AddCurveIfNeeded(int port)
        {
            if (null == Curves)
            {
                Curves = new List<List<Curve>>();
                // This sizing needs SensorInfoList to be set already. Execute guarantees that
                // before it calls this method.
                for (int i = 0; i < SensorInfoList.Count(); ++i)
                    Curves.Add(null);
            }

            if (null == Curves[port])
                Curves[port] = new List<Curve>();

            for (int channel = 0; channel < SensorInfoList[port].Channels.Count(); ++channel)
            {
                if (Curves[port].Count <= channel)
                    Curves[port].Add(null);

                if (Curves[port].Count <= channel || null == Curves[port][channel])
                {
                    string curve_name = DeviceDatabase.Instance.CurveName(DeviceDataID, SensorInfoList[port], port, channel);
                    Curves[port][channel] = new Curve(DeviceDataID, port, channel, SensorInfoList[port], curve_name);
                    if (null != ChartData)
                        ChartData.AddCurve(Curves[port][channel]);
                }
            }
        }

        /// <summary>
        /// When empty is true, only curves with zero points are removed. Otherwise every curve of
        /// the port is removed. A removed slot is nulled, so AddCurveIfNeeded would create it
        /// again. Nothing happens without a chart.
        /// </summary>
        private void RemoveCurvesFromChart(int port, bool empty)
        {
            if (ChartData != null && Curves[port] != null)
            {
                bool removing_all = true;
                // The loop condition also guards against missing or short sensor info, so the loop
                // ends at once in that case.
                for (int channel = 0; SensorInfoList != null && SensorInfoList.Count() > port && SensorInfoList[port].Channels != null && channel < SensorInfoList[port].Channels.Count(); ++channel)
                {
                    if (Curves[port][channel] != null)
                    {
                        if ((empty && Curves[port][channel].NumPoints == 0) || !empty)
                        {
                            ChartData.RemoveCurve(Curves[port][channel]);
                            Curves[port][channel] = null;
                        }
                        else
                            removing_all = false;
                    }
                }
            }
        }

        /// <summary>
        /// Detaches every curve this action created or was given from the chart, port by port.
        /// </summary>
        public void RemoveCurvesFromChart()
        {
            if (null == Curves)
                return;

            for (int port = 0; port < Curves.Count; ++port)
                RemoveCurvesFromChart(port, false);
        }

        /// <summary>
        /// Detaches only the curves that received no points.
        /// </summary>
        public void RemoveEmptyCurvesFromChart()
        {
            if (null == Curves)
                return;

            for (int port = 0; port < Curves.Count; ++port)
                RemoveCurvesFromChart(port, true);
        }

        /// <summary>
        /// Handles one downloaded block. Blocks arriving after completion are ignored. The block is
        /// cast to sensor data and appended to the current port's items and curves, with each curve
        /// starting at that port's start time.
        /// </summary>
        private void DownloadBlockHandler(DeviceCom device, DeviceDownloadInfo info, Exception e)
        {
            if (Complete)
                return;

            if (null == e)
            {
                DeviceSensorData item_info = (DeviceSensorData)info;
                Items[_current_port].AddRange(item_info.Items);
                if (null != Curves && Curves.Count() > _current_port && null != Curves[_current_port])
                {
                    for (int port = 0; port < SensorInfoList[_current_port].Channels.Count(); ++port)
                        Curves[_current_port][port].AddDownloadItems(Start[_current_port], item_info.Items);
                }
            }
        }

        /// <summary>
        /// Can be called once per run, because a second call while the thread field is set throws.
        /// The callback is stored before the thread starts, so it is in place before Execute can
        /// complete.
        /// </summary>
        public void BeginExecute(CompleteCallbackDelegate complete_callback)
        {
            if (null != _execute_thread)
                throw new Exception("BeginExecute has already been called");
            CompleteCallback = complete_callback;
            _execute_thread = new Thread(new ThreadStart(Execute));
            _execute_thread.Name = "Download Action Thread";
            _execute_thread.Start();
        }

        /// <summary>
        /// Turns the abort flag into an exception, so an abort follows the same catch path as any
        /// failure: the exception is recorded and the action is marked complete.
        /// </summary>
        private void CheckAborted()
        {
            // This is where the code reads to see if it was aborted
            if (Aborted)
            {
                throw new Exception("Download aborted");
            }
        }

        // Run this action, filling in any of the requested data (device info, sensor, alarm, etc)
        // and adding data as it's downloaded to the appropriate curve (make new curves as needed)
        public void Execute()
        {
            // For now, we don't abort synchronous requests (
            if (null != _execute_thread)
            {
                // This will lock on ActionLists (this is where we should
                // read Complete
                AddActionList(TViewDownloadActionList.Instance);
            }

            // Info blocks are fetched in a fixed order, with an abort check before each one, so an
            // abort stops the run at the next step boundary. Info downloaded here replaces any
            // value the caller preset.
            try
            {
                CheckAborted();
                if (DownloadDeviceInfo)
                    DeviceInfo = NewDeviceLinkHandle.DownloadDeviceInfo();
                CheckAborted();
                if (DownloadSensorInfoList)
                    SensorInfoList = NewDeviceLinkHandle.DownloadSensorInfo();
                CheckAborted();
                if (DownloadAlarmInfo)
                    AlarmInfo = NewDeviceLinkHandle.DownloadAlarmInfo();
                CheckAborted();
                if (DownloadDebugInfo)
                    DebugInfo = NewDeviceLinkHandle.DownloadDebugInfo();
                CheckAborted();
                if (DownloadCurrent)
                    Current = NewDeviceLinkHandle.DownloadCurrent();
                CheckAborted();
                if (RebootToBootloader)
                    NewDeviceLinkHandle.RebootToBootloader();
                CheckAborted();

                if (DownloadData || DownloadAllData)
                {
                    // Data needs both values, either downloaded above in this run or set by the
                    // caller beforehand.
                    if (null == DeviceInfo || null == SensorInfoList)
                        throw new Exception("If you want to download data without device/sensor info, then set them manually");
                    // Create all items -- this makes the curve creation easier below
                    Items = new List<List<TViewItem>>();
                    for (int port = 0; port < SensorInfoList.Count(); ++port)
                        Items.Add(new List<TViewItem>());
                    NumSamples = new List<int>();
                    for (int port = 0; port < SensorInfoList.Count(); ++port)
                        NumSamples.Add(0);
                    Start = new List<DateTime>();
                    for (int port = 0; port < SensorInfoList.Count(); ++port)
                        Start.Add(DateTime.Now);
                    PortDownloaded = new List<bool>();
                    for (int port = 0; port < SensorInfoList.Count(); ++port)
                        PortDownloaded.Add(false);

                    if (Port < 0)
                    {
                        for (int port = 0; port < SensorInfoList.Count(); ++port)
                            AddCurveIfNeeded(port);
                    }
                    else
                        AddCurveIfNeeded(Port);

                    // With a fixed port this value is kept. Otherwise it is replaced at the top of
                    // each pass.
                    _current_port = Port;

                    // Each pass handles one port. In all-ports mode the scan picks the first port
                    // that is not yet downloaded and has recorded samples. When none is left, the
                    // index equals Count and the action completes.
                    while (true)
                    {
                        CheckAborted();
                        // We are only downloading one port at a time for data
                        if (Port < 0)
                        {
                            // Example: with 3 ports, port 0 done and port 1 holding no samples,
                            // the scan stops at port 2. On the next pass nothing qualifies, the
                            // index reaches 3, which equals Count, and the action completes.
                            _current_port = 0;
                            for (; _current_port < SensorInfoList.Count(); ++_current_port)
                                if (!PortDownloaded[_current_port] && SensorInfoList[_current_port].NumSamples() > 0)
                                {
                                    break;
                                }
                        }
                        else
                            if (PortDownloaded[_current_port])
                            {
                                Complete = true;
                                return;
                            }

                        if (_current_port == SensorInfoList.Count())
                        {
                            Complete = true;
                            return;
                        }
                        // Calculate start/num samples to read
                        if (DownloadAllData)
                        {
                            Start[_current_port] = SensorInfoList[_current_port].StartTime;
                            NumSamples[_current_port] = SensorInfoList[_current_port].NumSamples();
                        }
                        else
                        {
                            // Copying the fields drops fractions of a second, and the start is
                            // then clamped so it is never before the sensor's first sample.
                            Start[this._current_port] = new DateTime(SelectedStart.Year, SelectedStart.Month, SelectedStart.Day, SelectedStart.Hour, SelectedStart.Minute, SelectedStart.Second);
                            if (Start[this._current_port] < SensorInfoList[_current_port].StartTime)
                                Start[this._current_port] = SensorInfoList[_current_port].StartTime;
                            // The offset is rounded to whole seconds and then up to a multiple of
                            // StorePeriod. Example: with StartTime 12:00:00, StorePeriod 60 and a
                            // selected start of 12:01:30, the offset is 90 seconds, it rounds up
                            // to 120, and the start becomes 12:02:00.
                            long round_seconds = (long)(Start[this._current_port].Subtract(SensorInfoList[_current_port].StartTime).TotalSeconds + 0.5);
                            // Round skip number up to nearest multiple of sensor store period
                            if (SensorInfoList[_current_port].StorePeriod > 1)
                                round_seconds = (round_seconds + SensorInfoList[_current_port].StorePeriod - 1) / SensorInfoList[_current_port].StorePeriod * SensorInfoList[_current_port].StorePeriod;
                            Start[this._current_port] = SensorInfoList[_current_port].StartTime.AddSeconds(round_seconds);
                            // The end is clamped to LastTime and then rounded down to a multiple
                            // of StorePeriod. Continuing the example, 12:10:45 is 645 seconds,
                            // which rounds to 600, giving 12:10:00. The count is (600 - 120) / 60
                            // + 1 = 9 samples.
                            DateTime end = new DateTime(SelectedLast.Year, SelectedLast.Month, SelectedLast.Day, SelectedLast.Hour, SelectedLast.Minute, SelectedLast.Second);
                            if (end > SensorInfoList[_current_port].LastTime)
                                end = SensorInfoList[_current_port].LastTime;
                            if (end >= Start[this._current_port])
                            {
                                round_seconds = (long)(end.Subtract(SensorInfoList[_current_port].StartTime).TotalSeconds + 0.5) / SensorInfoList[_current_port].StorePeriod * SensorInfoList[_current_port].StorePeriod;
                                end = SensorInfoList[_current_port].StartTime.AddSeconds(round_seconds);
                                int num_secs = (int)end.Subtract(Start[this._current_port]).TotalSeconds;
                                if (num_secs >= 0 && SensorInfoList[_current_port].StorePeriod > 0)
                                    NumSamples[_current_port] = num_secs / SensorInfoList[_current_port].StorePeriod + 1; // remainder will only be non zero when end is beyond slotlast (which we caught above)!
                                else
                                    NumSamples[_current_port] = 0;
                            }
                            else
                                NumSamples[_current_port] = 0;
                        }

                        // The port is marked before any data is fetched, so it is never revisited,
                        // even when it has no samples or the fetch fails.
                        PortDownloaded[_current_port] = true;
                        if (NumSamples[_current_port] > 0)
                        {
                            // Download data in 1000 sample chunks
                            for (int index = 0; index < NumSamples[_current_port]; index += 1000)
                            {
                                CheckAborted();
                                DateTime start = Start[_current_port].AddSeconds(SensorInfoList[_current_port].StorePeriod * index);
                                int num_samples = NumSamples[_current_port] - index;
                                if (num_samples > 1000)
                                    num_samples = 1000;

                                CheckAborted();
                                // Fetching a fresh handle for each chunk also updates the cached
                                // field, so AbortActions cancels the transfer on the current link.
                                DeviceSensorData data = NewDeviceLinkHandle.DownloadData(null, _current_port, start, num_samples, DeviceInfo, SensorInfoList);
                                // Items are appended chunk by chunk, so the items and curves
                                // gathered before an abort or failure stay in place.
                                Items[_current_port].AddRange(data.Items);
                                if (null != Curves && Curves.Count() > Port && null != Curves[_current_port])
                                {
                                    for (int channel = 0; channel < SensorInfoList[_current_port].Channels.Count(); ++channel)
                                        Curves[_current_port][channel].AddDownloadItems(start, data.Items);
                                }
                            }
                        }
                        else
                        {
                            // Delete erronous curves (blank ones after end time or infinity I think happen when the data stored on the device
                            // goes away between download SensorInfo and actually reading the data!
                            RemoveCurvesFromChart(_current_port, true);
                        }
                        // A fixed port leaves the loop after a single pass.
                        if (Port >= 0)
                            break;
                    }
                }
                // Also reached directly when only info blocks were requested.
                Complete = true;
            }
            catch (Exception e)
            {
                // The exception is stored before Complete is set, so the callback receives it.
                lock (_execute_sync)
                {
                    Exception = e;
                    Complete = true;
                }
                // Logging has its own try, so a failure while logging cannot hide the original
                // exception.
                try
                {
                    Debug.log("Caught exception in download action: " + e.Message + Environment.NewLine + e.StackTrace);
                } catch { }
                // Only a direct call rethrows. A background run reports the failure only through
                // Exception and the callback.
                if (null == _execute_thread)
                    throw;
            }
            finally
            {
                // The handle is cleared first, so an abort arriving now has no link to cancel. The
                // pulse then wakes any AbortActions caller waiting for this run to end.
                DeviceLinkHandle = null;
                lock (_execute_sync)
                {
                    _execute_sync_pulsed = true;
                    Monitor.PulseAll(_execute_sync);
                }
                _execute_thread = null;
            }
        }

        /// <summary>
        /// Always sets the flag, which a direct Execute call notices at its next check. The extra
        /// handling applies only to a background run: the in-flight transfer is cancelled and,
        /// unless return_immediate is true, the caller waits for the thread to stop.
        /// </summary>
        public void AbortActions(bool return_immediate)
        {
            Aborted = true;
            if (null != _execute_thread)
            {
                try
                {
                    DeviceLinkHandle rx = DeviceLinkHandle;
                    if (null != rx)
                        rx.AbortDownload(return_immediate);

                    if (!return_immediate)
                    {
                        if (!TViewExit.ShuttingDown)
                        {
                            lock (_execute_sync)
                            {
                                // Monitor.Wait releases the lock while it waits, which lets
                                // Execute's finally block take the lock and pulse. The flag check
                                // skips the wait when that has already happened.
                                if (!_execute_sync_pulsed)
                                    Monitor.Wait(_execute_sync, 5000);
                            }
                        }
                        // The wait above allows up to 5 seconds, or none during shutdown, and this
                        // join allows one more second.
                        _execute_thread.Join(1000); // Join for up to a second, in almost all cases, this is done
                        // if the thread is still going (probably in the case where it was never opened)
                        // then we fall through.  Hopefully this only happens during program exit.
                        if (_execute_thread.IsAlive)
                        {
                            TView.Debug.log("Download action background thread refused to exit after 5 seconds.  Doing hard abort.");
                            _execute_thread.Abort();
                            // The thread's own completion step may not have run, so completion is
                            // forced here so that cleanup and the callback still happen.
                            Complete = true;
                        }
                        _execute_thread = null;
                    }
                }
                catch (Exception e)
                {
                    // Any failure during the abort is only logged, and the log call is itself
                    // guarded.
                    try
                    {
                        Debug.log("Caught exception during abort: " + e.Message + Environment.NewLine + e.StackTrace);
                    } catch { }
                }
            }
        }

        /// <summary>
        /// This overload waits for a background run to stop.
        /// </summary>
        public void AbortActions()
        {
            AbortActions(false);
        }


        
        // Call this function when all curves are complete
        public void CurvesAreComplete()
        {
            if (null != Curves)
            {
                for (int port = 0; port < Curves.Count; ++port)
                    if (null != Curves[port])
                    {
                        for (int channel = 0; channel < Curves[port].Count; ++channel)
                            if (null != Curves[port][channel])
                                Curves[port][channel].Building = false;
                    }
            }
        }
    }
  }
