/*
 * Represents an IP port whose constructor always throws after the base constructor runs, so no
 * instance is ever created.
 */
using System;

namespace TView
{
    class DeviceIPv6Port: DevicePort
    {
        private string _address;

        public DeviceIPv6Port(string address)
            : base(ConnectionType.IP, address)
        {
            throw new NotImplementedException("IPv6 not yet supported.");
        }
    }
}
