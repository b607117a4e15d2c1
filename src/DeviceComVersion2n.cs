/*
 * Runs every device request as a DeviceComVersion2nData object through one retrying executor,
 * ExecuteDownload. For each attempt it opens the shared stream, calls the request's Download with
 * a shared timed cache, closes the stream and raises the completion event. The public Download
 * methods take lock(this), so only one request runs per instance at a time. The running request is
 * also published under a separate mutex, so AbortDownload can reach it and set its Abort flag
 * without that lock. Cache is a lock-guarded dictionary whose entries expire lazily, on lookup,
 * once their age in seconds exceeds Timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.IO;

namespace TView
{
    public class DeviceComVersion2n : DeviceCom
    {
        /// <summary>
        /// Guards current_download_data between the downloading thread and AbortDownload. It is
        /// separate from lock(this) so that an abort can get in while a download holds the instance
        /// lock.
        /// </summary>
        private Mutex current_download_mutex;
        /// <summary>
        /// The request being executed, or null between attempts. It is set at the start of each
        /// attempt and cleared in that attempt's finally block.
        /// </summary>
        private DeviceComVersion2nData current_download_data;
        /// <summary>
        /// Passed to every request's Download, so results keyed by Type are shared by all requests
        /// made on this instance until they expire.
        /// </summary>
        private Cache<Type, DeviceDownloadInfo> _cache;



        /// <summary>
        /// Tries data.Download up to retries + 1 times; for example, retries 2 gives attempts 0, 1
        /// and 2. A successful attempt returns at once, raising DownloadComplete with a null error
        /// when the result is non-null. A failed attempt sleeps 250 ms, logs "Retrying" and loops.
        /// The last failure is rethrown to the caller. A ThreadAbortException is rethrown
        /// immediately, without retrying. Every attempt reuses the same data object, so an Abort
        /// flag set during one attempt is still set in the next.
        /// </summary>
        private DeviceDownloadInfo ExecuteDownload(DeviceComVersion2nData data)
        {
            DeviceDownloadInfo ret = null;
            String description = "";

            int retries = data.Retries;

            // A negative request retry count selects the DeviceIPDownloadRetries setting.
            if (retries < 0)
                retries = TView.Properties.Settings.Default.DeviceIPDownloadRetries;

            for (int retry = 0; retry <= retries; retry++)
            {
                try
                {
                    // Published under the mutex so that AbortDownload on another thread can set
                    // Abort on this request while it runs.
                    current_download_mutex.WaitOne();
                    current_download_data = data;
                    current_download_mutex.ReleaseMutex();

                    try
                    {
                        TViewStream stream = Stream;

                        try
                        {
                            // The address is read only for log text. If reading it throws,
                            // description keeps its previous value.
                            description = stream.DevicePort.Address;
                        }
                        catch
                        {
                        }

                        try
                        {
                            // If opening fails, a close is still attempted before rethrowing, and
                            // the outer handlers then count this as a failed attempt.
                            stream.Open();
                        }
                        catch (Exception e)
                        {
                            Debug.log("Stream open exception occurred " + description + ": " + e.Message + Environment.NewLine + e.StackTrace);

                            try
                            {
                                stream.Close();
                            }
                            catch
                            {
                            }

                            throw;
                        }

                        try
                        {
                            // current_download_data was set to data just above, so this downloads
                            // the caller's request over the freshly opened stream.
                            ret = current_download_data.Download(stream, _cache);

                            // A null result is returned without raising DownloadComplete.
                            if (ret != null)
                                InvokeDownloadComplete(ret, null);

                            return ret;
                        }
                        catch (Exception e)
                        {
                            string es = e.Message + Environment.NewLine + e.StackTrace;

                            Debug.log(description + ": " + es);


                            throw;
                        }
                        finally
                        {
                            try
                            {
                                // Runs after every download attempt, whether it succeeded or
                                // failed, so each attempt starts with a newly opened stream.
                                stream.Close();
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        // A short pause before the failure propagates to the retry logic below, so
                        // the next attempt does not reopen the stream immediately.
                        Thread.Sleep(250);
                        
                        throw;
                    }
                    finally
                    {
                        // Cleared after each attempt. An AbortDownload call between attempts
                        // therefore finds nothing to flag, and the next attempt publishes the same
                        // object again.
                        current_download_mutex.WaitOne();
                        current_download_data = null;
                        current_download_mutex.ReleaseMutex();
                    }
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception e)
                {
                     // Only the final attempt lets the exception escape, so the caller sees the
                     // last failure.
                     if (retry == retries)
                     {
                         description = ": Giving up!";

                         Debug.log(description);

                         if (ret != null)
                            InvokeDownloadComplete(ret, e);

                         throw;
                     }
                     else
                     {
                         Debug.log(description + ": Retrying");                        
                     }
                }
            } 

            // Reached only when the loop body never runs, which happens when the retry count taken
            // from the settings is itself negative; ret is then null.
            return ret;
        }

        public DeviceComVersion2n(TViewStream stream)
            : base(stream)
        {
            // The mutex is created unowned, so the first WaitOne succeeds.
            current_download_mutex = new Mutex(false);
            current_download_data = null;

            // InfoCacheTimeout is compared with entry ages in seconds.
            _cache = new Cache<Type, DeviceDownloadInfo>(TView.Properties.Settings.Default.InfoCacheTimeout);            
        }
        /// <summary>
        /// A retries value of -1 lets ExecuteDownload fall back to the DeviceIPDownloadRetries
        /// setting.
        /// </summary>
        public override DeviceInfo DownloadDeviceInfo(int retries = -1)
        {
            lock (this)
            {
                return (DeviceInfo)ExecuteDownload(new DeviceComVersion2nDeviceInfo(this, retries));
            }
        }
        public override DeviceSensorInfoList DownloadSensorInfo()
        {

            lock (this)
            {
                return (DeviceSensorInfoList)ExecuteDownload(new DeviceComVersion2nSensorInfo(this));
            }
        }
        public override DeviceAlarmInfo DownloadAlarmInfo()
        {

            lock (this)
            {
                return (DeviceAlarmInfo)ExecuteDownload(new DeviceComVersion2nAlarmInfo(this));
            }
        }

        public override DeviceCurrent DownloadCurrent()
        {
            lock (this)
            {
                return (DeviceCurrent)ExecuteDownload(new DeviceComVersion2nCurrent(this));
            }
        }
        public override DeviceDebugInfo DownloadDebugInfo()
        {

            lock (this)
            {
                return (DeviceDebugInfo)ExecuteDownload(new DeviceComVersion2nDebugInfo(this));
            }
        }
        /// <summary>
        /// Zero samples returns an empty DeviceSensorData without contacting the device. Passing
        /// device_info and sensor_info lets the request skip fetching them; null makes it download
        /// them first. Block failures reported through BlockComplete are forwarded to
        /// InvokeDownloadBlockComplete.
        /// </summary>
        public override DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime Start, int num_samples, DeviceInfo device_info, DeviceSensorInfoList sensor_info)
        {
            lock (this)
            {
                if (num_samples == 0)
                    return new DeviceSensorData(port, Start, num_samples);

                DeviceComVersion2nSensorData sd = new DeviceComVersion2nSensorData(this, block_callback, port, Start, num_samples);

                sd.DeviceInfo = device_info;
                sd.SensorInfo = sensor_info;
                sd.BlockComplete += new DeviceComVersion2nSensorData.BlockCompleteEventHandler(sd_BlockComplete);

                return (DeviceSensorData)ExecuteDownload(sd);
            }
        }

        /// <summary>
        /// Passes null info, so the request downloads device and sensor info itself before the
        /// data.
        /// </summary>
        public override DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime Start, int num_samples)
        {
            return DownloadData(block_callback, port, Start, num_samples, null, null);
        }

        private void sd_BlockComplete(DeviceComVersion2nSensorData sender, DeviceSensorData block_data, Exception e)
        {
            InvokeDownloadBlockComplete(block_data, e);
        }

        /// <summary>
        /// Takes no lock(this), so it can run while a download holds that lock. With no request
        /// running it does nothing. Any exception, such as one from the mutex, is logged and not
        /// rethrown.
        /// </summary>
        public override void AbortDownload()
        {
            try
            {
                current_download_mutex.WaitOne();

                if (current_download_data != null)
                {
                    current_download_data.Abort = true;
                }

                current_download_mutex.ReleaseMutex();
            }
            catch (Exception e)
            {
                Debug.log("Caught exception while aborting download in DeviceComVersion2n:" + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
            }

        }
        public override void RebootToBootloader()
        {

            lock (this)
            {
                // Goes through the same retrying executor; the result is discarded.
                ExecuteDownload(new DeviceComVersion2nRebootToBootloader(this));
            }
        }
    }

    /// <summary>
    /// Each entry is timed by its own Stopwatch from the moment it is added. Expired entries are
    /// removed only when ContainsKey or TryGetValue looks at them. For example, with Timeout 30 an
    /// entry aged 30.5 s is removed and reported missing, while one aged exactly 30 s is still
    /// returned.
    /// </summary>
    public class Cache<keytype,valuetype>
    {
        public Cache(double timeout)
        {
            Timeout = timeout;
            _dictionary = new Dictionary<keytype, Entry<valuetype>>();
            _sync = new object();
        }
        public double Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }
        /// <summary>
        /// Replaces any existing entry, which also restarts its age at zero.
        /// </summary>
        public void Add(keytype key, valuetype value)
        {
            lock (_sync)
            {
                if (_dictionary.ContainsKey(key))
                    _dictionary.Remove(key);

                _dictionary.Add(key, new Entry<valuetype>(value));
            }
        }
        /// <summary>
        /// Has the side effect of removing the entry when it has expired.
        /// </summary>
        public bool ContainsKey(keytype key)
        {
            lock (_sync)
            {
                if (_dictionary.ContainsKey(key))
                {
                    Entry<valuetype> entry = _dictionary[key];

                    if (entry.Age.TotalSeconds > Timeout)
                        _dictionary.Remove(key);
                    else
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// On a miss or an expired entry, value is set to default and the expired entry is removed.
        /// </summary>
        public bool TryGetValue(keytype key, out valuetype value)
        {
            lock (_sync)
            {
                Entry<valuetype> entry;

                if (_dictionary.TryGetValue(key, out entry) == true)
                {
                    if ( entry.Age.TotalSeconds > Timeout )
                        _dictionary.Remove( key );
                    else
                    {
                        value = entry.Value;
                        return true;
                    }
                }

                value = default(valuetype);

                return false;
            }
        }
        public void Clear()
        {
            lock (_sync)
            {
                _dictionary.Clear();
            }
        }

        /// <summary>
        /// Pairs a value with a running stopwatch. Age is the time since construction or since the
        /// last Reset.
        /// </summary>
        private class Entry<entryvaluetype>
        {
            public Entry(entryvaluetype value)
            {
                Value = value;

                stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Reset();
                stopwatch.Start();
            }

            public entryvaluetype Value 
            {
                get { return value; }
                set { this.value = value; }
            }
            public TimeSpan Age
            {
                get { return stopwatch.Elapsed; }
            }
            public void Reset()
            {
                stopwatch.Stop();
                stopwatch.Reset();
                stopwatch.Start();
            }

            private entryvaluetype value;
            private System.Diagnostics.Stopwatch stopwatch;
        } 

        private double _timeout;
        private Dictionary<keytype, Entry<valuetype>> _dictionary;
        private object _sync;
    }
}
