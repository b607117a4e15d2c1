// Stand-in for HIDWrapper, the device maker's HID library, which cannot be had here.
// It counts the HID devices with a vendor and product id as Linux lists them in
// /sys/bus/hid/devices (names such as 0003:04D8:003C.0001); elsewhere it finds none.
using System;
using System.Globalization;
using System.IO;

namespace HIDWrapper
{
    public static class HIDSearch
    {
        public static int FindDevice(int vendor_id, int product_id)
        {
            const string devices = "/sys/bus/hid/devices";
            if (!Directory.Exists(devices))
                return 0;
            int count = 0;
            foreach (string path in Directory.GetDirectories(devices))
            {
                string[] parts = Path.GetFileName(path).Split(':', '.');
                int vendor, product;
                if (parts.Length == 4 &&
                    int.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vendor) &&
                    int.TryParse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out product) &&
                    vendor == vendor_id && product == product_id)
                    count++;
            }
            return count;
        }
    }
}
