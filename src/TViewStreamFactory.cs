namespace TView
{
    /// <summary>
    /// Builds the stream for a device port by its connection type. The stream is not opened here.
    /// </summary>
    public class TViewStreamFactory
    {
        private TViewStreamFactory()
        {
        }

        /// <summary>
        /// Serial ports get a TViewComPortStream, IP ports a client-mode TViewIPPortStream whose
        /// commands open their own sockets. Any other connection type throws.
        /// </summary>
        public static TViewStream GetTViewStream(DevicePort device_port)
        {
            switch (device_port.Connection)
            {
                case DevicePort.ConnectionType.Serial:
                    return new TViewComPortStream(device_port);
                case DevicePort.ConnectionType.IP:
                    return new TViewIPPortStream(device_port, null);
                default:
                    throw new System.NotImplementedException();
            }
        }
    }
}
