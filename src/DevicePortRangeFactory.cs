/*
 * Builds a concrete port range from a generic one according to its connection type. IP ranges use
 * only the start address, serial ranges use the start and end addresses, and any other connection
 * type throws NotImplementedException.
 */
namespace TView
{
    public class DevicePortRangeFactory
    {
        /// <summary>
        /// The private constructor leaves the static method as the only way in.
        /// </summary>
        private DevicePortRangeFactory() { }
        static public DevicePortRange GetDevicePortRange(DevicePortRange device_port_range)
        {
            switch (device_port_range.Connection)
            {
                case DevicePort.ConnectionType.IP:
                    return new DeviceIPPortRange(device_port_range.StartAddress);
                case DevicePort.ConnectionType.Serial:
                    return new DeviceSerialPortRange(device_port_range.StartAddress,
                                                     device_port_range.EndAddress);
                default:
                    throw new System.NotImplementedException();
            }
        }
    }
}
