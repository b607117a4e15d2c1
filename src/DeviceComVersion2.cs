using System;
using System.IO;
using System.Threading;

namespace TView
{
    /// <summary>
    /// This class provides an interface for communicating with a TempLog,
    /// TempLog Lite, TVU, or TVUW over a serial port using the Version 2
    /// device protocol.
    /// </summary>
    public class DeviceComVersion2 : DeviceCom
    {
        /// <summary>
        /// Guards current_download_data, which the download thread writes and AbortDownload reads
        /// from another thread; the download methods take lock(this) but AbortDownload does not, so
        /// this mutex is the only shared guard.
        /// </summary>
        private Mutex current_download_mutex;
        private DeviceComVersion2Data current_download_data;

        /// <summary>
        /// Execute a device command to transfer information from the device to the program.
        /// This function it executed repeatedly to obtain complete sample blocks.
        /// </summary>
        /// <param name="data">The download data to use to command the download, and keep track
        /// of the progress.</param>
        /// <returns>Structure containg the information downloaded.  The type depends on the download
        /// device command.</returns>
        private DeviceDownloadInfo ExecuteDownload(DeviceComVersion2Data data)
        {
            DeviceDownloadInfo info = null;
            try
            {
                // Publish the active command so AbortDownload can set its Abort flag while
                // Download runs.
                this.current_download_mutex.WaitOne();
                this.current_download_data = data;
                this.current_download_mutex.ReleaseMutex();

                try
                {
                    TViewStream port = Stream;

                    // The address is used only in log text; if looking it up fails, the log shows
                    // an empty port name.
                    string port_name = "";
                    try { port_name = port.DevicePort.Address; }
                    catch { }

                    try
                    {
                        // A failed open still calls Close so the stream is not left half-open,
                        // then the original exception is rethrown.
                        port.Open();
                    }
                    catch (Exception e1)
                    {
                        Debug.log("Stream open exception occurred " + port_name + ": " + e1.Message + Environment.NewLine + e1.StackTrace);
                        try { port.Close(); }
                        catch (Exception) { }
                        throw;
                    }

                    try
                    {
                        // The cache is shared by every command on this instance and is keyed by
                        // result type.
                        info = this.current_download_data.Download(port, this._cache);

                        // A null result raises no DownloadComplete event.
                        if (null != info)
                            this.InvokeDownloadComplete(info, null);
                    }
                    catch (Exception e2)
                    {
                        string err = e2.Message + Environment.NewLine + e2.StackTrace;
                        Debug.log(port_name + ": " + err);
                        throw;
                    }
                    finally
                    {
                        // The port is closed after every command, successful or not, so each
                        // command opens its own connection.
                        try { port.Close(); }
                        catch (Exception) { }
                    }
                }
                catch (ThreadAbortException)
                {
                    // Thread aborts pass through at once, without the 250 ms delay below.
                    throw;
                }
                catch (Exception)
                {
                    // Every other failure is delayed by 250 ms before it is rethrown to the
                    // caller.
                    Thread.Sleep(250);
                    throw;
                }
                finally
                {
                    // Always cleared, so an AbortDownload after this point finds nothing and
                    // cannot flag a finished command.
                    this.current_download_mutex.WaitOne();
                    this.current_download_data = null;
                    this.current_download_mutex.ReleaseMutex();
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                string err = e.Message + Environment.NewLine + e.StackTrace;
                Console.Write(err);
                Debug.log(err);
                // info is non-null here only when Download returned and a later step threw, such
                // as a DownloadComplete handler; DownloadComplete is then raised a second time,
                // carrying the exception.
                if (null != info)
                    this.InvokeDownloadComplete(info, e);

                throw;
            }
            return info;
        }

        #region Constructor
        /// <summary>
        /// Construct a DeviceCom from a TViewStream.
        /// </summary>
        /// <param name="stream">The serial port to use for communications.</param>
        public DeviceComVersion2(TViewStream stream)
            : base(stream)
        {
            // Created without initial ownership; any thread may acquire it first.
            this.current_download_mutex = new Mutex(false);
            this.current_download_data = null;

            // Cached results expire after the InfoCacheTimeout setting.
            this._cache = new Cache<Type, DeviceDownloadInfo>(TView.Properties.Settings.Default.InfoCacheTimeout);
        }
        #endregion

        #region DeviceCom member declarations
        #region Download of general device information
        /// <summary>
        /// Download device information from the device.  This information have things
        /// such as device registration, communication mode, orientation, and what
        /// sample types are in the device (New Internal Sensors in TVUW).
        /// </summary>
        /// <returns>The device information as structure.</returns>
        #region Overrides of DeviceCom
        public override DeviceInfo DownloadDeviceInfo(int retries = -1)
        {
            // lock(this) lets only one command use the stream at a time on this instance.
            lock (this)
            {
                return (DeviceInfo)this.ExecuteDownload(
                        new DeviceComVersion2DeviceInfo(this));
            }
        }
        #endregion
        #endregion

        #region Download of sensor information
        /// <summary>
        /// Download all the sensor channel information.
        /// </summary>
        /// <returns>Sensor information structure</returns>
        #region Overrides of DeviceCom
        public override DeviceSensorInfoList DownloadSensorInfo()
        {
            lock (this)
            {
                return (DeviceSensorInfoList)this.ExecuteDownload(
                        new DeviceComVersion2SensorInfo(this));
            }
        }
        #endregion
        #endregion

        #region Download of alarm information
        /// <summary>
        /// Download alarm configuration and last alarm status from the device.
        /// </summary>
        /// <returns>Alarm information structure.</returns>
        #region Overrides of DeviceCom
        public override DeviceAlarmInfo DownloadAlarmInfo()
        {
            lock (this)
            {
                return (DeviceAlarmInfo)this.ExecuteDownload(
                        new DeviceComVersion2AlarmInfo(this));
            }
        }
        #endregion
        #endregion

        #region Download of current device information
        /// <summary>
        /// Download current sensor values.
        /// </summary>
        /// <returns>Current information structure.</returns>
        #region Overrides of DeviceCom
        public override DeviceCurrent DownloadCurrent()
        {
            lock (this)
            {
                return (DeviceCurrent)this.ExecuteDownload(
                        new DeviceComVersion2Current(this));
            }
        }
        #endregion
        #endregion

        #region Download of debug information
        /// <summary>
        /// Download Version 2 device error counts.
        /// </summary>
        /// <returns>Debug information</returns>
        #region Overrides of DeviceCom
        public override DeviceDebugInfo DownloadDebugInfo()
        {
            lock (this)
            {
                return (DeviceDebugInfo)this.ExecuteDownload(
                        new DeviceComVersion2DebugInfo(this));
            }
        }
        #endregion
        #endregion

        #region Download of device logged sensor data
        /// <summary>
        /// Download the sensor data from the device
        /// </summary>
        /// <param name="block_callback">Callback made during the sample download to allow the GUI to update the activity indicator</param>
        /// <param name="port">The port being retrieved</param>
        /// <param name="Start">The starting time of the requested sample set</param>
        /// <param name="num_samples">The number of requested samples</param>
        /// <param name="device_info">(Optional) The device information to be used instead of downloading from the device
        /// a completely new copy</param>
        /// <param name="sensor_info">(Optional) The sensor information to be used instead of downloading from the device
        /// a completely new copy</param>
        public override DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime Start, int num_samples, DeviceInfo device_info, DeviceSensorInfoList sensor_info)
        {
            lock (this)
            {
                // A request for zero samples returns empty data without opening the port.
                if (0 == num_samples)
                    return new DeviceSensorData(port, Start, num_samples);

                DeviceComVersion2SensorData sd = new DeviceComVersion2SensorData(
                        this, block_callback, port, Start, num_samples);

                // Null values here leave the command to query the device for this information
                // itself.
                sd.DeviceInfo = device_info;
                sd.SensorInfo = sensor_info;

                // Each block the command reports is forwarded as this instance's
                // DownloadBlockComplete event.
                sd.BlockComplete += new DeviceComVersion2SensorData.BlockCompleteEventHandler(sd_BlockComplete);

                return (DeviceSensorData)this.ExecuteDownload(sd);
            }
        }

        /// <summary>
        /// Download the sensor data from the device
        /// </summary>
        /// <param name="block_callback">Callback made during the sample download to allow the GUI to update the activity indicator</param>
        /// <param name="port">The port being retrieved</param>
        /// <param name="Start">The starting time of the requested sample set</param>
        /// <param name="num_samples">The number of requested samples</param>
        public override DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime Start, int num_samples)
        {
            // Passing null for both infos makes the command read them from the device.
            return this.DownloadData(block_callback, port, Start, num_samples, null, null);
        }
        #endregion
        #region Handle a block, finishing
        void sd_BlockComplete(DeviceComVersion2SensorData sender,
                DeviceSensorData block_data, Exception e)
        {
            this.InvokeDownloadBlockComplete(block_data, e);
        }
        #endregion

        #region Abort a download
        /// <summary>
        /// Abort the current sample download across all ports (if any).  Downloads of samples can
        /// take some time, so they may be aborted from another thread.
        /// </summary>
        public override void AbortDownload()
        {
            try
            {
                this.current_download_mutex.WaitOne();

                if (null != this.current_download_data)
                {
                    // Only sets a flag; the running command must check it and stop on its own, so
                    // the abort is not immediate.
                    this.current_download_data.Abort = true;
                }

                this.current_download_mutex.ReleaseMutex();
            }
            catch (Exception e)
            {
                Debug.log("Caught exception while aborting download in DeviceComVersion2:" + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
            }
        }
        #endregion

        #region Download of data logger internal firmware updates
        /// <summary>
        /// Issue the command which causes the device to reboot into
        /// into its bootloader section.
        /// </summary>
        #region Overrides of DeviceCom
        public override void RebootToBootloader()
        {
            lock (this)
            {
                this.ExecuteDownload(new DeviceComVersion2RebootToBootloader(this));
            }
        }
        #endregion
        #endregion

        private Cache<Type, DeviceDownloadInfo> _cache;
        #endregion
    }
}
