/*
 * Stores identifying strings for a USB device and derives a port name from the caption's
 * parenthesized text.
 */
using System;

namespace TView
{
    public class USBDeviceInfo
    {
        public string deviceID { get; private set; }
        public string PNPDeviceID { get; private set; }
        public string description { get; private set; }
        public string caption { get; private set; }
        public string portName { get; private set; }


        public USBDeviceInfo(string deviceID, string PNPDeviceID, string description, string caption)
        {
            this.deviceID = deviceID;
            this.PNPDeviceID = PNPDeviceID;
            this.description = description;
            this.caption = caption;
            if (null != caption)
            {
                // Copies the characters between the first '(' and the first ')'. For example,
                // "Serial (COM3)" gives "COM3". Without a ')', the loop never runs and portName
                // stays null.
                for (int i = caption.IndexOf('(') + 1; i < caption.IndexOf(')'); i++)
                    portName += caption[i];
            }
        }
    }
}
