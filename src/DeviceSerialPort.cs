/*
 * Converts between serial port addresses of the form COMn and port numbers, and wraps a serial
 * address as a DevicePort whose number is parsed once at construction, so an address that does not
 * parse makes the constructor throw.
 */
using System;

namespace TView
{
    public class DeviceSerialPort : DevicePort
    {
        public static DeviceSerialPort FirstSerialPort
        {
            get
            {
                return new DeviceSerialPort ("COM1");
            }
        }

        /// <summary>
        /// FirstSerialPort and LastSerialPort give the same bounds, 1 and 255, that NumberToAddress
        /// accepts, and each read builds a new port object.
        /// </summary>
        public static DeviceSerialPort LastSerialPort
        {
            get
            {
                return new DeviceSerialPort ("COM255");
            }
        }

        private int _which;

        #region static methods
        /// <summary>
        /// Only the prefix and the integer after it are checked here, and no range is applied. A
        /// string shorter than three characters makes Substring throw, and "COM 7" parses as 7
        /// because TryParse accepts leading white space.
        /// </summary>
        public static int AddressToNumber (string address)
        {
            int val;

            // sanity-check address string
            if (address.ToUpper ().Substring (0, 3) != "COM")
                throw new Exception ("Invalid com port address string " + address);

            // extract port number string from address
            if (!Int32.TryParse (address.Substring (3), out val))
                throw new Exception ("Invalid com port address string " + address);

            return val;
        }

        public static string NumberToAddress (int number)
        {
            if (number > 0 && number < 256)
                return "COM" + number.ToString ();
            else
                throw new Exception ("Invalid com port number " + number.ToString ());

        }

        public DeviceSerialPort (string address)
            : base (DevicePort.ConnectionType.Serial, address)
        {
            _which = AddressToNumber (address);
        }
        #endregion
    }
}
