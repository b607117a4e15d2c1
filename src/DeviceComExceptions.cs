/*
 * Defines two exception types that carry only a message, one for device communication timeouts and
 * one for parse failures.
 */
using System;

namespace TView
{
    public class DeviceComTimeoutException : Exception
    {
        public DeviceComTimeoutException(string message) : base(message) { }
    }

    public class DeviceComParseException : Exception
    {
        public DeviceComParseException(string message) : base(message) { }
    }
}
