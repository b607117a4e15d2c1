using System;
using System.Collections.Generic;
using System.Management;

namespace TView
{
    /// <summary>
    /// A serial port that belongs to a USB device; DeviceID is the port name, such as COM3.
    /// </summary>
    public class SerialPortDeviceInfo
    {
        public string DeviceID { get; private set; }

        public SerialPortDeviceInfo(string device_id)
        {
            DeviceID = device_id;
        }
    }

    /// <summary>
    /// Lists the serial ports of the USB devices with a given vendor and product id, as the
    /// operating system's device management reports them. Where the runtime offers no such
    /// listing, none are found.
    /// </summary>
    public class SerialPortSearch
    {
        private SerialPortSearch()
        {
        }

        public static List<SerialPortDeviceInfo> FindDevice(int vendor_id, int product_id)
        {
            List<SerialPortDeviceInfo> ports = new List<SerialPortDeviceInfo>();
            string id = "VID_" + vendor_id.ToString("X4") + "&PID_" + product_id.ToString("X4");
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT DeviceID, PNPDeviceID, Description, Caption FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'");
                foreach (ManagementObject o in searcher.Get())
                {
                    USBDeviceInfo usb = new USBDeviceInfo((string)o["DeviceID"], (string)o["PNPDeviceID"], (string)o["Description"], (string)o["Caption"]);
                    if (usb.PNPDeviceID != null && usb.PNPDeviceID.ToUpper().Contains(id) && usb.portName != null)
                        ports.Add(new SerialPortDeviceInfo(usb.portName));
                }
            }
            catch (Exception e)
            {
                Debug.log("USB serial port listing unavailable: " + e.Message);
            }
            return ports;
        }
    }
}
