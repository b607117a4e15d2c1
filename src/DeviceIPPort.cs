namespace TView
{
    /// <summary>
    /// A device port on an IP connection, named by its address text.
    /// </summary>
    public class DeviceIPPort : DevicePort
    {
        public DeviceIPPort(string address)
            : base(DevicePort.ConnectionType.IP, address)
        {
        }
    }
}
