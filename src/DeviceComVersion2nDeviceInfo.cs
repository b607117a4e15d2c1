using System;

namespace TView
{
    // DeviceComVersion2n specific implementation of DeviceInfo
    public class DeviceComVersion2nDeviceInfo : DeviceComVersion2nInfo      // Must derive from DeviceComVersion2nInfo so that it gets "downloaded" before any other derived info
    {
        /// <summary>
        /// Retry count handed in by the caller; -1 is the constructor default and is passed back
        /// unchanged through the Retries override.
        /// </summary>
        private Int32 _retries;

        public DeviceComVersion2nDeviceInfo(DeviceComVersion2n device, Int32 retries = -1) : base(device) { _retries = retries; }

        // Property superseding base class
        public override Int32 Retries { get { return _retries; } }

        // Superseded methods
        public override DeviceDownloadInfo Download(TViewStream stream, Cache<System.Type, DeviceDownloadInfo> cache)
        {
            DeviceType info_DeviceType = DeviceType.Unknown;
            DeviceInfo info = null;

            Stream = stream;

            try
            {
                // See if we have already downloaded this information
                DeviceDownloadInfo cachederror;
                // A cached DeviceInfo ends the call at once, so a later call makes no second "I"
                // exchange with the device; only a fully parsed reply is ever added to the cache.
                if (cache.TryGetValue(typeof(DeviceInfo), out cachederror)) { return (DeviceInfo)cachederror; }

                // Open the stream if it's an IP/Port combo and we're not already connected
                if (stream.GetType() == typeof(TViewIPPortStream)) ((TViewIPPortStream)Stream).OpenSocket();

                // This is how long we'll wait for another line
                Int32 timeout = Properties.Settings.Default.DeviceIPTimeout * 1000;

                // Create a new device parameters class for this data, class will get added to the cache if everything works
                info = new DeviceInfo();

                // Issue the "I" command
                var txbuffer = new Byte[] { (Byte)'I' };
                // Sending starts the exchange; the reply is tokenized into rows that Tokens reads
                // by row index, and the finally block always pairs this with End().
                Start(txbuffer, txbuffer.Length);

                // Wait for the 5 lines we expect
                WaitForLine(4, timeout);    // Note 0-based array index

                // Parse the responses
                int row = 0;
                // Each check sets err up front and clears it only on a full match, so a malformed
                // or missing line records its message through AddError instead of throwing at
                // once.
                var err = "Expected line " + row + " to contain \"ThermaViewer <firmware version>\"\n";
                if (Tokens.NumTokens(row) == 2)
                {
                    if (Tokens.GetToken(row, 0).CompareTo("ThermaViewer") == 0)
                    {
                        // Only these two header words are recognised; any other first word leaves
                        // the device type Unknown and keeps the error set.
                        info_DeviceType = DeviceType.TV1;
                        info.FirmwareVersion = Tokens.GetToken(row, 1);
                        err = "";
                    }
                    else if (Tokens.GetToken(row, 0).CompareTo("ThermaViewer2") == 0)
                    {
                        info_DeviceType = DeviceType.TV2a;
                        info.FirmwareVersion = Tokens.GetToken(row, 1);
                        err = "";
                    }
                }
                AddError(err);
                row++;

                err = "Expected line " + row + " to contain \"Serial <serial number>\"\n";
                if (Tokens.NumTokens(row) == 2)
                {
                    if (Tokens.GetToken(row, 0).CompareTo("Serial") == 0)
                    {
                        info.SerialNumber = Tokens.GetToken(row, 1);
                        err = "";
                    }
                }
                AddError(err);
                row++;

                err = "Expected line " + row + " to contain \"<number> ports\"\n";
                if (Tokens.NumTokens(row) == 2)
                {
                    if (Tokens.GetToken(row, 1).CompareTo("ports") == 0)
                    {
                        try {
                            // A non-numeric count throws inside Convert, which the empty catch
                            // swallows, so err stays set and CheckErrors reports it with the other
                            // line errors.
                            info.NumPorts = Convert.ToInt32(Tokens.GetToken(row, 0));
                            err = "";
                        } catch (System.Exception) { }
                    }
                }
                AddError(err);
                row++;

                err = "Expected line " + row + " to contain \"<number> channels\"\n";
                if (Tokens.NumTokens(row) == 2)
                {
                    if (Tokens.GetToken(row, 1).CompareTo("channels") == 0)
                    {
                        try
                        {
                            info.NumChannels = Convert.ToInt32(Tokens.GetToken(row, 0));
                            err = "";
                        }
                        catch (System.Exception) { }
                    }
                }
                AddError(err);
                row++;

                err = "Expected line " + row + " to contain \"<number> bytes memory\"\n";
                if (Tokens.NumTokens(row) == 3)
                {
                    if (Tokens.GetToken(row, 1).CompareTo("bytes") == 0 && Tokens.GetToken(row, 2).CompareTo("memory") == 0)
                    {
                        try
                        {
                            info.MemorySize = Convert.ToInt32(Tokens.GetToken(row, 0));
                            err = "";
                        }
                        catch (System.Exception) { }
                    }
                }
                AddError(err);
                row++;

                // All five lines are read before any error is raised, so one pass reports every
                // bad line; the cache add below is reached only when this does not throw.
                CheckErrors();

                // Passed all the checks, cache it
                info.DeviceType = info_DeviceType;
                // The key is typeof(DeviceInfo), the same key checked at the top, so sensor
                // downloads calling this method reuse the parsed result.
                cache.Add(typeof(DeviceInfo), info);
            }
            catch (System.Exception ee)
            {
                // If it's our own DeviceComParseException then don't bother logging it
                if (ee.GetType() != typeof(DeviceComParseException))
                {
                    // Parse failures are swallowed here and the method returns the half-filled
                    // info uncached; any other exception is logged and rethrown.
                    Debug.log("Unexpected exception caught while downloading from " + Stream.DevicePort.Address + ": " + ee.Message + System.Environment.NewLine + ee.StackTrace);
                    throw;
                }
            }
            finally
            {
                // No exceptions are expected inside this block so if one is thrown, log it and keep going
                // Whatever happens, make sure to close the port
                try { End(); } catch (System.Exception ee) { Debug.log("Unexpected exception caught: " + ee.Message + System.Environment.NewLine + ee.StackTrace); }
                // Only IP streams are closed here, matching the OpenSocket call made only for
                // them.
                try { if (Stream.GetType() == typeof(TViewIPPortStream)) ((TViewIPPortStream)Stream).CloseSocket(); } catch (System.Exception ee) { Debug.log("Unexpected exception caught: " + ee.Message + System.Environment.NewLine + ee.StackTrace); }
            }

            // Return the downloaded data
            return info;
        }
    }
}
