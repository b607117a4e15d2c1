using System;

namespace TView
{
    /// <summary>
    /// Picks the protocol for a stream and probes it for a device.
    /// </summary>
    public class DeviceComFactory
    {
        private DeviceComFactory()
        {
        }

        /// <summary>
        /// IP streams speak protocol 2n and serial streams protocol 2. The device info is
        /// downloaded and kept in DeviceInfo; a port where nothing answers as a device throws.
        /// </summary>
        public static DeviceCom GetDeviceCom(TViewStream stream)
        {
            DeviceCom com;
            if (stream is TViewIPPortStream)
                com = new DeviceComVersion2n(stream);
            else if (stream is TViewComPortStream)
                com = new DeviceComVersion2(stream);
            else
                throw new NotImplementedException();

            DeviceInfo device_info = com.DownloadDeviceInfo();
            if (device_info == null || device_info.DeviceType == DeviceType.Unknown || String.IsNullOrEmpty(device_info.SerialNumber))
                throw new Exception("No device found on " + stream.DevicePort.Address + ".");

            com.DeviceInfo = device_info;
            return com;
        }
    }
}
