/*
 * Fetches free-form debug text by sending the one-byte 'D' command, collecting the reply until the
 * timeout, and storing every received line in a DeviceDebugInfo. Unlike the other downloads, it
 * needs no device information first and does no parsing.
 */
using System;

namespace TView
{
    /// <summary>
    /// Downloads debug information from the device
    /// </summary>
    public class DeviceComVersion2nDebugInfo : DeviceComVersion2nInfo
    {
        //! Construct the object
        public DeviceComVersion2nDebugInfo(DeviceComVersion2n device)
            : base(device)
        {
        }

        //! Download the debug information from the device
        override public DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            DeviceDebugInfo d = null;

            Stream = stream;

            try
            {
                if (stream.GetType() == typeof(TViewIPPortStream))
                    ((TViewIPPortStream)Stream).OpenSocket();

                int timeout = (int)(Properties.Settings.Default.DeviceIPTimeout * 1000);

                d = new DeviceDebugInfo();

                // At this point we know the device is compatible
                byte[] bytes = new byte[1];
                bytes[0] = Convert.ToByte('D');

                Start(bytes, (int)1);

                WaitForTimeout(timeout);

                d.Info = "";
                for (int i = 0; i < Tokens.NumLines() - 0; ++i)
                {
                    // Each line is followed by "\n", including the last, so the lines are stored
                    // exactly as received, one per line.
                    d.Info = d.Info + Tokens.GetLine(i) + "\n";
                }

                // Any received line, even an empty one, leaves Info non-empty, so Known is false
                // only when no lines arrived.
                if (d.Info.CompareTo("") != 0)
                    d.Known = true;
            }
            catch (Exception ex)
            {
                // A DeviceComParseException leaves d as it stands, without Known set. Other
                // exceptions are logged and rethrown after the finally block ends the exchange.
                if (ex.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    throw;
                }
            }
            finally
            {
                try
                {
                    End();
                }
                catch (Exception ex)
                {
                    Debug.log("Unexpected exception caught: " + ex.Message + Environment.NewLine + ex.StackTrace);
                }
                try
                {
                    if (Stream.GetType() == typeof(TViewIPPortStream))
                        ((TViewIPPortStream)Stream).CloseSocket();
                }
                catch (Exception ex)
                {
                    Debug.log("Unexpected exception caught: " + ex.Message + Environment.NewLine + ex.StackTrace);
                }
            }

            return d;
        }
    }
}
