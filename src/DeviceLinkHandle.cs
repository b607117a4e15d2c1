using System;

namespace TView
{
    /// <summary>
    /// One caller's handle onto a shared DeviceLink. The link locks on the handle and reads its
    /// state, so the forwarding methods here take no lock of their own.
    /// </summary>
    public class DeviceLinkHandle
    {
        public enum State { INACTIVE, WAITING, ACTIVE }

        DeviceLink _device_link;
        volatile bool _abort;

        public DeviceLinkHandle(DeviceLink device_link)
        {
            _device_link = device_link;
            _abort = false;
            CurrentState = State.INACTIVE;
        }

        public DeviceLink DeviceLink { get { return _device_link; } }

        public DeviceData DeviceData { get { return _device_link.DeviceData; } }

        /// <summary>
        /// Set by another thread to stop this handle's transfer at the link's next check.
        /// </summary>
        public bool Abort { get { return _abort; } set { _abort = value; } }

        public State CurrentState { get; set; }

        public DeviceInfo DownloadDeviceInfo()
        {
            return _device_link.DownloadDeviceInfo(this);
        }

        public DeviceSensorInfoList DownloadSensorInfo()
        {
            return _device_link.DownloadSensorInfo(this);
        }

        public DeviceAlarmInfo DownloadAlarmInfo()
        {
            return _device_link.DownloadAlarmInfo(this);
        }

        public DeviceDebugInfo DownloadDebugInfo()
        {
            return _device_link.DownloadDebugInfo(this);
        }

        public DeviceCurrent DownloadCurrent()
        {
            return _device_link.DownloadCurrent(this);
        }

        public void RebootToBootloader()
        {
            _device_link.RebootToBootloader(this);
        }

        public DeviceSensorData DownloadData(DeviceDownloadCallbackDelegate block_callback, int port, DateTime start,
                                             int num_samples, DeviceInfo device_info, DeviceSensorInfoList sensor_info)
        {
            return _device_link.DownloadData(this, block_callback, port, start, num_samples, device_info, sensor_info);
        }

        public void AbortDownload(bool return_immediate)
        {
            _device_link.AbortDownload(this, return_immediate);
        }
    }
}
