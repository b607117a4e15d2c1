using System;

namespace TView
{
    /// <summary>
    /// This class provides an interface for communicating with a TempLog,
    /// TempLog Lite, TVU, or TVUW over a serial port.  Protocol versions
    /// derive from this class.
    /// </summary>
    public abstract class DeviceCom
    {
        /// <summary>
        /// Callback signature for both download events; e is null when the download finished
        /// without an exception.
        /// </summary>
        public delegate void DownloadCompleteDelegate(DeviceCom sender, DeviceDownloadInfo info, Exception e);
		public delegate void StreamChangedDelegate(DeviceCom sender);

		/// <summary>
		/// Events start with no subscribers and are raised only while at least one handler is
		/// attached.
		/// </summary>
		public event DownloadCompleteDelegate DownloadComplete = null;
		public event DownloadCompleteDelegate DownloadBlockComplete = null;
		public event StreamChangedDelegate StreamChanged = null;
        
        private TViewStream stream;
        private DeviceInfo info;

        /// <summary>
        /// Construct a DeviceCom from a TViewStream.
        /// </summary>
        /// <param name="stream">The serial port to use for communications.</param>
        public DeviceCom(TViewStream stream)
        {
            // Assigning through the property raises StreamChanged, but no handler can be attached
            // yet inside a constructor, so nothing is raised here.
            this.Stream = stream;
            this.DeviceInfo = new DeviceInfo();
        }

        /// <summary>
        /// Construct a DeviceCom without a stream.
        /// </summary>
        public DeviceCom()
        {
            // A DeviceCom built this way has no stream until one is assigned, so downloads need
            // Stream set first.
            this.Stream = null;
            this.DeviceInfo = new DeviceInfo();
        }

        /// <summary>
        /// Get/Set the stream (Serial port) used to communicate with the device.
        /// </summary>
        public TViewStream Stream
        {
            get { return stream; }
            set
            {
                // StreamChanged is raised on every assignment, including null or the same stream
                // again.
                this.stream = value;
                if (null != this.StreamChanged)
                    this.StreamChanged(this);
            }
        }

        /// <summary>
        /// Get/Hold device information.  May be also be a structure loaded from a file.
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            // Both constructors set a fresh DeviceInfo, so this starts non-null; callers may
            // replace it, for example with information loaded from a file.
            get { return this.info; }
            set { this.info = value; }
        }
	
        /// <summary>
        /// Download the device information structure.
        /// </summary>
        /// <returns>A filled in device information structure</returns>
        public abstract DeviceInfo DownloadDeviceInfo(int retries = -1);

        /// <summary>
        /// Download the sensor information.
        /// </summary>
        /// <returns>The sensor information as a structure.</returns>
        public abstract DeviceSensorInfoList DownloadSensorInfo();

        /// <summary>
        /// Download the alarm information.
        /// </summary>
        /// <returns>The alarm information as a structure</returns>
        public abstract DeviceAlarmInfo DownloadAlarmInfo();

        /// <summary>
        /// Download the current information.
        /// </summary>
        /// <returns>The current information as a structure</returns>
        public abstract DeviceCurrent DownloadCurrent();

        /// <summary>
        /// Download the Version 2 debug information.
        /// </summary>
        /// <returns>The debug information as a structure</returns>
        public abstract DeviceDebugInfo DownloadDebugInfo();

        /// <summary>
        /// Download all the sensor data from the device.
        /// </summary>
        /// <param name="block_callback">Callback made periodically during the download</param>
        /// <param name="port">The port to retrieve</param>
        /// <param name="Start">The starting time of the requested sample set</param>
        /// <param name="num_samples">The number of samples being requested</param>
        /// <param name="device_info">(Optional) Device information to use instead of asking
        /// the device.  This is usually for the program to be used without being connected
        /// to hardware.</param>
        /// <param name="sensor_info">(Optional) Device sensor information to use instead of asking
        /// the device.  This is usually for the program to be used without being connected
        /// to hardware.</param>
        /// <returns>The downloaded sensor data</returns>
        public abstract DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime Start, int num_samples, DeviceInfo device_info, DeviceSensorInfoList sensor_info);

        /// <summary>
        /// Download all the sensor data from the device.
        /// </summary>
        /// <param name="block_callback">Callback made periodically during the download</param>
        /// <param name="port">The port to retrieve</param>
        /// <param name="Start">The starting time of the requested sample set</param>
        /// <param name="num_samples">The number of samples being requested</param>
        /// <returns>The downloaded sensor data</returns>
        public abstract DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime Start, int num_samples);

        /// <summary>
        /// Reboot the device into its bootloader section.
        /// </summary>
        public abstract void RebootToBootloader();

        #region Events        
        /// <summary>
        /// Invoke the DownloadComplete event.
        /// </summary>
        /// <param name="info">Download information structure</param>
        /// <param name="e">Possible exception that terminated the download</param>
        protected void InvokeDownloadComplete(DeviceDownloadInfo info, Exception e)
        {
            // Handlers run synchronously on the thread that performed the download, so a GUI
            // handler must marshal to the UI thread itself.
            if (null != DownloadComplete)
                DownloadComplete(this, info, e);
        }

        /// <summary>
        /// Invoke the DownloadBlockComplete event.
        /// </summary>
        /// <param name="info">Download information structure</param>
        /// <param name="e">Possible exception that terminated the download</param>
        protected void InvokeDownloadBlockComplete(DeviceDownloadInfo info, Exception e)
        {
            // Raised once per downloaded block, before the whole download completes, so handlers
            // can report progress.
            if (null != DownloadBlockComplete)
                DownloadBlockComplete(this, info, e);
        }
        #endregion

        /// <summary>
        /// Abort the current download of sensor data (if any).  These can take a while,
        /// so allow download to be aborted from the main thread.
        /// </summary>
        public abstract void AbortDownload();
    }
}
