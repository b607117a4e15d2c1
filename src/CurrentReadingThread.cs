/*
 * Runs a background loop that polls one logger device: each pass fetches device info, sensor info
 * and current readings through a TViewDownloadAction, then fetches pending sample data port by
 * port, and merges every result in DownloadComplete into per-port Curves on a shared chart.
 * Listeners are notified of new readings, alarms, tests and link status. When a DownloadSchedule
 * is set, the chart is also written to dated files of the form DateFormat, "-", basename, optional
 * "_ID" and extension; existing files are scanned to decide which one to continue, and a new file
 * is started at each period boundary. The constructor starts the thread, but it blocks until
 * SetupSchedule or SetupPorts has run. Each pass then downloads, applies any pending schedule or
 * ports in _SetupNewSchedule, checks for changed credentials in CheckUserInfo, and sleeps.
 * Settings are guarded by _settings_lock, the in-flight action by _current_action_lock, and file
 * writes by _writing_file_lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using ZedGraph;

namespace TView
{
    /// <summary>
    /// Owns one download thread per device identifier. Public callers only set it up, start it,
    /// abort it and read its published state; every download, merge and save happens on the thread
    /// started by StartThread.
    /// </summary>
    public class CurrentReadingThread
    {
        /// <summary>
        /// Listeners get only the sender and read the new values back through the Current property.
        /// </summary>
        public delegate void CurrentUpdateDelegate(CurrentReadingThread sender);
        /// <summary>
        /// Raised from the DeviceInfo setter after the device identity changes or the info is set
        /// to or from null; listeners read DeviceInfo from the sender.
        /// </summary>
        public delegate void DeviceInfoUpdateDelegate(CurrentReadingThread sender);
        /// <summary>
        /// Invoked from DownloadComplete with the port being merged, the channel and time taken
        /// from the alarm item, AlarmLimit.NEITHER as the limit, and is_start true for alarm starts
        /// and false for alarm ends.
        /// </summary>
        private delegate void DownloadAlarmDelegate(CurrentReadingThread sender, DateTime when, int port, int channel, AlarmLimit limit, bool is_start);
        /// <summary>
        /// Invoked from DownloadComplete with is_start true for test-start items and false for
        /// test-end items, passing the action's Port as the port.
        /// </summary>
        private delegate void DownloadTestDelegate(CurrentReadingThread sender, DateTime when, int port, bool is_start);
        /// <summary>
        /// okay is false when no download has completed within CommunicationLostTimeout seconds,
        /// and true on the first completed download after that.
        /// </summary>
        private delegate void CommunicationStatusChangedDelegate(CurrentReadingThread sender, bool okay);

        /// <summary>
        /// Multicast fields behind the public events. The three private ones below are filled only
        /// in SetupSchedule, which attaches StatusFusion handlers, and are emptied again by the
        /// DownloadSchedule setter.
        /// </summary>
        private CurrentUpdateDelegate CurrentUpdated = null;
        private DeviceInfoUpdateDelegate DeviceInfoUpdated = null;
        private DownloadAlarmDelegate DownloadAlarm = null;
        private DownloadTestDelegate DownloadTest = null;
        private CommunicationStatusChangedDelegate CommunicationStatusChanged = null;
        /// <summary>
        /// Accessors combine handlers into CurrentUpdated, which the Current setter invokes after
        /// every replacement. SetupSchedule also subscribes StatusFusion through this event.
        /// </summary>
        public event CurrentUpdateDelegate CurrentUpdateEvent
        {
            add { CurrentUpdated += value; }
            remove { CurrentUpdated -= value; }
        }
        /// <summary>
        /// Handlers land in DeviceInfoUpdated, which only the DeviceInfo setter invokes.
        /// </summary>
        public event DeviceInfoUpdateDelegate DeviceInfoUpdateEvent
        {
            add { DeviceInfoUpdated += value; }
            remove { DeviceInfoUpdated -= value; }
        }

        /// <summary>
        /// Full path of the file the next save writes. Example: with DateFormat yyyy-MM, basename
        /// log, extension .tvc and NextFileID -1, the name is the formatted NextFileStart followed
        /// by -log.tvc; with NextFileID 2 it ends in -log_2.tvc.
        /// </summary>
        string NextFilename()
        {
            return Path.Combine(FileDirectory, GetFilenameFromDateAndFID(NextFileStart, NextFileID));
        }
        /// <summary>
        /// Forgets the credentials recorded at the last save or file read. Each file-naming
        /// property setter calls it whenever its value really changes, because the target file is
        /// then a different one.
        /// </summary>
        void UnreadFile()
        {
            LastSignedPassword = "";
            LastSavedUsername = "";
        }

        /// <summary>
        /// The setters below call UnreadFile only when the new value differs, so assigning the same
        /// value leaves the recorded credentials alone.
        /// </summary>
        string DateFormat { get { return _date_format; } set { if (_date_format != value) UnreadFile(); _date_format = value; } }
        string _date_format;
        string FileDirectory { get { return _file_directory; } set { if (_file_directory != value) UnreadFile(); _file_directory = value; } }
        string _file_directory;
        string FileBasename { get { return _file_basename; } set { if (_file_basename != value) UnreadFile(); _file_basename = value; } }
        string _file_basename;
        string FileExtension { get { return _file_extension; } set { if (_file_extension != value) UnreadFile(); _file_extension = value; } }
        string _file_extension;
        /// <summary>
        /// -1 means the file name has no _ID suffix; 0 and above are appended as _0, _1 and so on.
        /// </summary>
        int NextFileID { get { return _next_file_id; } set { if (_next_file_id != value) UnreadFile(); _next_file_id = value; } }
        int _next_file_id;
        /// <summary>
        /// Start of the file period being filled. It gives the date part of the file name, and
        /// ClipDownloadCurvesToFile trims requested samples that fall before it.
        /// </summary>
        DateTime NextFileStart { get { return _next_file_start; } set { if (_next_file_start != value) UnreadFile(); _next_file_start = value; } }
        DateTime _next_file_start;

        /// <summary>
        /// Together with SamplesToDownload this is the data request for each port: the data pass
        /// asks for samples from this time up to this time plus (count - 1) store periods. Indexed
        /// by port number, not by position in Ports.
        /// </summary>
        public List<DateTime> DownloadStart; // for each port
        /// <summary>
        /// A value below 2 is forced to 0 everywhere it is recomputed, so a port never requests a
        /// single sample; 0 skips the port in the data pass.
        /// </summary>
        public List<int> SamplesToDownload; // for each port
        /// <summary>
        /// Year 1 means nothing downloaded yet. DownloadComplete compares it with DownloadStart to
        /// skip samples it already holds.
        /// </summary>
        public List<DateTime> LastDownloaded; // start of last downloaded point for each port
        /// <summary>
        /// Copied from LastDownloaded on each successful save. CheckUserInfo compares it with the
        /// sensor start time to decide whether there is unsaved data.
        /// </summary>
        public List<DateTime> LastSaved; // start of last sample saved
        public List<DateTime> LastSavedTime; // time last sample saved

        /// <summary>
        /// Restarted by every DownloadComplete. When its elapsed seconds exceed
        /// CommunicationLostTimeout, the thread reports the link as lost.
        /// </summary>
        Stopwatch LastDownload;
        /// <summary>
        /// Set only after a lost notification has actually been sent, and cleared after the
        /// restored notification, so each loss is reported once.
        /// </summary>
        bool CommuncationLost;
        /// <summary>
        /// Not running means no save has happened yet, which DownloadComplete treats as a save
        /// being due.
        /// </summary>
        Stopwatch LastFileSave;
        /// <summary>
        /// New samples merged since the last save. SaveChart resets it, and AbortDownloadingNoLock
        /// saves once more when it is above 0.
        /// </summary>
        int SamplesNotSaved;
        /// <summary>
        /// LastUsername and LastPassword sign each write and are compared with UserInfo on every
        /// pass; LastSavedUsername and LastSignedPassword record what the last save or read used.
        /// </summary>
        string LastSavedUsername, LastSignedPassword, LastUsername, LastPassword;

        /// <summary>
        /// Identifier used for DeviceDatabase, DeviceLinkDatabase and StatusFusion lookups, and in
        /// log text.
        /// </summary>
        public int device_data_id { get { return _device_id; } private set { _device_id = value; } }
        int _device_id;
        PortCollection _ports;
        /// <summary>
        /// With a schedule in place, the schedule's own port list wins over _ports, which
        /// SetupPorts supplies through new_ports.
        /// </summary>
        public PortCollection Ports
        {
            get
            {
                if (DownloadSchedule != null)
                    return DownloadSchedule.Ports;
                else
                    return _ports;
            }
            private set
            {
                _ports = value;
            }
        }
        /// <summary>
        /// Written under _settings_lock by SetupPorts and consumed by _SetupNewSchedule on the
        /// download thread; SetupSchedule sets it back to null.
        /// </summary>
        PortCollection new_ports; // New model info piggybacks on the associated data download, but need to store it here if it arrives at a bad time
        Thread _thread;
        TViewExit.ShutdownCallbackDelegate _shutdown_callback;
        TViewDownloadAction _current_action; // Accessed only thru DownloadThread
        object _current_action_lock; // For locking access to the _current_action pointer
        /// <summary>
        /// Set by StartDownloading once the thread is started, and cleared when the thread leaves
        /// its loop or the thread is aborted.
        /// </summary>
        bool _downloading;
        public bool IsDownloading { get { return _downloading; } private set { _downloading = value; } }
        /// <summary>
        /// CurvesInit rebuilds it with one null slot per port and channel of DeviceInfo. A null
        /// slot means that channel has no curve. The same list object is handed to each data
        /// action.
        /// </summary>
        List<List<Curve>> Curves; // First index is port, second is channel
        /// <summary>
        /// Year 1 until the first info request. The sleep at the end of each pass is measured from
        /// this time, and abort log messages quote it.
        /// </summary>
        DateTime _last_download; // start time of last download
        object _writing_file_lock; // to prevent 2 threads from trying to write to the same file (at the same time)
        public ChartData Chart { get { return _cd; } private set { _cd = value; DeviceLinkHandle device_link = DeviceLinkDatabase.Instance.Get(device_data_id); } }
        ChartData _cd; // Chart that is being updated (empty if chart isn't given)
        /// <summary>
        /// Device identity from the most recent info download. Changing it resets curves, download
        /// bookkeeping and Current.
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            get
            {
                return _device_info;
            }
            private set
            {
                bool updated = false;
                if (_device_info != null && value != null)
                {
                    // Only serial number, port count, channel count or device type count as a
                    // change. If none differ, the old object is kept and no event is raised.
                    if (value.SerialNumber != _device_info.SerialNumber ||
                        value.NumPorts != _device_info.NumPorts ||
                        value.NumChannels != _device_info.NumChannels ||
                        value.DeviceType != _device_info.DeviceType)
                    {
                        // _device_info is assigned before CurvesInit and
                        // InitLastDownloadedAndSaved because both throw when DeviceInfo is null
                        // and size their lists from it.
                        _device_info = value;
                        updated = true;
                        CurvesInit();
                        InitLastDownloadedAndSaved();
                        // Replacing Current through its setter keeps earlier known values in
                        // _last_known_values, so a cleared reading does not make an existing alarm
                        // look new.
                        Current = new DeviceCurrent(); // Clear model's values so they're (unknown)
                    }
                }
                else
                {
                    // Reached when either side is null. Setting null never builds curves but still
                    // counts as an update, so listeners are told even when null replaces null.
                    _device_info = value;
                    updated = true;
                    if (value != null)
                    {
                        CurvesInit();
                        InitLastDownloadedAndSaved();
                        Current = new DeviceCurrent(); // Clear model's values so they're (unknown)
                    }
                }
                if (updated && DeviceInfoUpdated != null)
                    DeviceInfoUpdated(this);
            }
        }
        DeviceInfo _device_info;
        /// <summary>
        /// 256 stands in while no device info exists. The many port &gt;= NumPorts checks compare
        /// configured ports against this bound.
        /// </summary>
        int NumPorts { get { if (DeviceInfo != null) return DeviceInfo.NumPorts; else return 256; } }
        /// <summary>
        /// Per-port sensor configuration. The setter drops curves that no longer fit the new
        /// configuration, and re-plans ports whose request has run out or runs past the sensor's
        /// last sample.
        /// </summary>
        public DeviceSensorInfoList SensorInfoList
        {
            get
            {
                return _sensor_info_list;
            }
            private set
            {
                if (_sensor_info_list != null && value != null && Ports != null)
                {
                    foreach (var p in Ports)
                    {
                        PortConfigurationElement port = (PortConfigurationElement)p;
                        int i = port.Port;
                        if (i < NumPorts)
                        {
                            // A new serial, sample period, model or channel count invalidates
                            // every curve of the port.
                            if (value[i].SerialNumber != _sensor_info_list[i].SerialNumber ||
                                value[i].SamplePeriod != _sensor_info_list[i].SamplePeriod ||
                                value[i].Model != _sensor_info_list[i].Model ||
                                value[i].Channels.Count() != _sensor_info_list[i].Channels.Count())
                            {
                                // Nulling the slots makes later code treat the channels as having
                                // no curve; DownloadComplete copies fresh curves back from the
                                // next data action.
                                for (int j = 0; j < Curves[i].Count(); j++)
                                    Curves[i][j] = null;
                            }
                            else
                            {
                                for (int j = 0; j < _sensor_info_list[i].Channels.Count(); j++)
                                {
                                    // The last clause keeps curves only if the start-time shift,
                                    // rounded to whole seconds, is a multiple of the store period,
                                    // so old and new samples share one time grid. Example: with
                                    // StorePeriod 30, a 90 s shift gives 90 % 30 = 0 and the
                                    // curves stay; a 95 s shift leaves 5 and they are dropped.
                                    if (value[i].Channels[j] == null != (_sensor_info_list[i].Channels[j] == null) ||
                                        value[i].Channels[j].ChannelType != _sensor_info_list[i].Channels[j].ChannelType ||
                                        value[i].Channels[j].Bits != _sensor_info_list[i].Channels[j].Bits ||
                                        value[i].Channels[j].MaxMeasurement != _sensor_info_list[i].Channels[j].MaxMeasurement ||
                                        value[i].Channels[j].MinMeasurement != _sensor_info_list[i].Channels[j].MinMeasurement ||
                                        value[i].Channels[j].Signed != _sensor_info_list[i].Channels[j].Signed ||
                                        (int)(Math.Abs(_sensor_info_list[i].StartTime.Subtract(value[i].StartTime).TotalSeconds) + 0.5) % _sensor_info_list[i].StorePeriod != 0)
                                    {
                                        for (int k = 0; k < _sensor_info_list[i].Channels.Count(); k++)
                                            Curves[i][k] = null;
                                        // One mismatching channel clears the whole port, so the
                                        // rest of the channels need no check.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else if (DeviceInfo != null)
                    CurvesInit();
                _sensor_info_list = value;
                // Re-plans a port when nothing is pending, or when the planned last sample lies
                // after the sensor's LastTime.
                if (SamplesToDownload != null && Ports != null)
                {
                    foreach (var p in Ports)
                    {
                        PortConfigurationElement port = (PortConfigurationElement)p;
                        int i = port.Port;
                        if (i < NumPorts)
                        {
                            if (SamplesToDownload[i] <= 0 ||
                                DownloadStart[i].AddSeconds((SamplesToDownload[i] - 1) * SensorInfoList[i].StorePeriod) > SensorInfoList[i].LastTime)
                            {
                                if (SensorInfoList[i].NumSamples() > 0 && SensorInfoList[i].StorePeriod > 0)
                                {
                                    // No +1 is added here. Example: StorePeriod 60, DownloadStart
                                    // T and LastTime T+600 s give (600 + 0.5) truncated to 600,
                                    // divided by 60, so 10 samples are requested from T.
                                    SamplesToDownload[i] = (int)((SensorInfoList[i].LastTime - DownloadStart[i]).TotalSeconds + 0.5) / SensorInfoList[i].StorePeriod;
                                    if (SamplesToDownload[i] < 2)
                                        SamplesToDownload[i] = 0;
                                }
                                else
                                    SamplesToDownload[i] = 0;
                            }
                        }
                    }
                    // Only acts when a schedule is set; it fits the new plan to the current file
                    // period.
                    ClipDownloadCurvesToFile(SensorInfoList);
                }
            }
        }
        DeviceSensorInfoList _sensor_info_list;
        /// <summary>
        /// Latest readings of every channel. Each replacement records the old known values,
        /// notifies listeners, and, when no StatusFusion is attached, queues an alarm e-mail for
        /// channels whose alarm state is new.
        /// </summary>
        public DeviceCurrent Current
        {
            get
            {
                return _current;
            }
            private set
            {
                // Runs on the outgoing value, so _last_known_values always describes readings
                // taken before the one being installed.
                if (Current != null)
                {
                    // Save last known values before updating with new current values
                    if (_last_known_values == null)
                        _last_known_values = new List<List<DeviceCurrentValue>>();
                    for (int port = 0; port < Current.NumPorts(); port++)
                    {
                        // The lists grow lazily to fit the largest port and channel seen. Slots
                        // are padded with new DeviceCurrentValue objects, which
                        // CurrentEverDownloaded treats by their ValueKnown flag.
                        while (_last_known_values.Count <= port)
                            _last_known_values.Add(new List<DeviceCurrentValue>());
                        for (int channel = 0; channel < Current.NumChannels(port); channel++)
                        {
                            while (_last_known_values[port].Count <= channel)
                                _last_known_values[port].Add(new DeviceCurrentValue());
                            DeviceCurrentValue new_value = Current.GetValue(port, channel);
                            // Only known values overwrite a slot, so installing an empty
                            // DeviceCurrent after a failed download keeps the earlier readings.
                            if (new_value != null && new_value.ValueKnown)
                                _last_known_values[port][channel] = new_value;
                        }
                    }
                }
                _current = value;
                // Listeners, including StatusFusion when attached, run before the alarm check
                // below.
                if (CurrentUpdated != null)
                    CurrentUpdated(this);

                // If no download schedule is given, generate an alarm e-mail
                if (_status_fusion == null && Current != null)
                {
                    for (int port = 0; port < Current.NumPorts(); port++)
                    {
                        for (int channel = 0; channel < Current.NumChannels(port); channel++)
                        {
                            DeviceCurrentValue new_value = Current.GetValue(port, channel);
                            DeviceCurrentValue last_value = GetLastKnown(port, channel);
                            // An e-mail is queued only when a known value is in an alarm state
                            // other than NEITHER and it differs from the last known state, or the
                            // channel has no last known state. Repeated readings of one alarm
                            // therefore send once.
                            if (new_value != null && new_value.ValueKnown && new_value.Alarm != AlarmLimit.NEITHER &&
                                (last_value == null || last_value.Alarm != new_value.Alarm))
                            {
                                string alarm_name = "Alarm";
                                DeviceData device_data = DeviceDatabase.Instance.Get(_device_id);
                                if (device_data != null)
                                    alarm_name += " on " + device_data.Name;
                                alarm_name += " on port " + port.ToString();
                                string body = "TView detected a new alarm on the Current Reading screen";
                                // The device clock from the new Current fills all four time
                                // arguments.
                                EmailAlertAlarmQueue.AddMessage(alarm_name, body, _device_id, port, channel, new_value.Alarm, EmailAlertAlarmQueue.TimeType.EXACT,
                                    Current.Clock, Current.Clock, EmailAlertAlarmQueue.TimeType.UNKNOWN, Current.Clock, Current.Clock);
                            }
                        }
                    }
                }
            }
        }
        DeviceCurrent _current;
        /// <summary>
        /// False for any port or channel never seen, or whose stored value was never known.
        /// </summary>
        private bool CurrentEverDownloaded(int port, int channel)
        {
            if (_last_known_values == null ||
                _last_known_values.Count <= port || _last_known_values[port] == null ||
                _last_known_values[port].Count <= channel)
                return false;
            else
                return _last_known_values[port][channel].ValueKnown;
        }
        /// <summary>
        /// Null doubles as "no history", which the alarm test above treats as a new alarm.
        /// </summary>
        private DeviceCurrentValue GetLastKnown(int port, int channel)
        {
            if (!CurrentEverDownloaded(port, channel))
                return null;
            else
                return _last_known_values[port][channel];
        }
        List<List<DeviceCurrentValue>> _last_known_values; // first index is port, second is channel

        /// <summary>
        /// Active schedule. Clearing it while StatusFusion is attached detaches all four handlers
        /// and drops the fusion, which re-enables the direct e-mail path in the Current setter.
        /// </summary>
        DownloadSchedule DownloadSchedule
        {
            get
            {
                return _download_schedule;
            }
            set
            {
                // Replacing one schedule with another keeps the existing StatusFusion and its
                // handlers.
                if (_download_schedule != null && value == null && _status_fusion != null) // Removing the download schedule
                {
                    CommunicationStatusChanged -= _status_fusion.AddCommunicationStatusChanged;
                    CurrentUpdateEvent -= _status_fusion.AddCurrentUpdate;
                    DownloadAlarm -= _status_fusion.AddDownloadAlarm;
                    DownloadTest -= _status_fusion.AddDownloadTest;
                    _status_fusion = null;
                }
                _download_schedule = value;
            }
        }
        DownloadSchedule _download_schedule;
        StatusFusion _status_fusion;
        /// <summary>
        /// Pending schedule, written under _settings_lock by SetupSchedule and applied later on the
        /// download thread by _SetupNewSchedule.
        /// </summary>
        DownloadSchedule _new_download_schedule;

        /// <summary>
        /// Serialises changes to DownloadAborted across StartDownloading, StartThread and
        /// AbortDownloading.
        /// </summary>
        object _download_aborted_lock;
        /// <summary>
        /// The download thread polls this flag in its outer loop, its info retry loop and its
        /// per-port loop, and stops at the next check.
        /// </summary>
        public bool DownloadAborted
        {
            get
            {
                return _download_aborted;
            }
            private set
            {
                _download_aborted = value;
            }
        }
        bool _download_aborted;

        public TViewEventLog EventLog { get { return _event_log; } private set { _event_log = value; } }
        TViewEventLog _event_log;
        object _settings_lock; // locks whenever access to Ports, DeviceInfo, SensorInfoList, _new_download_schedule is made
        bool SetupCalled; // Release thread only after Setup called
        /// <summary>
        /// Taken from UserInfo.WaitingOnUser. While set, _SetupNewSchedule skips its save and
        /// DownloadComplete uses AutoDownloadHoldoffSavePeriod instead of AutoDownloadSavePeriod.
        /// </summary>
        bool HoldOffNewFile; // Don't create a new file for the next download because of unsigned file
        /// <summary>
        /// Plain fields are set before the properties whose setters read other state, and
        /// _download_aborted_lock exists before StartDownloading locks it. The thread started at
        /// the end blocks until SetupSchedule or SetupPorts is called.
        /// </summary>
        public CurrentReadingThread(int tvid, ChartData chart)
        {
            _download_aborted_lock = new object();
            _status_fusion = null;
            _download_schedule = null;
            _new_download_schedule = null;
            DownloadStart = null;
            SamplesToDownload = null;
            LastDownloaded = null;
            LastSaved = null;
            Curves = null;
            HoldOffNewFile = UserInfo.Instance.WaitingOnUser;
            // Goes through the setter, so UnreadFile runs here as well.
            DateFormat = "";
            FileDirectory = null;
            FileBasename = null;
            FileExtension = null;
            NextFileID = -1;
            NextFileStart = DateTime.Now;
            LastSavedTime = new List<DateTime>();
            Ports = null;
            new_ports = null;
            // The setter's null branch runs with no listeners yet attached, so nothing is raised.
            DeviceInfo = null;
            SensorInfoList = null;
            LastDownload = new Stopwatch();
            LastDownload.Start();
            CommuncationLost = false;
            LastFileSave = new Stopwatch(); // This is for when it last wrote a data file (so it knows whether 1 minute time has elapsed)
            SamplesNotSaved = 0;
            UnreadFile();
            LastUsername = "";
            LastPassword = "";
            device_data_id = tvid;
            Chart = chart;
            // Year 1 marks that no info request has been made.
            _last_download = new DateTime(1, 1, 1);
            _writing_file_lock = new object();
            _thread = null;
            _current_action = null;
            _current_action_lock = new object();
            IsDownloading = false;
            _current = null;
            _last_known_values = null;
            _settings_lock = new object();
            CurrentUpdated = null;
            DeviceInfoUpdated = null;
            DownloadAlarm = null;
            DownloadTest = null;
            CommunicationStatusChanged = null;
            // Current is still null, so the setter records no history; with no StatusFusion it
            // runs the alarm scan over the empty reading.
            Current = new DeviceCurrent();
            SetupCalled = false;
            EventLog = new TViewEventLog(Properties.Settings.Default.CurrentReadingEventLogEntries);
            // The thread starts at once but waits inside DownloadThread for SetupCalled.
            StartDownloading();
        }
        /// <summary>
        /// Does nothing while already downloading. Otherwise it clears the abort flag, clears
        /// device and sensor info so the thread downloads them again, and starts a new thread.
        /// </summary>
        public void StartDownloading()
        {
            if (_downloading)
                return;
            if (DownloadSchedule != null)
                Debug.log("Autodownload " + this.DownloadSchedule.ID.ToString() +
                    " for TVID " + device_data_id.ToString()
                    + " is starting");
            lock (_download_aborted_lock)
            {
                DownloadAborted = false;
            }
            // The null assignment raises DeviceInfoUpdated when listeners are attached, telling
            // them the device is unknown until the first pass completes.
            DeviceInfo = null;
            SensorInfoList = null;
            // StartThread stops any previous thread before starting the new one.
            StartThread();
            // Set after the thread has started; the thread itself clears it again when it leaves
            // its loop.
            _downloading = true;
        }
        private void ResetCurrent()
        {
            // Goes through the Current setter, so history is kept and listeners are notified.
            Current = new DeviceCurrent();
        }
        private void ResetCurrent(int port)
        {
            // Changes the existing reading in place, so no CurrentUpdated event follows.
            Current.ResetPort(port);
        }
        /// <summary>
        /// Multi-line messages, such as those with stack traces, become one timestamped event-log
        /// entry per line.
        /// </summary>
        private void AddLog(string s)
        {
            string[] lines = s.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                EventLog.WriteEntry(DateTime.Now.ToString() + ":" + line);
            }
        }
        /// <summary>
        /// Writes the chart to the current target file, but only when a schedule is set. Held under
        /// _writing_file_lock so AbortDownloadingNoLock can wait for a write in progress before
        /// stopping the thread.
        /// </summary>
        private void SaveChart(ChartData chart)
        {
            if (DownloadSchedule == null)
                return; // Only save when a download schedule is set
            Monitor.Enter(_writing_file_lock);
            try
            {
                try
                {
                    // Signs the write with LastUsername and LastPassword, which CheckUserInfo
                    // keeps in step with UserInfo.
                    txv.write(chart, NextFilename(), LastUsername, LastPassword);
                    foreach (var p in Ports)
                    {
                        PortConfigurationElement port = (PortConfigurationElement)p;
                        if (port.Port >= NumPorts)
                            continue;
                        // Marks everything downloaded so far as saved, port by port.
                        LastSaved[port.Port] = LastDownloaded[port.Port];
                    }
                    SamplesNotSaved = 0;
                    // Restarting the stopwatch delays the next periodic save in DownloadComplete
                    // by a full save period.
                    if (LastFileSave.IsRunning)
                    {
                        LastFileSave.Stop();
                        LastFileSave.Reset();
                    }
                    LastFileSave.Start();
                    LastSavedUsername = LastUsername;
                    LastSignedPassword = LastPassword;
                    AddLog("File saved: " + NextFilename());
                }
                catch (Exception e)
                {
                    Debug.log("Error saving autodownload to file " + NextFilename()
                        + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
                    AddLog("Error saving autodownload to file " + NextFilename()
                        + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
                    // A failed write moves to the next ID and retries once. Example: NextFileID -1
                    // becomes 0, so the retry writes the same date and basename with an _0 suffix.
                    NextFileID++;
                    try
                    {
                        txv.write(chart, NextFilename(), LastUsername, LastPassword);
                        foreach (var p in Ports)
                        {
                            PortConfigurationElement port = (PortConfigurationElement)p;
                            if (port.Port >= NumPorts)
                                continue;
                            LastSaved[port.Port] = LastDownloaded[port.Port];
                        }
                        SamplesNotSaved = 0;
                        if (LastFileSave.IsRunning)
                        {
                            LastFileSave.Stop();
                            LastFileSave.Reset();
                        }
                        LastFileSave.Start();
                        LastSavedUsername = LastUsername;
                        LastSignedPassword = LastPassword;
                        AddLog("File saved: " + NextFilename());
                    }
                    catch (Exception e2)
                    {
                        Debug.log("Error saving autodownload to file " + NextFilename()
                            + ".  Giving up." + Environment.NewLine + e2.Message + Environment.NewLine + e2.StackTrace);
                        AddLog("Error saving autodownload to file " + NextFilename()
                            + ".  Giving up." + Environment.NewLine + e2.Message + Environment.NewLine + e2.StackTrace);
                        // When the retry also fails, the ID goes back, so the next save tries the
                        // original name again.
                        NextFileID--;
                    }
                }
            }
            finally
            {
                Monitor.Exit(_writing_file_lock);
            }
        }
        /// <summary>
        /// Queues a schedule for the download thread and releases its initial wait. The first
        /// non-null schedule also creates a StatusFusion and wires it to the four notification
        /// delegates. The schedule itself is applied later on the thread by _SetupNewSchedule.
        /// </summary>
        public void SetupSchedule(DownloadSchedule download_schedule)
        {
            Monitor.Enter(_settings_lock);
            try
            {
                _new_download_schedule = download_schedule;
                // Clearing pending ports makes the schedule's own Ports list apply.
                new_ports = null;
                if (download_schedule != null && _status_fusion == null) // Add status fusion
                {
                    _status_fusion = new StatusFusion(device_data_id, Chart, EventLog);
                    CommunicationStatusChanged += _status_fusion.AddCommunicationStatusChanged;
                    CurrentUpdateEvent += _status_fusion.AddCurrentUpdate;
                    DownloadAlarm += _status_fusion.AddDownloadAlarm;
                    DownloadTest += _status_fusion.AddDownloadTest;
                }
            }
            finally
            {
                // Done in finally, so the download thread is released even if creating the fusion
                // throws. PulseAll wakes the Monitor.Wait in DownloadThread.
                SetupCalled = true;
                Monitor.PulseAll(_settings_lock);
                Monitor.Exit(_settings_lock);
            }
            if (download_schedule == null)
                AddLog("Setup download");
            else
            {
                string log_string = "Setup download, saving to basename " + download_schedule.FilenameBase + ", new file ";
                // Only the four listed frequencies add a word; any other value leaves the log text
                // without one.
                switch (download_schedule.NewFileFrequency)
                {
                    case DownloadSchedule.NewFileFrequencyEnum.ANNUALLY:
                        log_string += "annually";
                        break;
                    case DownloadSchedule.NewFileFrequencyEnum.DAILY:
                        log_string += "daily";
                        break;
                    case DownloadSchedule.NewFileFrequencyEnum.MONTHLY:
                        log_string += "monthly";
                        break;
                    case DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY:
                        log_string += "semi-annually";
                        break;
                }
                log_string += ", ports ";
                foreach (PortConfigurationElement port in download_schedule.Ports)
                {
                    // Before device info arrives NumPorts is 256, so nearly all ports are listed.
                    if (port.Port >= NumPorts)
                        continue;
                    log_string += port.Port.ToString() + " ";
                }
                AddLog(log_string);
            }
        }
        /// <summary>
        /// Called from outside thread to update the Ports
        /// </summary>
        /// <param name="ports">List of ports to download.</param>
        public void SetupPorts(PortCollection ports)
        {
            // Queues a port list without a schedule. Because the pending schedule is cleared,
            // _SetupNewSchedule will also clear any active schedule and its StatusFusion.
            Monitor.Enter(_settings_lock);
            try
            {
                _new_download_schedule = null;
                new_ports = ports;
            }
            finally
            {
                SetupCalled = true;
                Monitor.PulseAll(_settings_lock);
                Monitor.Exit(_settings_lock);
            }
            string log_string = "Downloading from ports ";
            foreach (PortConfigurationElement port in ports)
            {
                if (port.Port >= NumPorts)
                    continue;
                log_string += port.Port.ToString() + " ";
            }
            AddLog(log_string);
        }
        /// <summary>
        /// Increments NextFileID until NextFilename names no existing file. Example: if both the
        /// suffixless name and the _0 name exist, it stops at 1.
        /// </summary>
        private void AvoidFilenameCollision()
        {
            while (File.Exists(NextFilename()))
                NextFileID++;
        }
        /// <summary>
        /// Called from CheckUserInfo when the credentials change. It picks the existing file that
        /// fits the new credentials, rebuilds the per-port plan from the sensor info, and then
        /// continues that file, starts a new one after it, or starts fresh when no file exists.
        /// Runs under _settings_lock; a read failure restarts the whole scan through continue.
        /// </summary>
        private void ScanDirectoryAndPrepareDownload(string new_username, string new_password)
        {
            // Look for any existing files with the correct prefix (or newer)
            Monitor.Enter(_settings_lock);
            try
            {
                if (DownloadSchedule == null)
                    return;
                if (DeviceInfo == null || SensorInfoList == null)
                    throw new Exception("Trying to setup a download schedule for a device without device info downloaded.");
                while (true) // Loop to re-run in case people type in username and password after encountering an error reading a file
                {
                    // Files are probed into a temporary chart so the live chart is untouched until
                    // a file is chosen.
                    ChartData temp_cd = new ChartData(Chart.Title, 0, 0, Properties.Settings.Default.AutoDownloadChartWidth,
                        Properties.Settings.Default.AutoDownloadChartHeight, false, LegendPos.Bottom, Color.White);
                    int latest_fid = -1;
                    DateTime latest_file_time = DateTime.Now;
                    string latest_file = null;
                    // Records what temp_cd currently holds, so scan 2 can skip reading the chosen
                    // file a second time.
                    string last_read_file = null;

                    // File scan 1: See if any of the files use the user's password, choose that one, otherwise the first one
                    List<string> files = ScanDirectory();
                    foreach (string filename in files)
                    {
                        string full_filename = Path.Combine(FileDirectory, filename);
                        try
                        {
                            // Read the file and detect whether it is signed
                            while (temp_cd.CurveCount > 0)
                                temp_cd.RemoveCurve(0);
                            txv.read(temp_cd, full_filename, new_username, new_password);
                            last_read_file = full_filename;

                            // Determine whether this file contains the most recent date
                            DateTime file_time;
                            int fid;
                            GetDateAndFIDFromFilename(filename, out file_time, out fid);

                            // With credentials, the first file carrying a valid signature wins at
                            // once; otherwise the newest readable file is kept as a fallback.
                            // Without credentials, the newest file is taken first, and a later
                            // file replaces it and ends the scan only when that file is unsigned.
                            if (new_password != "" || new_username != "")
                            {
                                if (temp_cd.IsFileSigned && temp_cd.IsSignatureValid)
                                {
                                    latest_fid = fid;
                                    latest_file_time = file_time;
                                    latest_file = full_filename;
                                    break; // Found a file that has our username and password, can stop scanning immediately
                                }
                                else
                                {
                                    if (latest_file == null)
                                    {
                                        latest_fid = fid;
                                        latest_file_time = file_time;
                                        latest_file = full_filename;
                                        // Continue scanning until all files are scanned or find one signed with our username and password
                                    }
                                    else
                                    {
                                        // Already found a file to use, keep scanning until all files are scanned or find one signed with our username an password
                                    }
                                }
                            }
                            else
                            {
                                if (latest_file == null)
                                {
                                    latest_fid = fid;
                                    latest_file_time = file_time;
                                    latest_file = full_filename;
                                    // Continue scanning until all files are scanned or find one signed with our username and password
                                }
                                else
                                {
                                    if (temp_cd.IsFileSigned)
                                    {
                                        // Already found a file to use, keep scanning until all files are scanned or find one signed with our username an password
                                    }
                                    else
                                    {
                                        latest_fid = fid;
                                        latest_file_time = file_time;
                                        latest_file = full_filename;
                                        break; // Found a file that isn't signed
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " caught exception while reading " + full_filename + ": " + e.Message + Environment.NewLine + e.StackTrace);
                            AddLog("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " caught exception while reading " + full_filename + ": " + e.Message + Environment.NewLine + e.StackTrace);
                            try
                            {
                                // Any read failure moves the file aside under a BAD_ prefix; a
                                // failed move is only logged.
                                File.Move(full_filename, Path.Combine(FileDirectory, "BAD_" + filename));
                            }
                            catch (Exception e2)
                            {
                                Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                                    + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                    + " caught exception while moving " + full_filename + ": " + e2.Message + Environment.NewLine + e2.StackTrace);
                            }
                        }
                    }

                    // Set up configuration for new file
                    DownloadStart = new List<DateTime>();
                    SamplesToDownload = new List<int>();
                    LastDownloaded = new List<DateTime>();
                    LastSaved = new List<DateTime>();
                    for (int i = 0; i < DeviceInfo.NumPorts; i++)
                    {
                        DownloadStart.Add(SensorInfoList[i].StartTime);
                        SamplesToDownload.Add(SensorInfoList[i].NumSamples());
                        LastDownloaded.Add(new DateTime(1, 1, 1));
                        LastSaved.Add(new DateTime(1, 1, 1));
                    }

                    // File scan 2: If the chosen file isn't the last file read, read it.
                    try
                    {
                        // The signature checks below read temp_cd, so the chosen file is re-read
                        // when the scan ended on a different one.
                        if (latest_file != null && last_read_file != latest_file)
                        {
                            while (temp_cd.CurveCount > 0)
                                temp_cd.RemoveCurve(0);
                            txv.read(temp_cd, latest_file, new_username, new_password);
                            last_read_file = latest_file;
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                            + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                            + " caught exception while reading " + latest_file + ": " + e.Message + Environment.NewLine + e.StackTrace);
                        AddLog("Autodownload " + DownloadSchedule.ID.ToString()
                            + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                            + " caught exception while reading " + latest_file + ": " + e.Message + Environment.NewLine + e.StackTrace);
                        // Restarts the outer loop, which rescans the directory from scratch.
                        continue;
                    }
                    // && binds tighter than ||, so the second alternative is tested on its own.
                    // This branch covers a chosen file whose signature does not match the supplied
                    // credentials, and a signed file when no credentials were given. Either way
                    // that file cannot be continued, so a new file is started.
                    if (latest_file != null && // Files were signed, but were not signed with the username and password provided
                        ((new_password != "" || new_username != "") && (!temp_cd.IsFileSigned || !temp_cd.IsSignatureValid)) ||
                        (new_password == "" && new_username == "" && temp_cd.IsFileSigned)) // OR the use bypassed the username and password
                    {
                        // Start a new file and clip based on actual downloads
                        while (Chart.CurveCount > 0)
                            Chart.RemoveCurve(0);
                        CurvesInit();

                        // Set download start to beginning of next new file span
                        DateTime orig_next_file_start = latest_file_time;
                        // Moves each port's request to the first sample at or after the chosen
                        // file's period start. Example: a period start 100 s after the sensor
                        // start with StorePeriod 30 gives (100 + 29) / 30 = 4, so the download
                        // starts 120 s after the sensor start with 4 fewer samples.
                        foreach (var p in Ports)
                        {
                            PortConfigurationElement port = (PortConfigurationElement)p;
                            int sensor_num = port.Port;
                            if (sensor_num >= NumPorts)
                                continue;
                            if (SamplesToDownload[sensor_num] <= 0)
                                continue;

                            // Clip sensor chart
                            int next_sample_to_add = ((int)((orig_next_file_start - SensorInfoList[sensor_num].StartTime).TotalSeconds + 0.5) +
                                SensorInfoList[sensor_num].StorePeriod - 1) /
                                SensorInfoList[sensor_num].StorePeriod;
                            DownloadStart[sensor_num] = SensorInfoList[sensor_num].StartTime.AddSeconds(
                                next_sample_to_add * SensorInfoList[sensor_num].StorePeriod);
                            SamplesToDownload[sensor_num] = SensorInfoList[sensor_num].NumSamples() - next_sample_to_add;
                            LastDownloaded[sensor_num] = DownloadStart[sensor_num];
                        }
                        // NextFileStart becomes the earliest period holding a pending sample,
                        // falling back to the current period when no port has samples pending.
                        NextFileStart = RoundDateDown(DateTime.Now);
                        bool first = true;
                        foreach (var p in Ports)
                        {
                            PortConfigurationElement port = (PortConfigurationElement)p;
                            int sensor_num = port.Port;
                            if (sensor_num >= NumPorts)
                                continue;
                            if (SamplesToDownload[sensor_num] <= 0)
                                continue;
                            if (first || RoundDateDown(DownloadStart[sensor_num]) < NextFileStart)
                            {
                                // Haven't set the NextFileStart value yet or NextFileStart isn't the beginning of next file span
                                NextFileStart = RoundDateDown(DownloadStart[sensor_num]);
                            }
                            first = false;
                        }
                        // Staying in the chosen file's period needs an ID above that file's, so
                        // the signed file is not overwritten; a new period starts with no suffix.
                        if (orig_next_file_start != NextFileStart) // Start month is new
                            NextFileID = -1;
                        else
                            NextFileID = latest_fid + 1;
                        // Skips past names that already exist before the first write.
                        AvoidFilenameCollision();
                        ClipDownloadCurvesToFile(SensorInfoList);
                    }
                    else if (latest_file == null) // Couldn't find any files that match the autodownload file pattern
                    {
                        // Remove any stale curves and set the start time to ridiculously early so that all the data is downloaded
                        // The download routine will clip to the correct month/day/year later
                        while (Chart.CurveCount > 0)
                            Chart.RemoveCurve(0);
                        CurvesInit();
                        NextFileID = -1;
                        NextFileStart = RoundDateDown(DateTime.Now);
                        bool first = true;
                        foreach (var p in Ports)
                        {
                            PortConfigurationElement port = (PortConfigurationElement)p;
                            int sensor_num = port.Port;
                            if (sensor_num >= NumPorts)
                                continue;
                            if (SamplesToDownload[sensor_num] <= 0)
                                continue;
                            if (first || RoundDateDown(DownloadStart[sensor_num]) < NextFileStart)
                            {
                                // Haven't set the NextFileStart value yet or NextFileStart isn't the beginning of next file span
                                NextFileStart = RoundDateDown(DownloadStart[sensor_num]);
                            }
                            first = false;
                        }
                        // Reached only when no configured port has samples pending. The period
                        // then comes from the configured ports' start times regardless of their
                        // sample counts.
                        if (first)
                        {
                            foreach (var p in Ports)
                            {
                                PortConfigurationElement port = (PortConfigurationElement)p;
                                int sensor_num = port.Port;
                                if (sensor_num >= NumPorts)
                                    continue;
                                if (first || RoundDateDown(DownloadStart[sensor_num]) < NextFileStart)
                                {
                                    // Haven't set the NextFileStart value yet or NextFileStart isn't the beginning of next file span
                                    NextFileStart = RoundDateDown(DownloadStart[sensor_num]);
                                }
                                first = false;
                            }
                        }
                    }
                    else // Found a file to use with the username and password provided
                    {
                        while (Chart.CurveCount > 0)
                            Chart.RemoveCurve(0);
                        try
                        {
                            txv.read(Chart, latest_file, new_username, new_password);
                        }
                        catch (Exception e)
                        {
                            Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " caught exception while reading " + latest_file + ": " + e.Message + Environment.NewLine + e.StackTrace);
                            AddLog("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " caught exception while reading " + latest_file + ": " + e.Message + Environment.NewLine + e.StackTrace);
                            continue;
                        }
                        MatchCurvesOnChart();
                        foreach (var p in Ports)
                        {
                            PortConfigurationElement port = (PortConfigurationElement)p;
                            if (port.Port >= NumPorts)
                                continue;
                            // Requests resume after the file's last saved point. Example:
                            // StorePeriod 60 and LastTime 600 s after LastSaved give 600 / 60 + 1
                            // = 11 samples.
                            if (LastSaved[port.Port] > DownloadStart[port.Port])
                            {
                                DownloadStart[port.Port] = LastSaved[port.Port];
                                for (int i = 0; i < Curves[port.Port].Count; i++)
                                {
                                    if (Curves[port.Port][i] == null)
                                        continue;
                                    if (Curves[port.Port][i].SensorInfo.StorePeriod > 0)
                                    {
                                        SamplesToDownload[port.Port] =
                                            (int)((SensorInfoList[port.Port].LastTime - DownloadStart[port.Port]).TotalSeconds + 0.5)
                                            / Curves[port.Port][i].SensorInfo.StorePeriod + 1;
                                        break;
                                    }
                                }
                            }
                        }
                        // The continued file keeps its own ID and period, and its credentials are
                        // recorded as the ones last used.
                        NextFileID = latest_fid;
                        NextFileStart = latest_file_time;
                        LastSavedUsername = new_username;
                        LastSignedPassword = new_password;
                        ClipDownloadCurvesToFile(SensorInfoList);
                    }

                    // Generate chart title
                    Chart.Title = "Autodownload from " + DeviceDatabase.Instance.DeviceName(DownloadSchedule.DeviceDataID);

                    AddLog("Next filename is " + NextFilename());
                    foreach (var p in Ports)
                    {
                        PortConfigurationElement port = (PortConfigurationElement)p;
                        if (port.Port >= NumPorts)
                            continue;
                        AddLog("Download for sensor " + (port.Port + 1).ToString() + " starts " +
                            DownloadStart[port.Port].ToString() + ", for " + SamplesToDownload[port.Port].ToString() + " samples");
                    }

                    // The loop exists only to retry after a read failure, so success leaves it
                    // here.
                    break;
                }
            }
            finally
            {
                Monitor.Exit(_settings_lock);
            }
        }
        /// <summary>
        /// Runs on the download thread each pass and applies a pending schedule or port list. It
        /// saves the current chart, installs the new settings, clears the chart, and rebuilds the
        /// per-port plan. With a schedule it derives file naming and scans the directory for a file
        /// to continue; without one it requests only the newest samples. Returns at once when
        /// nothing is pending.
        /// </summary>
        private void _SetupNewSchedule()
        {
            Monitor.Enter(_settings_lock);
            try
            {
                if (_new_download_schedule == null && new_ports == null)
                    return;
                // SaveChart only writes when a schedule is still active, so this flushes the old
                // schedule's data before anything is replaced.
                if (!HoldOffNewFile)
                    SaveChart(Chart);

                // Set ports (if user modified ports)
                Ports = new_ports;
                new_ports = null;

                // Set new download schedule
                bool parameters_changed = false;
                string new_autodownload_title = "";
                if (DeviceInfo == null || SensorInfoList == null)
                    throw new Exception("Trying to setup a download schedule for a device without device info downloaded.");
                if (_new_download_schedule != null)
                {
                    // Is current the same as the new one?
                    if (DownloadSchedule != null && DownloadSchedule.FilenameBase == _new_download_schedule.FilenameBase &&
                        DownloadSchedule.NewFileFrequency == _new_download_schedule.NewFileFrequency)
                    {
                        if (DownloadSchedule.DeviceDataID == _new_download_schedule.DeviceDataID)
                        {
                            _new_download_schedule = null; // User has changed settings on the Edit Schedule... form without changing anything.
                            return;
                        }
                        else
                            parameters_changed = true;
                    }
                }
                // The schedule is set to null only when no new schedule follows, so that the setter
                // removes the StatusFusion handlers in that case.
                if (_new_download_schedule == null)
                    DownloadSchedule = null;
                if (_new_download_schedule != null)
                {
                    // The setter keeps StatusFusion in this case, since the old and new values are
                    // both non-null.
                    DownloadSchedule = _new_download_schedule;
                    _new_download_schedule = null;
                }

                // Clear any stale data
                if (Chart != null)
                {
                    while (Chart.CurveCount > 0)
                        Chart.RemoveCurve(0);
                    AddLog("Clearing chart data due to new download schedule");
                }

                // Set up configuration for default file
                DownloadStart = new List<DateTime>();
                for (int i = 0; i < DeviceInfo.NumPorts; i++)
                    DownloadStart.Add(SensorInfoList[i].StartTime);
                SamplesToDownload = new List<int>();
                for (int i = 0; i < DeviceInfo.NumPorts; i++)
                    SamplesToDownload.Add(0);
                CurvesInit();
                InitLastDownloadedAndSaved();

                // Default file location
                DateFormat = "";
                FileDirectory = null;
                FileBasename = null;
                FileExtension = null;
                NextFileID = -1;
                UnreadFile();

                // Don't write a file immediately after this
                if (LastFileSave.IsRunning)
                {
                    LastFileSave.Stop();
                    LastFileSave.Reset();
                }
                LastFileSave.Start();

                if (DownloadSchedule != null)
                {
                    // Set up schedule with files, filenames
                    Ports = DownloadSchedule.Ports;
                    foreach (var p in Ports)
                    {
                        PortConfigurationElement port = (PortConfigurationElement)p;
                        int sensor_num = port.Port;
                        if (sensor_num >= NumPorts)
                            continue;
                        // Requests every stored sample; ClipDownloadCurvesToFile trims the request
                        // to the file period later.
                        SamplesToDownload[sensor_num] = SensorInfoList[sensor_num].NumSamples();
                    }

                    // Generate chart title
                    new_autodownload_title = "Autodownload from " + DeviceDatabase.Instance.DeviceName(DownloadSchedule.DeviceDataID);

                    // Set up file location
                    FileBasename = DownloadSchedule.FilenameBase;
                    FileDirectory = Path.GetDirectoryName(FileBasename);
                    FileExtension = Path.GetExtension(FileBasename);
                    FileBasename = Path.GetFileNameWithoutExtension(FileBasename);
                    // Semi-annual files use the month format like monthly ones, since their
                    // periods start in January or July. The default label placed before the DAILY
                    // case is legal C#.
                    switch (DownloadSchedule.NewFileFrequency)
                    {
                        case DownloadSchedule.NewFileFrequencyEnum.ANNUALLY:
                            DateFormat = "yyyy";
                            break;
                        case DownloadSchedule.NewFileFrequencyEnum.MONTHLY:
                        case DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY:
                        default:
                            DateFormat = "yyyy-MM";
                            break;
                        case DownloadSchedule.NewFileFrequencyEnum.DAILY:
                            DateFormat = "yyyy-MM-dd";
                            break;
                    }
                    NextFileID = -1;
                    // Year 1 until a file is found; the branches below replace it.
                    NextFileStart = new DateTime(1, 1, 1);

                    // Decide whether the correct file exists and contains data, or not yet
                    string latest_file = null;
                    string last_read_file = null;
                    List<string> files = ScanDirectory();
                    string new_username, new_password;
                    // Credentials come straight from UserInfo here, not from LastUsername and
                    // LastPassword.
                    UserInfo.Instance.GetUserInfo(out new_username, out new_password);
                    while (true) // Loop to re-run in case people type in username and password after encountering an error reading a file
                    {
                        // Unlike ScanDirectoryAndPrepareDownload, this scan reads straight into
                        // the live chart and rebuilds curves before each file. Only a non-empty
                        // password selects the signed-file rule.
                        foreach (string filename in files)
                        {
                            try
                            {
                                // Set up configuration for new file
                                while (Chart.CurveCount > 0)
                                    Chart.RemoveCurve(0);
                                CurvesInit();
                                InitLastDownloadedAndSaved();

                                // Read the file and detect whether it is signed and has the our username and password
                                last_read_file = Path.Combine(FileDirectory, filename);
                                txv.read(Chart, last_read_file, new_username, new_password);

                                // File scan 1: See if any of the files use the user's password, choose that one, otherwise the first one
                                DateTime file_time;
                                int fid;
                                GetDateAndFIDFromFilename(filename, out file_time, out fid);

                                if (new_password != "")
                                {
                                    if (Chart.IsFileSigned && Chart.IsSignatureValid)
                                    {
                                        NextFileID = fid;
                                        NextFileStart = file_time;
                                        latest_file = last_read_file;
                                        break; // Found a file that has our username and password, can stop scanning immediately
                                    }
                                    else
                                    {
                                        if (latest_file == null)
                                        {
                                            NextFileID = fid;
                                            NextFileStart = file_time;
                                            latest_file = last_read_file;
                                            // Continue scanning until all files are scanned or find one signed with our username and password
                                        }
                                        else
                                        {
                                            // Already found a file to use, keep scanning until all files are scanned or find one signed with our username an password
                                        }
                                    }
                                }
                                else
                                {
                                    if (latest_file == null)
                                    {
                                        NextFileID = fid;
                                        NextFileStart = file_time;
                                        latest_file = last_read_file;
                                        // Continue scanning until all files are scanned or find one signed with our username and password
                                    }
                                    else
                                    {
                                        if (Chart.IsFileSigned)
                                        {
                                            // Already found a file to use, keep scanning until all files are scanned or find one signed with our username an password
                                        }
                                        else
                                        {
                                            NextFileID = fid;
                                            NextFileStart = file_time;
                                            latest_file = last_read_file;
                                            break; // Found a file that isn't signed
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                                    + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                    + " caught exception while reading " + NextFilename() + ": " + e.Message + Environment.NewLine + e.StackTrace);
                                AddLog("Autodownload " + DownloadSchedule.ID.ToString()
                                    + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                    + " caught exception while reading " + NextFilename() + ": " + e.Message + Environment.NewLine + e.StackTrace);
                                try
                                {
                                    // An unreadable file is moved aside under a BAD_ prefix; a
                                    // failed move is only logged.
                                    File.Move(last_read_file, Path.Combine(FileDirectory, "BAD_" + filename));
                                }
                                catch (Exception e2)
                                {
                                    Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                            + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                            + " caught exception while moving " + last_read_file + ": " + e2.Message + Environment.NewLine + e2.StackTrace);
                                }
                            }
                        }

                        // File scan 2: Read file again if needed
                        try
                        {
                            // The signature checks below read the live chart, so the chosen file
                            // is re-read when the scan ended on another.
                            if (latest_file != null && last_read_file != latest_file)
                            {
                                // Set up configuration for new file
                                CurvesInit();
                                InitLastDownloadedAndSaved();

                                // Read file
                                last_read_file = latest_file;
                                txv.read(Chart, last_read_file, new_username, new_password);
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " caught exception while reading " + NextFilename() + ": " + e.Message + Environment.NewLine + e.StackTrace);
                            AddLog("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " caught exception while reading " + NextFilename() + ": " + e.Message + Environment.NewLine + e.StackTrace);
                            // Restarts the scan; files is not refreshed, so the same list is
                            // walked again.
                            continue;
                        }
                        // Here the credential tests are grouped under latest_file != null, and
                        // parameters_changed forces a new file by itself, even when no file was
                        // found.
                        if (latest_file != null && // Files were signed, but were not signed with the username and password provided
                        ((new_password != "" || new_username != "") && (!Chart.IsFileSigned || !Chart.IsSignatureValid) ||
                        ((new_username == "" || new_password == "") && Chart.IsFileSigned)) // OR the use bypassed the username and password
                        || parameters_changed)
                        {
                            // Start a new file and clip based on actual downloads
                            while (Chart.CurveCount > 0)
                                Chart.RemoveCurve(0);
                            CurvesInit();

                            // Set download start to beginning of next new file span
                            DateTime orig_next_file_start = NextFileStart;
                            foreach (var p in Ports)
                            {
                                PortConfigurationElement port = (PortConfigurationElement)p;
                                int sensor_num = port.Port;
                                if (sensor_num >= NumPorts)
                                    continue;
                                if (SamplesToDownload[sensor_num] <= 0)
                                    continue;

                                // Clip sensor chart
                                int next_sample_to_add = ((int)((orig_next_file_start - SensorInfoList[sensor_num].StartTime).TotalSeconds + 0.5) +
                                    SensorInfoList[sensor_num].StorePeriod - 1) /
                                    SensorInfoList[sensor_num].StorePeriod;
                                DownloadStart[sensor_num] = SensorInfoList[sensor_num].StartTime.AddSeconds(
                                    next_sample_to_add * SensorInfoList[sensor_num].StorePeriod);
                                SamplesToDownload[sensor_num] = SensorInfoList[sensor_num].NumSamples() - next_sample_to_add;
                                LastDownloaded[sensor_num] = DownloadStart[sensor_num];
                            }
                            NextFileStart = RoundDateDown(DateTime.Now);
                            bool first = true;
                            foreach (var p in Ports)
                            {
                                PortConfigurationElement port = (PortConfigurationElement)p;
                                int sensor_num = port.Port;
                                if (sensor_num >= NumPorts)
                                    continue;
                                if (SamplesToDownload[sensor_num] <= 0)
                                    continue;
                                if (first || RoundDateDown(DownloadStart[sensor_num]) < NextFileStart)
                                {
                                    // Haven't set the NextFileStart value yet or NextFileStart isn't the beginning of next file span
                                    NextFileStart = RoundDateDown(DownloadStart[sensor_num]);
                                }
                                first = false;
                            }
                            // NextFileID still holds the chosen file's ID from the scan, so
                            // incrementing it gives the next free ID in the same period.
                            if (orig_next_file_start != NextFileStart) // Start month is new
                                NextFileID = -1;
                            else
                                NextFileID++;
                            AvoidFilenameCollision();
                            ClipDownloadCurvesToFile(SensorInfoList);
                        }
                        else if (latest_file == null) // Couldn't find any files that match the autodownload file pattern
                        {
                            // Remove any stale curves and set the start time to ridiculously early so that all the data is downloaded
                            // The download routine will clip to the correct month/day/year later
                            while (Chart.CurveCount > 0)
                                Chart.RemoveCurve(0);
                            CurvesInit();
                            NextFileID = -1;
                            NextFileStart = RoundDateDown(DateTime.Now);
                            bool first = true;
                            foreach (var p in Ports)
                            {
                                PortConfigurationElement port = (PortConfigurationElement)p;
                                int sensor_num = port.Port;
                                if (sensor_num >= NumPorts)
                                    continue;
                                if (SamplesToDownload[sensor_num] <= 0)
                                    continue;
                                if (first || RoundDateDown(DownloadStart[sensor_num]) < NextFileStart)
                                {
                                    // Haven't set the NextFileStart value yet or NextFileStart isn't the beginning of next file span
                                    NextFileStart = RoundDateDown(DownloadStart[sensor_num]);
                                }
                                first = false;
                            }
                            if (first)
                            {
                                foreach (var p in Ports)
                                {
                                    PortConfigurationElement port = (PortConfigurationElement)p;
                                    int sensor_num = port.Port;
                                    if (sensor_num >= NumPorts)
                                        continue;
                                    if (first || RoundDateDown(DownloadStart[sensor_num]) < NextFileStart)
                                    {
                                        // Haven't set the NextFileStart value yet or NextFileStart isn't the beginning of next file span
                                        NextFileStart = RoundDateDown(DownloadStart[sensor_num]);
                                    }
                                    first = false;
                                }
                            }
                        }
                        else // Found a file to use with the username and password provided
                        {
                            // NextFilename now rebuilds the chosen file's name from the
                            // NextFileStart and NextFileID set during the scan.
                            AddLog("Reading latest chart found " + NextFilename());
                            while (Chart.CurveCount > 0)
                                Chart.RemoveCurve(0);
                            CurvesInit();
                            InitLastDownloadedAndSaved();
                            try
                            {
                                txv.read(Chart, NextFilename(), new_username, new_password);
                                Chart.Title = new_autodownload_title;
                                // Credentials are recorded only when the file really carries a
                                // valid signature for them.
                                if (Chart.IsFileSigned && Chart.IsSignatureValid)
                                {
                                    LastSavedUsername = new_username;
                                    LastSignedPassword = new_password;
                                }
                                MatchCurvesOnChart();
                                ClipDownloadCurvesToFile(SensorInfoList);
                            }
                            catch (Exception e)
                            {
                                Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                                    + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                    + " caught exception while reading " + NextFilename() + ": " + e.Message);
                                AddLog("Autodownload " + DownloadSchedule.ID.ToString()
                                    + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                    + " caught exception while reading " + NextFilename() + ": " + e.Message);
                                // A failure here also restarts the scan loop.
                                continue;
                            }
                        }

                        break;
                    } // while (true)
                    AddLog("Next filename is " + NextFilename());
                }
                else
                {
                    // CONFIGURE DATA FOR NON-DOWNLOAD ACTIVITIES
                    foreach (var p in Ports)
                    {
                        PortConfigurationElement port = (PortConfigurationElement)p;
                        int sensor_num = port.Port;
                        if (sensor_num >= NumPorts)
                            continue;

                        // CLIP DATA IF IT'S TOO BIG
                        SamplesToDownload[sensor_num] = SensorInfoList[sensor_num].NumSamples();
                        if (SamplesToDownload[sensor_num] > Properties.Settings.Default.CurrentReadingSamples)
                            SamplesToDownload[sensor_num] = Properties.Settings.Default.CurrentReadingSamples;
                        DownloadStart[sensor_num] = SensorInfoList[sensor_num].LastTime
                            .AddSeconds((-(SamplesToDownload[sensor_num] - 1)) * SensorInfoList[sensor_num].StorePeriod);
                        // The whole window counts as already downloaded, so DownloadComplete skips
                        // nothing.
                        LastDownloaded[sensor_num] = DownloadStart[sensor_num];
                    }
                }
                foreach (var p in Ports)
                {
                    PortConfigurationElement port = (PortConfigurationElement)p;
                    int sensor_num = port.Port;
                    if (sensor_num >= NumPorts)
                        continue;
                    AddLog("Download for sensor " + (sensor_num + 1).ToString() + " starts " +
                        DownloadStart[sensor_num].ToString() + ", for " + SamplesToDownload[sensor_num].ToString() + " samples");
                }
            }
            finally
            {
                Monitor.Exit(_settings_lock);
            }
        }
        /// <summary>
        /// Runs each pass when a schedule is set. When the UserInfo credentials differ from the
        /// ones in use, it saves the chart under the old credentials if there is data to sign, then
        /// rescans for a file that fits the new ones.
        /// </summary>
        private void CheckUserInfo()
        {
            if (DownloadSchedule == null)
                return;
            // Refreshed every pass, so the save interval in DownloadComplete follows the user
            // prompt as it appears and disappears.
            HoldOffNewFile = UserInfo.Instance.WaitingOnUser;

            // Determine if dialogs have let us change username and password
            string new_username, new_password;
            UserInfo.Instance.GetUserInfo(out new_username, out new_password);
            if (new_username != LastUsername || new_password != LastPassword) // Send signal that user name and password have changed
            {
                // Only save and change files if there is data that would be met by using a different password
                // (e.g., not when the TView has just been reset recently so no data exists for our download schedule)
                bool new_samples = false; // a.k.a. there's data to write
                foreach (var p in Ports)
                {
                    PortConfigurationElement port = (PortConfigurationElement)p;
                    if (port.Port >= NumPorts)
                        continue;
                    // Ports without a connected sensor are skipped here.
                    if (!SensorInfoList[port.Port].IsSensorConnected)
                        continue;
                    // This looks for data newer than the last save, or a sensor start later than
                    // the chart start. Either means the logger holds data that the new credentials
                    // would sign. The chart check is skipped when channel 0 has no curve.
                    if ((LastUsername != "" || LastPassword != "") && SensorInfoList[port.Port].StartTime > LastSaved[port.Port] ||
                        // LastSaved will always start at 1 / 1 / 1, but SensorInfoList[port.Port].StartTime will be real if there's data
                        (Curves[port.Port][0] != null && SensorInfoList[port.Port].StartTime > Curves[port.Port][0].Start)) // Hack: Catches TView recently wiped
                    {
                        new_samples = true;
                        break;
                    }
                }
                // The save happens before LastUsername and LastPassword change, because SaveChart
                // signs with those fields.
                if (LastUsername != "" || LastPassword != "" || new_samples)
                {
                    SaveChart(Chart);
                }
                // May switch the target file or start a new one for the new credentials.
                ScanDirectoryAndPrepareDownload(new_username, new_password);
                LastUsername = new_username;
                LastPassword = new_password;
            }
        }
        /// <summary>
        /// Merges a finished action into this object. It is called on the download thread after the
        /// info request and after each per-port data request. Order matters: info and sensor info
        /// come first so the data merge and file rollover use the fresh configuration, and the
        /// periodic save comes before the current readings replace Current.
        /// </summary>
        public void DownloadComplete(TViewDownloadAction download_action)
        {
            // A completed download means the link works again, so listeners get one restored
            // notice after a reported loss.
            if (CommunicationStatusChanged != null && CommuncationLost)
            {
                CommunicationStatusChanged(this, true);
                CommuncationLost = false;
            }

            // Restarts the link-loss timer.
            if (LastDownload.IsRunning)
            {
                LastDownload.Stop();
                LastDownload.Reset();
            }
            LastDownload.Start();

            // Save device info (in case baud rate changed)
            if (download_action.DownloadDeviceInfo)
            {
                DeviceInfo = download_action.DeviceInfo;
                AddLog("Download of device info complete");
            }

            // Save sensor info
            if (download_action.DownloadSensorInfoList)
            {
                // See if model has changed... currently all values become invalid if device type, sample period or number of channels change.
                if (Ports != null && SensorInfoList != null)
                {
                    foreach (var p in Ports)
                    {
                        PortConfigurationElement port = (PortConfigurationElement)p;
                        int port_num = port.Port;
                        if (port_num >= NumPorts)
                            continue;
                        bool changed = false;
                        DeviceSensorInfo old_info = SensorInfoList[port_num];
                        DeviceSensorInfo new_info = download_action.SensorInfoList[port_num];
                        if (old_info.SerialNumber != new_info.SerialNumber ||
                            old_info.StorePeriod != new_info.StorePeriod ||
                            old_info.Channels.Count != new_info.Channels.Count)
                            changed = true;
                        for (int i = 0; !changed && i < new_info.Channels.Count; i++)
                            if (old_info.Channels[i].ChannelType != new_info.Channels[i].ChannelType ||
                                old_info.Channels[i].MaxCode != new_info.Channels[i].MaxCode ||
                                old_info.Channels[i].MaxMeasurement != new_info.Channels[i].MaxMeasurement ||
                                old_info.Channels[i].MinCode != new_info.Channels[i].MinCode ||
                                old_info.Channels[i].MinMeasurement != new_info.Channels[i].MinMeasurement ||
                                old_info.Channels[i].Signed != new_info.Channels[i].Signed ||
                                old_info.Channels[i].Units != new_info.Channels[i].Units)
                                changed = true;
                        if (changed) // Config change
                            Current = new DeviceCurrent(); // Clear model's values so they're (unknown)
                    }
                }
                // The setter drops curves that no longer fit and re-plans exhausted ports.
                SensorInfoList = download_action.SensorInfoList;
                AddLog("Download of sensor info complete");
            }

            // Save data
            if (download_action.DownloadData)
            {
                foreach (var p in Ports)
                {
                    PortConfigurationElement port = (PortConfigurationElement)p;
                    int port_num = port.Port;
                    if (port_num >= NumPorts)
                        continue;
                    // A Port below 0 merges every configured port; DownloadThread always sets one
                    // port.
                    if (download_action.Port < 0 || download_action.Port == port_num)
                    {
                        List<TViewTestStart> tstart_list = new List<TViewTestStart>();
                        List<TViewTestEnd> tend_list = new List<TViewTestEnd>();
                        List<TViewAlarmStart> astart_list = new List<TViewAlarmStart>();
                        List<TViewAlarmEnd> aend_list = new List<TViewAlarmEnd>();
                        // Counts how many samples of this block were already taken in an earlier
                        // download, rounding to the nearest store period. Example: a gap of 40 s
                        // with a StorePeriod of 30 gives (40 + 15) / 30 = 1.
                        int num_already_downloaded = ((int)(LastDownloaded[port_num] - DownloadStart[port_num]).TotalSeconds +
                            download_action.SensorInfoList[port_num].StorePeriod / 2) / download_action.SensorInfoList[port_num].StorePeriod;
                        // Items before num_already_downloaded samples are skipped entirely,
                        // including test and alarm items that fall among them.
                        int items_seen = 0;
                        foreach (TViewItem item in download_action.Items[port_num])
                        {
                            if (items_seen < num_already_downloaded)
                            {
                                if (item.GetType() == typeof(TViewSample) || item.GetType() == typeof(TViewMissingSample))
                                    items_seen++;
                            }
                            else if (item.GetType() == typeof(TViewTestStart))
                                tstart_list.Add((TViewTestStart)item);
                            else if (item.GetType() == typeof(TViewTestEnd))
                                tend_list.Add((TViewTestEnd)item);
                            else if (item.GetType() == typeof(TViewAlarmStart))
                                astart_list.Add((TViewAlarmStart)item);
                            else if (item.GetType() == typeof(TViewAlarmEnd))
                                aend_list.Add((TViewAlarmEnd)item);
                            else if (item.GetType() == typeof(TViewSample) || item.GetType() == typeof(TViewMissingSample))
                            {
                                // We're about to add a sample.  If test_start_list has any items, assume that it's saying we were in this test
                                // before this sample.
                                if (tstart_list.Count() > 0)
                                {
                                    // Test and alarm items are held until the next sample arrives,
                                    // so each one is reported just before the sample it precedes.
                                    // Items after the block's last sample are dropped at the end
                                    // of this call.
                                    if (DownloadTest != null)
                                        foreach (TViewTestStart ts in tstart_list)
                                            DownloadTest(this, ts.Time, download_action.Port, true);
                                    tstart_list.Clear();
                                }

                                // If we just exited a test, report that to the DownloadTest delegate.
                                if (tend_list.Count() > 0)
                                {
                                    if (DownloadTest != null)
                                        foreach (TViewTestEnd te in tend_list)
                                            DownloadTest(this, te.Time, download_action.Port, false);
                                    tend_list.Clear();
                                }

                                // If this sample is part of an alarm, report the start of the alarms
                                if (astart_list.Count() > 0)
                                {
                                    if (DownloadAlarm != null)
                                        foreach (TViewAlarmStart aStart in astart_list)
                                            DownloadAlarm(this, aStart.Time, port_num, aStart.Channel, AlarmLimit.NEITHER, true);
                                    astart_list.Clear();
                                }
                                if (aend_list.Count() > 0)
                                {
                                    if (DownloadAlarm != null)
                                        foreach (TViewAlarmEnd aEnd in aend_list)
                                            DownloadAlarm(this, aEnd.Time, port_num, aEnd.Channel, AlarmLimit.NEITHER, false);
                                    aend_list.Clear();
                                }
                            }
                        }
                        for (int i = 0; i < download_action.Curves[port_num].Count(); i++)
                        {
                            // The action's curves replace the stored slots; curve slots past the
                            // action's count keep their old value.
                            Curves[port_num][i] = download_action.Curves[port_num][i];
                            if (Curves[port_num][i] != null)
                            {
                                // Clears the Building flag that DownloadThread set before the data
                                // request.
                                Curves[port_num][i].Building = false;

                                // If not in "Current Reading + now" mode, keep only the most recent samples
                                if (DownloadSchedule == null && Curves[port_num][i].NumPoints > Properties.Settings.Default.CurrentReadingSamples)
                                {
                                    // Without a schedule only the newest CurrentReadingSamples
                                    // points stay on the chart.
                                    Curves[port_num][i].RemoveFirst(Curves[port_num][i].NumPoints - Properties.Settings.Default.CurrentReadingSamples);
                                }
                            }
                        }
                        // The next request starts at the last sample just received. Example: 10
                        // samples at 60 s from T give T+540 s. That one sample overlaps, which is
                        // why 1 is subtracted from SamplesNotSaved below.
                        DownloadStart[port_num] = download_action.Start[port_num]
                            .AddSeconds((download_action.NumSamples[port_num] - 1) * download_action.SensorInfoList[port_num].StorePeriod);
                        LastDownloaded[port_num] = DownloadStart[port_num];
                        // Usually reaches 0, and the SensorInfoList setter then re-plans the port
                        // from the next sensor info.
                        SamplesToDownload[port_num] -= download_action.NumSamples[port_num];
                        SamplesNotSaved += (download_action.NumSamples[port_num] - num_already_downloaded) - 1;
                    }
                }
                AddLog("Data download complete");
            }

            // Save to file after an interval or enough new samples have arrived
            if (SamplesNotSaved > Properties.Settings.Default.AutoDownloadSaveSamples * Ports.Count ||
                (!HoldOffNewFile && (!LastFileSave.IsRunning || LastFileSave.Elapsed.TotalMinutes >= Properties.Settings.Default.AutoDownloadSavePeriod)) ||
                (HoldOffNewFile && (!LastFileSave.IsRunning || LastFileSave.Elapsed.TotalMinutes >=
                    Properties.Settings.Default.AutoDownloadHoldoffSavePeriod)))
                SaveChart(download_action.ChartData);

            // Save current
            if (download_action.DownloadCurrent)
            {
                Current = download_action.Current;
                AddLog("Download of current values complete");
            }

            // Rollover is checked only on info passes, since they carry the device clock.
            if (DownloadSchedule != null && download_action.DownloadCurrent)
            {
                // See if we need to start a new file
                DateTime device_time = download_action.Current.Clock;
                // End of the current file period, measured from NextFileStart.
                DateTime next_file_start = IncrementDate();
                bool change_file = true;
                foreach (var p in Ports)
                {
                    PortConfigurationElement port = (PortConfigurationElement)p;
                    int port_num = port.Port;
                    if (port_num >= NumPorts)
                        continue;
                    // A port holds back the rollover while its next request is still inside this
                    // period and it has samples pending, or its sensor's LastTime plus one store
                    // period plus 10 s is later than the device clock. A channel without a curve
                    // also holds it back.
                    if (DownloadStart[port_num] < next_file_start &&
                        (SamplesToDownload[port_num] > 0 || SensorInfoList[port_num].LastTime.AddSeconds(SensorInfoList[port_num].StorePeriod + 10) > device_time))
                        change_file = false;
                    for (int i = 0; i < SensorInfoList[port_num].Channels.Count(); i++)
                    {
                        if (Curves[port_num][i] == null)
                            change_file = false;
                    }
                }
                if (change_file)
                {
                    // The old period's data is written before NextFileStart and NextFileID move
                    // on.
                    SaveChart(download_action.ChartData); // Write old file
                    NextFileID = -1;
                    NextFileStart = next_file_start;
                    // Starts without a suffix and counts up past any existing names.
                    while (File.Exists(NextFilename()))
                        NextFileID++;

                    // Start a new file
                    while (Chart.CurveCount > 0)
                        Chart.RemoveCurve(0);
                    // The action's chart is cleared too, in case it is a different object from
                    // Chart.
                    while (download_action.ChartData.CurveCount > 0)
                        download_action.ChartData.RemoveCurve(0);
                    CurvesInit();
                    foreach (var p in Ports)
                    {
                        PortConfigurationElement port = (PortConfigurationElement)p;
                        int port_num = port.Port;
                        if (port_num >= NumPorts)
                            continue;
                        if (SensorInfoList[port_num].StorePeriod <= 0) // Sensor not connected
                            SamplesToDownload[port_num] = 0;
                        else
                            SamplesToDownload[port_num] = ((int)((SensorInfoList[port_num].LastTime - DownloadStart[port_num]).TotalSeconds + 0.5) /
                                SensorInfoList[port_num].StorePeriod) + 1;
                        if (SamplesToDownload[port_num] < 2)
                            SamplesToDownload[port_num] = 0;
                    }
                    ClipDownloadCurvesToFile(SensorInfoList);
                    AddLog("Moving to next file " + NextFilename());
                }
            }
        }
        /// <summary>
        /// Lists files in FileDirectory that follow the naming pattern and returns their names
        /// sorted newest date first. Within one date, suffixed files come by descending ID,
        /// followed by the unsuffixed one.
        /// </summary>
        private List<string> ScanDirectory()
        {
            List<int> fids = new List<int>();
            List<DateTime> file_dates = new List<DateTime>();
            List<string> files = new List<string>();

            // The wildcard match is loose; the checks below require the exact layout.
            string[] new_files = Directory.GetFiles(FileDirectory, "*" + FileBasename + "*" + FileExtension);
            for (int file_index = 0; file_index < new_files.Length; file_index++)
            {
                string filename = Path.GetFileName(new_files[file_index]);

                // Look for names in the form: "yyyy-MM-dd-autodownload.tvc" or "yyyy-MM-dd-autodownload_I1D.tvc"
                if (filename.Length >= DateFormat.Length + FileBasename.Length + 1 + FileExtension.Length &&
                    filename.Substring(DateFormat.Length, FileBasename.Length + 1) == "-" + FileBasename &&
                    filename.Substring(filename.Length - FileExtension.Length) == FileExtension)
                {
                    // Extract FID and file time from file name
                    DateTime file_date;
                    int fid;
                    try
                    {
                        // A bad date, a suffix without _, or a non-numeric ID throws, and the file
                        // is skipped.
                        GetDateAndFIDFromFilename(filename, out file_date, out fid);
                    }
                    catch
                    {
                        // No valid date or file ID in the name, so skip this file
                        continue;
                    }

                    // Insert ordered by file_date and fid.  This will preserve the original order when using
                    // Directory.GetFiles(), not get stuck on the first file it scans in the directory, and make
                    // date:fid inexact matches (getting alarm_2008-12:2 for a desired 2008-11:1) more robust.
                    AddLog("Found file " + filename);
                    bool inserted = false;
                    for (int i = 0; i < file_dates.Count && !inserted; i++)
                    {
                        // Insertion sort into parallel lists. An unsuffixed file, whose fid is -1,
                        // never goes ahead of a file with the same date, so it ends up after that
                        // date's suffixed files.
                        if (file_date > file_dates[i] ||
                            (file_date == file_dates[i] && fid > -1 && fid > fids[i]))
                        {
                            file_dates.Insert(i, file_date);
                            fids.Insert(i, fid);
                            files.Insert(i, filename);
                            inserted = true;
                        }
                    }
                    if (!inserted)
                    {
                        file_dates.Add(file_date);
                        fids.Add(fid);
                        files.Add(filename);
                    }
                }
            }
            return files;
        }
        /// <summary>
        /// Start of the period after NextFileStart: the next 1 January, the first of the next
        /// month, six months after the first of the current month, or the next midnight.
        /// </summary>
        private DateTime IncrementDate()
        {
            DateTime date = NextFileStart;
            switch (DownloadSchedule.NewFileFrequency)
            {
                case DownloadSchedule.NewFileFrequencyEnum.ANNUALLY:
                    return new DateTime(date.Year + 1, 1, 1, 0, 0, 0);
                default:
                case DownloadSchedule.NewFileFrequencyEnum.MONTHLY:
                    date = new DateTime(date.Year, date.Month, 1, 0, 0, 0);
                    return date.AddMonths(1);
                case DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY:
                    // Six months after the first of the month; NextFileStart is normally already a
                    // January or July start, so this lands on the next half-year.
                    date = new DateTime(date.Year, date.Month, 1, 0, 0, 0);
                    return date.AddMonths(6);
                case DownloadSchedule.NewFileFrequencyEnum.DAILY:
                    date = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                    return date.AddDays(1);
            }
        }
        /// <summary>
        /// Start of the period that contains date. Semi-annual periods start on 1 January for
        /// months 1 to 6 and on 1 July for months 7 to 12. Like IncrementDate, it reads
        /// DownloadSchedule, so it is used only where a schedule is set.
        /// </summary>
        private DateTime RoundDateDown(DateTime date)
        {
            switch (DownloadSchedule.NewFileFrequency)
            {
                case DownloadSchedule.NewFileFrequencyEnum.ANNUALLY:
                    return new DateTime(date.Year, 1, 1, 0, 0, 0);
                default:
                case DownloadSchedule.NewFileFrequencyEnum.MONTHLY:
                    return new DateTime(date.Year, date.Month, 1, 0, 0, 0);
                case DownloadSchedule.NewFileFrequencyEnum.SEMI_ANNUALLY:
                    if (date.Month <= 6)
                        return new DateTime(date.Year, 1, 1, 0, 0, 0);
                    else
                        return new DateTime(date.Year, 7, 1, 0, 0, 0);
                case DownloadSchedule.NewFileFrequencyEnum.DAILY:
                    return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
            }

        }
        /// <summary>
        /// Year 1 in both lists marks every port as never downloaded and never saved.
        /// </summary>
        private void InitLastDownloadedAndSaved()
        {
            if (DeviceInfo == null)
                throw new Exception("Trying to initialize curves without valid device info downloaded.");
            LastDownloaded = new List<DateTime>();
            LastSaved = new List<DateTime>();
            for (int i = 0; i < DeviceInfo.NumPorts; i++)
            {
                LastDownloaded.Add(new DateTime(1, 1, 1));
                LastSaved.Add(new DateTime(1, 1, 1));
            }
        }
        /// <summary>
        /// Rebuilds the Curves grid with all slots null. With a chart and known sensor info, it
        /// then creates and adds one new curve per configured port channel, titled with device
        /// name, 1-based sensor number and channel type.
        /// </summary>
        private void CurvesInit()
        {
            if (DeviceInfo == null)
                throw new Exception("Trying to initialize curves without valid device info downloaded.");
            Curves = new List<List<Curve>>();
            for (int port = 0; port < DeviceInfo.NumPorts; port++)
            {
                Curves.Add(new List<Curve>());
                for (int channel = 0; channel < DeviceInfo.NumChannels; channel++)
                    Curves[port].Add(null);
            }
            if (Chart != null)
            {
                // With a schedule, the curves already on the chart are left in place; the schedule
                // paths clear the chart themselves before calling this.
                if (DownloadSchedule == null) // Don't remove curves for autodownload (since these don't get a new datafile.  User must restart Current Reading)
                    while (Chart.Curves.Count > 0)
                        Chart.RemoveCurve(0);
                // Until sensor info exists only the empty grid is built.
                if (SensorInfoList == null)
                    return;
                foreach (var p in Ports)
                {
                    PortConfigurationElement port_config = (PortConfigurationElement)p;
                    int port = port_config.Port;
                    if (port >= NumPorts)
                        continue;
                    for (int channel = 0; channel < SensorInfoList[port].Channels.Count; channel++)
                    {
                        string title = DeviceDatabase.Instance.DeviceName(device_data_id) + " Sensor " + (port + 1).ToString()
                            + " " + DeviceChannelTypeConvert.Name(SensorInfoList[port].Channels[channel].ChannelType);
                        Curve c = new Curve(device_data_id, port, channel, SensorInfoList[port], title);
                        Chart.AddCurve(c);
                        Curves[port][channel] = c;
                    }
                }
            }
        }
        /// <summary>
        /// Links curves just read from a file to the current configuration. For each configured
        /// channel, the first chart curve on the same port and channel with matching channel
        /// settings, store period and a start on the same sample grid replaces the fresh curve,
        /// which is removed from the chart. LastDownloaded and LastSaved then point one store
        /// period past that curve's last point.
        /// </summary>
        private void MatchCurvesOnChart()
        {
            // Also adds fresh curves, which stay for channels with no match;
            // ClipDownloadCurvesToFile later removes any that are still empty.
            CurvesInit(); // Clears the Curves pointers, which we'll repopulate if we find a match below
            foreach (var p in Ports)
            {
                PortConfigurationElement port = (PortConfigurationElement)p;
                int port_num = port.Port;
                if (port_num >= NumPorts)
                    continue;
                for (int channel = 0; channel < SensorInfoList[port_num].Channels.Count; channel++)
                {
                    DeviceSensorChannelInfo download_info = SensorInfoList[port_num].Channels[channel];
                    for (int i = 0; i < Chart.Curves.Count; i++)
                    {
                        Curve c = Chart.Curves[i];
                        if (c.SensorInfo.Channels.Count <= channel)
                            continue;
                        DeviceSensorChannelInfo old_channel = c.SensorInfo.Channels[channel];
                        if (c.Channel == channel && c.Port == port_num &&
                            old_channel.ChannelType == download_info.ChannelType && old_channel.Bits == download_info.Bits &&
                            old_channel.MaxMeasurement == download_info.MaxMeasurement && old_channel.MinMeasurement == download_info.MinMeasurement &&
                            old_channel.Signed == download_info.Signed &&
                            SensorInfoList[port_num].StorePeriod == Chart.Curves[i].SensorInfo.StorePeriod &&
                            (SensorInfoList[port_num].StorePeriod == 0 ||
                            (int)SensorInfoList[port_num].StartTime.Subtract(c.SensorInfo.StartTime).TotalSeconds %
                            SensorInfoList[port_num].StorePeriod == 0))
                        {
                            // Replace the dummy generated curves with this one, and clear the dummy from the chart.
                            if (Curves[port_num][channel] != null)
                            {
                                Chart.RemoveCurve(Curves[port_num][channel]);
                            }
                            Curves[port_num][channel] = c;
                            if (c.StartSet)
                                LastDownloaded[port_num] = c.Start.AddSeconds(c.NumPoints * c.SensorInfo.StorePeriod);
                            else
                                LastDownloaded[port_num] = new DateTime(1,1,1);
                            LastSaved[port_num] = LastDownloaded[port_num];
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Fits the per-port request and curves to the current file period, only when a schedule is
        /// set. Per port it drops empty curves, fills a gap between a curve's end and the next
        /// request with missing samples, or pulls the request back to the curve's end, and
        /// refreshes calibration. It then trims requested samples before NextFileStart and caps
        /// those after the period end.
        /// </summary>
        private void ClipDownloadCurvesToFile(DeviceSensorInfoList sensor_info_list)
        {
            if (DownloadSchedule == null)
                return; // No point in clipping if we're not using multiple files and the Curves have been initialized afresh

            DateTime next_file_start = IncrementDate();
            foreach (var p in Ports)
            {
                PortConfigurationElement port = (PortConfigurationElement)p;
                int port_num = port.Port;
                if (port_num >= NumPorts)
                    continue;
                for (int channel = 0; channel < sensor_info_list[port_num].Channels.Count; channel++)
                {
                    // A curve without points is removed from the chart and its slot emptied.
                    if (Curves[port_num][channel] != null && Curves[port_num][channel].NumPoints == 0)
                    {
                        if (Chart != null)
                            Chart.RemoveCurve(Curves[port_num][channel]);
                        Curves[port_num][channel] = null;
                    }
                    if (Curves[port_num][channel] != null && Curves[port_num][channel].StartSet)
                    {
                        DateTime last_chart_sample = Curves[port_num][channel].Start
                            .AddSeconds((double)(Curves[port_num][channel].NumPoints - 1) * Curves[port_num][channel].SensorInfo.StorePeriod);
                        if (DownloadStart[port_num] > last_chart_sample && Curves[port_num][channel].SensorInfo.StorePeriod > 0) // There's a time hole
                        {
                            // Counts the missing samples strictly between the curve's last point
                            // and the next request. Example: a gap of 300 s with StorePeriod 60
                            // gives 300 / 60 - 1 = 4.
                            int num_to_add = (int)((DownloadStart[port_num] - last_chart_sample).TotalSeconds + 0.5) /
                                Curves[port_num][channel].SensorInfo.StorePeriod - 1;

                            // Clip to the end of the file period no matter what.
                            if (last_chart_sample < next_file_start)
                            {
                                // Rounds up, so filling never passes the end of the file period.
                                // Example: the period ends 150 s after the last point with
                                // StorePeriod 60, giving (150 + 59) / 60 = 3.
                                int max_allowed = ((int)((next_file_start - last_chart_sample).TotalSeconds + 0.5) +
                                    Curves[port_num][channel].SensorInfo.StorePeriod - 1) / Curves[port_num][channel].SensorInfo.StorePeriod;
                                if (num_to_add > max_allowed)
                                    num_to_add = max_allowed;
                            }
                            Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " lost " + num_to_add.ToString()
                                + " samples.  The TV doesn't have the data.  Wiped?  More frequent download needed?");
                            AddLog("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " lost " + num_to_add.ToString()
                                + " samples.  The TV doesn't have the data.  Wiped?  More frequent download needed?");

                            // Workaround to avoid deadlock on quick plot and web plot threads
                            Curves[port_num][channel].Building = true;
                            List<TViewItem> missing_items = new List<TViewItem>(num_to_add);
                            for (int i = 0; i < num_to_add; i++)
                            {
                                TViewMissingSample item = new TViewMissingSample(0x10000);
                                missing_items.Add(item);
                            }
                            // Missing samples go in one store period after the curve's last point,
                            // one per period.
                            Curves[port_num][channel].AddDownloadItems(last_chart_sample.AddSeconds(Curves[port_num][channel].SensorInfo.StorePeriod),
                                missing_items);
                            Curves[port_num][channel].Building = false;
                        }
                        else if (DownloadStart[port_num] < last_chart_sample) // There are samples at the end that we don't need
                        {
                            // Re-requesting from the curve's last point keeps the curve
                            // contiguous. Example: LastTime 300 s later at StorePeriod 60 gives 6
                            // samples; fewer than 2 becomes 0.
                            DownloadStart[port_num] = last_chart_sample;
                            if (Curves[port_num][channel].SensorInfo.StorePeriod > 0)
                                SamplesToDownload[port_num] =
                                    (int)((sensor_info_list[port_num].LastTime - last_chart_sample).TotalSeconds + 0.5) /
                                    Curves[port_num][channel].SensorInfo.StorePeriod + 1;
                            else
                                SamplesToDownload[port_num] = 0;
                            if (SamplesToDownload[port_num] < 2)
                                SamplesToDownload[port_num] = 0;
                        }

                        // Update channel information from TV
                        Curves[port_num][channel].SensorInfo.Calibrated = sensor_info_list[port_num].Calibrated;
                        Curves[port_num][channel].SensorInfo.LastTime = sensor_info_list[port_num].LastTime;
                    }
                }
                if (DownloadStart[port_num] < NextFileStart) // There are samples at the beginning that we don't need
                {
                    // Rounds up so the first requested sample is at or after NextFileStart.
                    // Example: 130 s early with StorePeriod 60 gives (130 + 59) / 60 = 3 samples
                    // trimmed, moving the start 180 s later.
                    int time_to_trim = (int)((NextFileStart - DownloadStart[port_num]).TotalSeconds + 0.5);
                    int num_to_trim = 0;
                    if (sensor_info_list[port_num].StorePeriod > 0)
                        num_to_trim = (time_to_trim + sensor_info_list[port_num].StorePeriod - 1) / sensor_info_list[port_num].StorePeriod;
                    DownloadStart[port_num] = DownloadStart[port_num].AddSeconds(num_to_trim * sensor_info_list[port_num].StorePeriod);
                    SamplesToDownload[port_num] = (SamplesToDownload[port_num] - num_to_trim);
                    if (SamplesToDownload[port_num] < 2)
                        SamplesToDownload[port_num] = 0;
                }
                DateTime last_sample = DownloadStart[port_num].AddSeconds((SamplesToDownload[port_num] - 1) * sensor_info_list[port_num].StorePeriod);
                if (last_sample > next_file_start && SamplesToDownload[port_num] > 0) // Going to download files after the end of the period we need
                {
                    // Example: the period ends 150 s after the request start with StorePeriod 60,
                    // giving ceil(2.5) + 1 = 4 samples, so the last request reaches just past the
                    // boundary.
                    SamplesToDownload[port_num] = (int)Math.Ceiling((
                        (int)((next_file_start - DownloadStart[port_num]).TotalSeconds + 0.5) / (double)sensor_info_list[port_num].StorePeriod)) + 1;
                    // We can get 'curve going backwards' errors otherwise due to missing samples at the end of a device that's been reset
                }
            }
        }
        /// <summary>
        /// Parses a name built by GetFilenameFromDateAndFID. Example: the date followed by
        /// -log_3.tvc gives fid 3, and a name without a suffix gives -1. ParseExact with a null
        /// provider uses the current culture and throws on a date it cannot parse.
        /// </summary>
        private void GetDateAndFIDFromFilename(string filename, out DateTime file_time, out int fid)
        {
            string date_portion = filename.Substring(0, DateFormat.Length);
            string fid_portion = "";
            if (filename.Length - DateFormat.Length - FileBasename.Length - 1 - FileExtension.Length > 0)
                fid_portion = filename.Substring((DateFormat.Length + 1) + FileBasename.Length,
                    filename.Length - DateFormat.Length - FileBasename.Length - 1 - FileExtension.Length);
            fid = -1;
            if (fid_portion.Length > 0)
            {
                if (fid_portion[0] != '_')
                    throw new Exception("FID didn't start with _");
                fid = Convert.ToInt32(fid_portion.Substring(1));
            }
            file_time = DateTime.ParseExact(date_portion, DateFormat, null);
        }
        /// <summary>
        /// Builds the name from file_time in DateFormat plus the basename, appends _ and NextFileID
        /// when that is 0 or more, then the extension.
        /// </summary>
        private string GetFilenameFromDateAndFID(DateTime file_time, int fid)
        {
            string filename = file_time.ToString(DateFormat) + "-" + FileBasename;
            if (NextFileID >= 0)
                filename += "_" + NextFileID.ToString();
            filename += FileExtension;
            return filename;
        }
        /// <summary>
        /// Thread reads downloads from the TV and saves them to disk
        /// </summary>
        private void DownloadThread()
        {
            // Starts with no action, so an abort before the first request has nothing to cancel.
            Monitor.Enter(_current_action_lock);
            try
            {
                _current_action = null;
            }
            finally
            {
                Monitor.Exit(_current_action_lock);
            }

            // Wait until Setup() is called so we don't use bogus port info
            Monitor.Enter(_settings_lock);
            try
            {
                // Checked under the lock, so a pulse sent before the thread gets here is not lost;
                // the loop also covers wakeups that do not set the flag.
                while (!SetupCalled)
                    Monitor.Wait(_settings_lock);
            }
            finally
            {
                Monitor.Exit(_settings_lock);
            }

            // Registered with TViewExit so application shutdown aborts this thread; it is removed
            // again in the finally below.
            _shutdown_callback = new TViewExit.ShutdownCallbackDelegate(AbortDownloading);
            TViewExit.AddCallback(_shutdown_callback);
            try
            {
                while (!DownloadAborted)
                {
                    // The flag is set only when a listener received the notice, so without
                    // listeners the loss is checked again each pass.
                    if (LastDownload.Elapsed.TotalSeconds > Properties.Settings.Default.CommunicationLostTimeout
                        && !CommuncationLost)
                    {
                        if (CommunicationStatusChanged != null)
                        {
                            AddLog("Communication with device lost for " + LastDownload.Elapsed.ToString());
                            CommunicationStatusChanged(this, false);
                            CommuncationLost = true;
                        }
                    }
                    try
                    {
                        // Start download
                        bool is_restart = false;
                        if (DownloadSchedule != null)
                        {
                            Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " started");
                            AddLog("Autodownload " + DownloadSchedule.ID.ToString()
                                + " for TVID " + DownloadSchedule.DeviceDataID.ToString()
                                + " started");
                        }

                        // Scan directory for new / existing log files, download device/model information
                        bool device_info_downloaded = false;
                        // Retries every 3 s until device and sensor info arrive or the download is
                        // aborted.
                        while (!device_info_downloaded && !DownloadAborted)
                        {
                            if (LastDownload.Elapsed.TotalSeconds > Properties.Settings.Default.CommunicationLostTimeout
                            && !CommuncationLost)
                            {
                                if (CommunicationStatusChanged != null)
                                {
                                    AddLog("Communication with device lost");
                                    CommunicationStatusChanged(this, false);
                                    CommuncationLost = true;
                                }
                            }
                            // A missing device throws outside the inner try, so it is handled by
                            // the outer catch, which waits 1 s and starts a new pass.
                            DeviceLinkHandle device_link = DeviceLinkDatabase.Instance.Get(device_data_id);
                            if (device_link == null)
                                throw new Exception("Device ID " + device_data_id.ToString() + " is not in the database.");

                            AddLog("Starting download of device info, sensor info, and current value");
                            try
                            {
                                // The pass's sleep time is measured from here.
                                _last_download = DateTime.Now;
                                // The action is installed under the lock so AbortDownloadingNoLock
                                // can find it. Execute runs outside the lock, so AbortActions can
                                // be called while it runs.
                                Monitor.Enter(_current_action_lock);
                                try
                                {
                                    _current_action = new TViewDownloadAction(device_data_id, Chart);
                                    _current_action.DownloadDeviceInfo = true;
                                    _current_action.DownloadSensorInfoList = true;
                                    _current_action.DownloadCurrent = true;
                                }
                                finally
                                {
                                    Monitor.Exit(_current_action_lock);
                                }
                                _current_action.Execute();
                                Monitor.Enter(_current_action_lock);
                                try
                                {
                                    // An aborted action is turned into an exception so the retry
                                    // path runs instead of the merge.
                                    if (_current_action.Aborted)
                                        throw new Exception("Download aborted.");
                                }
                                finally
                                {
                                    Monitor.Exit(_current_action_lock);
                                }
                                // Set before the merge, so an exception inside DownloadComplete
                                // still ends this loop without the 3 s wait.
                                device_info_downloaded = true;
                                DownloadComplete(_current_action);
                            }
                            catch (ThreadAbortException) { throw; }
                            catch (Exception e)
                            {
                                Debug.log("Current reading for TVID " + device_data_id.ToString()
                                    + " device/sensor info download failed.\n" +
                                    e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine + "Trying again...");
                                AddLog("Current reading for TVID " + device_data_id.ToString()
                                    + " device/sensor info download failed.\n" +
                                    e.Message + "\nTrying again...");
                                // Readings are cleared so listeners see them as unknown while
                                // retrying.
                                Current = new DeviceCurrent();
                                if (!device_info_downloaded && !DownloadAborted)
                                {
                                    Thread.Sleep(3000);
                                }
                            }
                        }

                        // Remove samples more than Current Reading Samples that don't belong to this schedule
                        if (DownloadSchedule == null && Chart != null && Ports != null)
                        {
                            foreach (var p in Ports)
                            {
                                PortConfigurationElement port = (PortConfigurationElement)p;
                                int port_num = port.Port;
                                if (port_num >= NumPorts)
                                    continue;
                                for (int channel = 0; channel < SensorInfoList[port_num].Channels.Count; channel++)
                                {
                                    if (Curves[port_num][channel] == null)
                                        continue;
                                    if (Curves[port_num][channel].StartSet &&
                                        Curves[port_num][channel].Start < SensorInfoList[port_num].StartTime &&
                                        SensorInfoList[port_num].StorePeriod > 0)
                                    {
                                        // Example: a curve starting 95 s before the sensor start
                                        // with StorePeriod 30 loses (95 + 15) / 30 = 3 points.
                                        int samples_to_remove = ((int)(SensorInfoList[port_num].StartTime - Curves[port_num][channel].Start).TotalSeconds +
                                            SensorInfoList[port_num].StorePeriod / 2) / SensorInfoList[port_num].StorePeriod;
                                        Curves[port_num][channel].RemoveFirst(samples_to_remove);
                                    }
                                }

                            }
                        }

                        if (Chart != null && Ports != null)
                        {
                            foreach (var p in Ports)
                            {
                                PortConfigurationElement port = (PortConfigurationElement)p;
                                if (DownloadAborted)
                                    break;
                                int port_num = port.Port;
                                if (port_num >= NumPorts)
                                    continue;
                                // Data is requested only for ports with at least one pending
                                // sample.
                                if (SamplesToDownload[port_num] > 0)
                                {
                                    DeviceLinkHandle device_link = DeviceLinkDatabase.Instance.Get(device_data_id);

                                    // Curves get created by ClipDownloadCurvesToFile, but we need to ensure no active download threads.
                                    for (int channel = 0; channel < Curves[port_num].Count; channel++)
                                    {
                                        // Marks the port's curves as being built while the action
                                        // fills them; DownloadComplete clears the flag on the
                                        // curves it copies back.
                                        if (Curves[port_num][channel] != null)
                                            Curves[port_num][channel].Building = true;
                                    }

                                    Monitor.Enter(_current_action_lock);
                                    try
                                    {
                                        _current_action = new TViewDownloadAction(device_data_id, Chart);
                                        _current_action.DeviceInfo = DeviceInfo;
                                        _current_action.SensorInfoList = SensorInfoList;
                                        _current_action.DownloadData = true;
                                        _current_action.Port = port_num;
                                        _current_action.SelectedStart = DownloadStart[port_num];
                                        // Last sample requested. Example: 10 samples at 60 s end
                                        // 540 s after SelectedStart.
                                        _current_action.SelectedLast = DownloadStart[port_num].AddSeconds((SamplesToDownload[port_num] - 1) *
                                            SensorInfoList[port_num].StorePeriod);
                                        // The action works on the same Curves list object.
                                        _current_action.Curves = Curves;
                                    }
                                    finally
                                    {
                                        Monitor.Exit(_current_action_lock);
                                    }
                                    AddLog("Data download starting");
                                    try
                                    {
                                        _current_action.Execute();
                                        Monitor.Enter(_current_action_lock);
                                        try
                                        {
                                            if (_current_action.Aborted)
                                                throw new Exception("Download aborted.");
                                        }
                                        finally
                                        {
                                            Monitor.Exit(_current_action_lock);
                                        }
                                        DownloadComplete(_current_action);
                                    }
                                    catch (ThreadAbortException) { throw; }
                                    catch (Exception e)
                                    {
                                        Debug.log("Data download for TVID " + device_data_id.ToString() + " port " + port_num.ToString()
                                            + " data download failed.\n" + e.Message + "\nTrying again...");
                                        AddLog("Data download for TVID " + device_data_id.ToString() + " port " + port_num.ToString()
                                            + " data download failed.\n" + e.Message + "\nTrying again...");
                                        // A failed port sets is_restart, so the pass ends with a 3
                                        // s retry instead of a full wait.
                                        Current = new DeviceCurrent();
                                        is_restart = true;
                                    }
                                }
                            }
                        }
                        // Applied after the downloads because _SetupNewSchedule throws without
                        // device and sensor info.
                        _SetupNewSchedule();
                        if (Ports == null)
                            throw new Exception("Ports is still null");
                        // Runs after the schedule is settled, since it acts only when a schedule
                        // is set.
                        CheckUserInfo();
                        // The delay is the shortest sample period among configured ports, at most
                        // 3600 s and at least CurrentReadingPeriod.
                        int new_delay = 60 * 60; // Potentially hanging around for an hour if there are no connected sensors
                        foreach (var p in Ports)
                        {
                            PortConfigurationElement port = (PortConfigurationElement)p;
                            int port_num = port.Port;
                            if (port_num >= NumPorts)
                                continue;
                            if (SensorInfoList[port_num].SamplePeriod < new_delay)
                                new_delay = SensorInfoList[port_num].SamplePeriod;
                        }
                        if (new_delay < Properties.Settings.Default.CurrentReadingPeriod)
                            new_delay = Properties.Settings.Default.CurrentReadingPeriod;
                        // Time already spent in this pass is subtracted. Example: a 60 s delay
                        // with a pass that took 20 s sleeps 40 s.
                        int sleep_time = new_delay - (int)((DateTime.Now - _last_download).TotalSeconds + 0.5);
                        if (is_restart && sleep_time > 3)
                            sleep_time = 3; // Limit to just a 3 second retry if download failed
                        if (sleep_time > 0)
                            Thread.Sleep(1000 * sleep_time);
                    }
                    catch (ThreadAbortException) { throw; }
                    catch (Exception e)
                    {
                        // Cancels any action left running before the next pass starts.
                        Monitor.Enter(_current_action_lock);
                        try
                        {
                            if (_current_action != null)
                                _current_action.AbortActions();
                            _current_action = null;
                        }
                        finally
                        {
                            Monitor.Exit(_current_action_lock);
                        }
                        Current = new DeviceCurrent(); // Clear Current so that the memory in Current gets released AND users are informed that new Current is being downloaded
                        Debug.log("Current reading for TVID " + device_data_id.ToString() +
                            " port failed: " + e.Message);
                        AddLog("Current reading for TVID " + device_data_id.ToString() +
                            " port failed: " + e.Message);
                        Thread.Sleep(1000);
                    }
                }
                // Reached only when DownloadAborted ends the loop.
                _downloading = false;
            }
            catch (Exception e) // Uncaught exception last minute
            {
                // Last-resort handler; a ThreadAbortException caught here is raised again by the
                // runtime when the block ends.
                Monitor.Enter(_current_action_lock);
                try
                {
                    if (_current_action != null)
                        _current_action.AbortActions();
                    _current_action = null;
                }
                finally
                {
                    Monitor.Exit(_current_action_lock);
                }
                string s = e.Message + Environment.NewLine + e.StackTrace;
                Console.Write(s);
                Debug.log(s);
            }
            finally // Cleanup before exiting thread
            {
                TViewExit.RemoveCallback(_shutdown_callback);
            }
        }
        private void StartThread()
        {
            // AbortDownloadingNoLock sets DownloadAborted, so the caller's value is saved and
            // restored around stopping the old thread.
            lock (_download_aborted_lock)
            {
                bool temp = DownloadAborted;
                AbortDownloadingNoLock();
                DownloadAborted = temp;
            }
            // StartDownloading has already cleared the flag, so a new thread normally starts here.
            if (!DownloadAborted)
            {
                try
                {
                    _thread = new Thread(DownloadThread);
                    _thread.Name = "Current Reading Thread for " + device_data_id.ToString();
                    _thread.Start();
                }
                catch (Exception e)
                {
                    Debug.log("Current reading for TVID " + device_data_id.ToString() +
                        " port failed to start: " + e.Message);
                    AddLog("Current reading for TVID " + device_data_id.ToString() +
                        " port failed to start: " + e.Message);
                    throw;
                }
            }
        }
        /// <summary>
        /// Stops the download thread. It sets the abort flag, waits up to 15 s for any file write,
        /// asks the current action to abort, and waits about 3 s for the thread to exit before
        /// calling Thread.Abort. A final save follows when unsaved samples remain. Callers hold
        /// _download_aborted_lock.
        /// </summary>
        private void AbortDownloadingNoLock()
        {
            // First try always-nice cancellation
            DownloadAborted = true;
            if (_thread != null)
            {
                if (_thread.IsAlive)
                {
                    if (DownloadSchedule != null)
                    {
                        Debug.log("Autodownload " + DownloadSchedule.ID.ToString()
                            + " for TVID " + device_data_id.ToString()
                            + " started at " + _last_download.ToString()
                            + " is being aborted");
                        AddLog("Autodownload " + DownloadSchedule.ID.ToString()
                            + " for TVID " + device_data_id.ToString()
                            + " started at " + _last_download.ToString()
                            + " is being aborted");
                    }
                    // Holding the file lock keeps a write from starting or being cut off while the
                    // thread is stopped; after 15 s it proceeds without it.
                    bool got_file_lock = Monitor.TryEnter(_writing_file_lock, 15000);
                    try
                    {
                        Monitor.Enter(_current_action_lock);
                        try
                        {
                            // "Always Nice" Method: Let the chart update thread finish, but don't let it start any new reads
                            if (_current_action != null)
                                _current_action.AbortActions();
                        }
                        finally
                        {
                            Monitor.Exit(_current_action_lock);
                        }
                        // On the main thread the wait keeps running what the thread hands that
                        // thread (under Mono a Device Status detail window shows the chart
                        // there), so the chart update under way can finish.
                        bool on_main_thread = Program.MainThread != null && !Program.MainThread.InvokeRequired;
                        Stopwatch waited = Stopwatch.StartNew();
                        // Off the main thread this is one 3 s Join. On the main thread it joins in
                        // 20 ms slices and pumps messages between them until 3 s have passed.
                        while (!_thread.Join(on_main_thread ? 20 : 3000) && waited.ElapsedMilliseconds < 3000) // If 3 seconds ins't enough, fall back to the mean Thread.Abort() call
                            System.Windows.Forms.Application.DoEvents();
                        if (_thread.IsAlive)
                        {
                            Debug.log("CurrentReadingThread didn't join after 3 seconds.  Doing hard abort.");
                            // "Mean" Method: Shut down whatever is hosing up the program!
                            _thread.Abort();
                        }
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            Debug.log("CurrentReadingThread threw exception: " + e.Message + Environment.NewLine + e.StackTrace);
                        }
                        catch
                        {
                        }
                        // Any failure during the polite shutdown falls back to Thread.Abort.
                        _thread.Abort();
                    }
                    // The lock is released before SaveChart, which takes it again itself.
                    if (got_file_lock)
                    {
                        Monitor.Exit(_writing_file_lock);
                        if (SamplesNotSaved > 0)
                            SaveChart(Chart);
                    }
                }
                _thread = null;
            }
            _downloading = false;
        }
        /// <summary>
        /// Public entry point and the TViewExit shutdown callback; it takes _download_aborted_lock
        /// so it cannot interleave with StartThread.
        /// </summary>
        public void AbortDownloading()
        {
            lock (_download_aborted_lock)
            {
                AbortDownloadingNoLock();
            }
        }
    }
}
