/*
 * Maps a connection type and an address string to a concrete DevicePort; the private constructor
 * leaves the static GetDevicePort as the only way in.
 */
using System;

namespace TView
{
    public class DevicePortFactory
    {
        private DevicePortFactory()
        {
        }

        public static DevicePort GetDevicePort(DevicePort.ConnectionType connection, string address)
        {
            DevicePort device_port;
            switch (connection)
            {
                case DevicePort.ConnectionType.IP:
                    // Any exception from the DeviceIPv4Port constructor sends the same address to
                    // DeviceIPPort instead.
                    try
                    {
                        device_port = new DeviceIPv4Port(address);
                    }
                    catch
                    {
                        device_port = new DeviceIPPort(address);
                    }
                    break;
                case DevicePort.ConnectionType.Serial:
                    device_port = new DeviceSerialPort(address);
                    break;
                // Connection types other than IP and Serial throw.
                default:
                    throw new System.NotImplementedException();
            }

            return device_port;
        }
    }
}
