/*
 * Collects alarm reports as Alarm messages on a list guarded by sync, and lets one background
 * thread work through them one at a time. For each alarm the worker downloads the device's alarm
 * settings, rebuilds the email text from them and hands the message to EmailAlertQueue. The worker
 * clears its thread field and exits once the list is empty, so the next Add starts a fresh one.
 * AddMessage is the public entry and does nothing while alerts are disabled. Abort drops pending
 * alarms and stops the worker, and it is registered as a shutdown callback when the singleton is
 * first created.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TView
{
    class EmailAlertAlarmQueue
    {
        /// <summary>
        /// One alarm's facts, kept so the body can be rebuilt. The first body is built in the
        /// constructor without any device limits, and download_settings rebuilds it once limits may
        /// be known.
        /// </summary>
        public class Alarm : EmailAlertQueue.Message
        {
            private string _summary;
            private string _message;
            private Int32 _device_id;
            private Int32 _port;
            private Int32 _channel;
            private AlarmLimit _alarm_limit;
            private TimeType _start_type;
            private DateTime _earliest_start;
            private DateTime _latest_start;
            private TimeType _end_type;
            private DateTime _earliest_end;
            private DateTime _latest_end;
            private DeviceAlarmInfo _alarm_info;

            public Alarm(
                string summary,
                string message,
                Int32 device_id,
                Int32 port,
                Int32 channel,
                AlarmLimit alarm_limit,
                TimeType start_type,
                DateTime earliest_start,
                DateTime latest_start,
                TimeType end_type,
                DateTime earliest_end,
                DateTime latest_end) : base()
            {
                _summary = summary;
                _message = message;
                _device_id = device_id;
                _port = port;
                _channel = channel;
                _alarm_limit = alarm_limit;
                _start_type = start_type;
                _earliest_start = earliest_start;
                _latest_start = latest_start;
                _end_type = end_type;
                _earliest_end = earliest_end;
                _latest_end = latest_end;
                _alarm_info = null;
                // Builds a body right away with _alarm_info null, giving the generic "High limit
                // violated on channel N" wording. The message therefore has text even if the
                // settings download never happens or fails.
                this.set_contents();
            }

            /// <summary>
            /// Asks the device link for the alarm configuration. Any exception is logged and
            /// swallowed, leaving _alarm_info null, and set_contents still runs, so the body then
            /// keeps its generic wording.
            /// </summary>
            public void download_settings()
            {
                try
                {
                    DeviceLinkHandle dev = DeviceLinkDatabase.Instance.Get(_device_id);
                    _alarm_info = dev.DownloadAlarmInfo();
                }
                catch (Exception e)
                {
                    Debug.log("Error while downloading device alarm info: " + e.Message + System.Environment.NewLine +
                        e.StackTrace);
                }

                this.set_contents();
            }

            /// <summary>
            /// Rebuilds the whole body from the stored fields each time it is called, so calling it
            /// twice gives the same text apart from any change in _alarm_info or the device record.
            /// </summary>
            public void set_contents()
            {
                this.set_summary(_summary);

                String body = _message + System.Environment.NewLine + System.Environment.NewLine;

                // If the device is not in the database, the name and serial number are left out
                // and only the sensor number follows.
                DeviceData device = DeviceDatabase.Instance.Get(_device_id);

                body += "Alarm reported from ThermaViewer";
                if (device != null)
                    body += " \"" + device.Name + "\" (s/n " + device.SerialNumber + ")";
                // Port and channel are zero-based and shown one-based, so port 0 and channel 2
                // read "sensor 1" and "on channel 3".
                body += ", sensor " + (_port + 1).ToString() + " ";

                // For a limit that is neither HIGH nor LOW this stays empty, and the text becomes
                // just " on channel N".
                String alarm_limit_string = "";
                if (_alarm_limit == AlarmLimit.HIGH)
                    alarm_limit_string = "High limit violated";
                else if (_alarm_limit == AlarmLimit.LOW)
                    alarm_limit_string = "Low limit violated";

                alarm_limit_string += " on channel " + (_channel + 1).ToString();

                // The detailed wording is used only when the info is known, the sensor list
                // reaches this port, the sensor is enabled with Data set, and the channel index is
                // inside its channel list. Otherwise the generic text from above stands.
                if (_alarm_info != null &&
                    _alarm_info.Known &&
                    _alarm_info.SensorDataList != null &&
                    _alarm_info.SensorDataList.Count > _port &&
                    _alarm_info.SensorDataList[_port] != null &&
                    _alarm_info.SensorDataList[_port].Enabled &&
                    _alarm_info.SensorDataList[_port].Data &&
                    _alarm_info.SensorDataList[_port].ChannelDataList.Count > _channel)
                {

                    DeviceAlarmInfo.ChannelData channel_info = _alarm_info.SensorDataList[_port].ChannelDataList[_channel];

                    // Replaces the generic text entirely, so the channel number is no longer
                    // shown. A HIGH alarm on a channel with MaxLimit 30 reads "<type name> > 30
                    // <units> for <MaxTimeout as text>".
                    alarm_limit_string =
                        DeviceChannelTypeConvert.Name(channel_info.ChannelType);

                    if (_alarm_limit == AlarmLimit.HIGH)
                        alarm_limit_string += " > " + channel_info.MaxLimit + " " +
                            DeviceChannelTypeConvert.Units(channel_info.ChannelType) + " for " +
                            DeviceAlarmInfo.SecondsToString(channel_info.MaxTimeout);
                    else if (_alarm_limit == AlarmLimit.LOW)
                        alarm_limit_string += " < " + channel_info.MinLimit + " " +
                            DeviceChannelTypeConvert.Units(channel_info.ChannelType) + " for " +
                            DeviceAlarmInfo.SecondsToString(channel_info.MinTimeout);
                }

                body += alarm_limit_string + "." + System.Environment.NewLine + System.Environment.NewLine;

                body += "Alarm ";
                // RANGE prints both start bounds, EXACT prints only _earliest_start, and anything
                // else prints that the start is unknown. _latest_start is read only for RANGE.
                if (_start_type == TimeType.RANGE)
                    body += "started between " + _earliest_start.ToShortDateString() +
                        " " + _earliest_start.ToShortTimeString() + " and " +
                        _latest_start.ToShortDateString() + " " +
                        _latest_start.ToShortTimeString();
                else if (_start_type == TimeType.EXACT)
                    body += "started " + _earliest_start.ToShortDateString() + " " +
                        _earliest_start.ToShortTimeString();
                else
                    body += " start unknown";

                // Unlike the start, an UNKNOWN end type adds nothing, so the sentence then ends
                // right after the start part.
                if (_end_type == TimeType.RANGE)
                    body += ", ended between " + _earliest_end.ToShortDateString() + " " +
                        _earliest_end.ToShortTimeString() + " and " +
                        _latest_end.ToShortDateString() + " " + _latest_end.ToShortTimeString();
                else if (_end_type == TimeType.EXACT)
                    body += ", ended " + _earliest_end.ToShortDateString() + " " +
                        _earliest_end.ToShortTimeString();

                body += ".";

                base.set_body(body);
            }
        }

        /// <summary>
        /// Guards alarms and thread. thread is null exactly when no worker has been started or the
        /// last one has found the list empty.
        /// </summary>
        private object sync;
        private System.Threading.Thread thread;
        private List<Alarm> alarms;

        private static volatile EmailAlertAlarmQueue instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// How well a start or end time is known. RANGE means between the earliest and latest
        /// values, and EXACT uses only the earliest value.
        /// </summary>
        public enum TimeType
        {
            UNKNOWN,
            RANGE,
            EXACT
        }

        private EmailAlertAlarmQueue()
        {
            sync = new object();
            alarms = new List<Alarm>();
            thread = null;
        }

        public static bool IsInitialized
        {
            get { return (instance != null); }
        }

        /// <summary>
        /// Creates the singleton on first use and registers AbortIgnoreErrors with TViewExit, so
        /// application shutdown stops the worker.
        /// </summary>
        public static EmailAlertAlarmQueue Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        instance = new EmailAlertAlarmQueue();
                        if (instance != null)
                            TViewExit.AddCallback(new TViewExit.ShutdownCallbackDelegate(EmailAlertAlarmQueue.AbortIgnoreErrors));
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Worker loop. It takes alarms in the order they were added and does the slow download
        /// outside the lock, so Add is not held up by a device.
        /// </summary>
        private void SendMessages()
        {
            bool done = false;
            while (!done)
            {
                Alarm alarm = null;
                lock (sync)
                {
                    // Clearing thread while still holding sync is what keeps one worker at most.
                    // An Add that gets the lock after this sees null and starts a new thread, and
                    // one that got it before has already put its alarm in the list.
                    if (alarms.Count == 0)
                    {
                        thread = null;
                        return;
                    }

                    alarm = alarms[0];
                    alarms.RemoveAt(0);
                }

                // The alarm has already been removed from the list, so an Abort from here on no
                // longer drops it.
                alarm.State = EmailAlertQueue.Message.MessageState.DOWNLOADING;
                try
                {
                    alarm.download_settings();
                }
                catch (System.Threading.ThreadAbortException e)
                {
                    Console.WriteLine(e.Message);
                    done = true;
                }
                catch (Exception e)
                {
                    // A download failure does not drop the alarm; it is still queued below with
                    // the body it already has.
                    Debug.log("Unable to download alarm settings to send alarm alert email.  Sending without it: " +
                        e.Message + System.Environment.NewLine + e.StackTrace);
                }

                try
                {
                    // This queues the message for sending (fully asynchronous :o).
                    EmailAlertQueue.AddMessage(alarm);
                }
                catch (System.Threading.ThreadAbortException e)
                {
                    Console.WriteLine(e.Message);
                    done = true;
                }
                catch (Exception e)
                {
                    Debug.log("Unable to queue alert email: " + e.Message +
                        System.Environment.NewLine + e.StackTrace);
                }

                if (done)
                    return;
            }
        }

        /// <summary>
        /// Builds the alarm and marks it DOWNLOAD_QUEUED. It records it in EmailAlertLog before the
        /// worker can touch it, then appends it. Checking and starting the thread inside the same
        /// lock keeps a second worker from starting.
        /// </summary>
        private void Add(
            string summary,
            string message,
            Int32 device_id,
            Int32 port,
            Int32 channel,
            AlarmLimit alarm_limit,
            TimeType start_type,
            DateTime earliest_start,
            DateTime latest_start,
            TimeType end_type,
            DateTime earliest_end,
            DateTime latest_end)
        {
            Debug.status("Downloading alarm settings for email alert.");
            lock (sync)
            {
                Alarm alarm = new Alarm(summary, message, device_id, port, channel, alarm_limit, start_type,
                    earliest_start, latest_start, end_type, earliest_end, latest_end);
                alarm.State = EmailAlertQueue.Message.MessageState.DOWNLOAD_QUEUED;
                EmailAlertLog.add(alarm);
                alarms.Add(alarm);

                if (thread == null)
                {
                    thread = new System.Threading.Thread(this.SendMessages);
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// When AlertsEnabled is false, nothing is built or logged, and the singleton is not
        /// created by this call.
        /// </summary>
        public static void AddMessage(
            string summary,
            string message,
            Int32 device_id,
            Int32 port,
            Int32 channel,
            AlarmLimit alarm_limit,
            TimeType start_type,
            DateTime earliest_start,
            DateTime latest_start,
            TimeType end_type,
            DateTime earliest_end,
            DateTime latest_end)
        {
            if (EmailAlertSingleton.Instance.AlertsEnabled)
                Instance.Add(summary, message, device_id, port, channel, alarm_limit, start_type,
                    earliest_start, latest_start, end_type, earliest_end, latest_end);
        }

        /// <summary>
        /// Pending alarms are cleared, so they are never sent. The worker is aborted and waited on
        /// for up to 3000 ms before the field is reset. Calling this before any alarm was added
        /// still creates the singleton.
        /// </summary>
        public static void Abort()
        {
            lock (Instance.sync)
            {
                Instance.alarms.Clear();

                if (Instance.thread != null)
                {
                    Instance.thread.Abort();
                    Instance.thread.Join(3000);
                    Instance.thread = null;
                }
            }
        }

        /// <summary>
        /// Shutdown-callback form of Abort. Errors go to the console instead of reaching TViewExit.
        /// </summary>
        public static void AbortIgnoreErrors()
        {
            try
            {
                Abort();
            }
            catch (Exception e)
            {
                Console.Write(e.Message + System.Environment.NewLine + e.StackTrace);
            }
        }
    }
}
