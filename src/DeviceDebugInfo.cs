/*
 * Carries a free-text debug report from a device and a flag telling whether one arrived.
 */
using System;

namespace TView
{
    public class DeviceDebugInfo : DeviceDownloadInfo
    {
        public bool Known;
        public string Info;

        public DeviceDebugInfo()
            : base()
        {
            Known = false;
            Info = null;
        }

        public override string ToString()
        {
            // Null Info prints as empty; bare "\n" breaks become platform newlines.
            return "Known: " + Known.ToString() + Environment.NewLine +
                "Info: " + (Info ?? string.Empty).Replace("\n",Environment.NewLine);
        }
    }
}
