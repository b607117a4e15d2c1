/*
 * Sends the one-byte '?' query to the device and parses its line-by-line reply into a
 * DeviceSensorInfoList, which is added to the shared cache under its own type only when parsing
 * finishes without a thrown error. The port count comes from a nested DeviceComVersion2nDeviceInfo
 * download that runs on the same stream and cache before the query is sent. A single running line
 * index, row, is shared by every section. Each mismatched line adds a message through AddError,
 * and CheckErrors runs once after all ports. If a DeviceComParseException is thrown, it is caught
 * without logging, and the partly filled list is returned uncached.
 */
using System;
using System.Globalization;

namespace TView
{
    // DeviceComVersion2n specific implementation of DeviceSensorInfo
    public class DeviceComVersion2nSensorInfo : DeviceComVersion2nInfo      // Must derive from DeviceComVersion2nInfo so that it gets "downloaded" before any other derived info
    {
        /// <summary>
        /// Only hands the device to the base class, because all parsing happens in Download.
        /// </summary>
        public DeviceComVersion2nSensorInfo(DeviceComVersion2n device) : base(device) { }

        // Superseded methods
        public override DeviceDownloadInfo Download(TViewStream stream, Cache<System.Type, DeviceDownloadInfo> cache)
        {
            // Stays null if a DeviceComParseException is caught before the list is created, and in
            // that case null is returned.
            DeviceSensorInfoList info = null;
            // Holds the device-level reply. Only NumPorts is read from it, to size the list and
            // bound the port loop.
            DeviceInfo devicecachedinfo = null;

            // Set before the try block so the finally block can always reach the stream to end the
            // session and close the socket.
            Stream = stream;

            try
            {
                // See if we have already downloaded this information
                DeviceDownloadInfo cachederror;
                // A cache hit returns at once without sending anything. The finally block still
                // runs End() and the socket close.
                if (cache.TryGetValue(typeof(DeviceSensorInfoList), out cachederror)) { return (DeviceSensorInfoList)cachederror; }

                // Get the device number of ports and channels
                var downloader = new DeviceComVersion2nDeviceInfo(Device, retries: -1);
                // The nested download shares this stream and cache, so a cached DeviceInfo is
                // reused without another 'I' exchange. Its own finally block closes an IP socket,
                // which is why the socket is opened again on the next line.
                devicecachedinfo = (DeviceInfo)downloader.Download(stream, cache);

                // Open the stream if it's an IP/Port combo and we're not already connected
                if (stream.GetType() == typeof(TViewIPPortStream)) ((TViewIPPortStream)Stream).OpenSocket();

                // This is how long we'll wait for another line
                Int32 timeout = Properties.Settings.Default.DeviceIPTimeout * 1000;

                // Issue the "Query ports" command
                var txbuffer = new Byte[] { (Byte)'?', };

                // Create a new sensor info list, class will get added to the cache if everything works
                info = new DeviceSensorInfoList();
                // One slot per port reported by the device. If NumPorts is zero, the loop below
                // never runs and an empty list is cached.
                info.SensorInfo = new DeviceSensorInfo[devicecachedinfo.NumPorts];

                // Starts the '?' exchange. WaitForLine and Tokens then read the reply that
                // follows.
                Start(txbuffer, txbuffer.Length);

                // Index vaiables
                int row = 0;
                int rows = Tokens.NumLines();
                // device_port counts array slots from zero. row is the reply line index and keeps
                // growing across all ports, so each section must consume exactly the lines it
                // expects.
                int device_port = 0;
                // Each pass consumes one port's block. An empty port's block is two lines long,
                // and a filled port's block is much longer.
                while (device_port < devicecachedinfo.NumPorts)
                {
                    // Add a new DeviceSensorInfo class for this port
                    int port = device_port;
                    // numchannels stays 0 if the channels line fails to parse. In that case both
                    // per-channel loops are skipped for this port.
                    int numchannels = 0;
                    info[device_port] = new DeviceSensorInfo();

                    {
                        // The timeout is the DeviceIPTimeout setting multiplied by 1000, so a
                        // setting of 5 gives 5000.
                        WaitForLine(row, timeout);

                        // PortNumber
                        string err = "Expected line " + row + " to contain \"<port number>\" for port " + device_port + "\n";
                        if (Tokens.NumTokens(row) == 1)
                        {
                            // The number read from the device replaces the slot index, but only in
                            // later error messages. A non-numeric token makes Convert throw a
                            // FormatException, which the outer catch logs and rethrows.
                            port = System.Convert.ToInt32(Tokens.GetToken(row, 0));
                            err = "";
                        }
                        AddError(err);
                        row++;
                    }

                    // Model ("Model <string> ...", "No data")
                    {
                        // Wait for the next line
                        WaitForLine(row, timeout);

                        string err = "Expected line " + row + " to contain \"No data\" or \"Model <string>\" for port " + port + "\n";
                        // Needs at least two tokens, because both "No data" and "Model" followed
                        // by one or more words have at least two.
                        if (Tokens.NumTokens(row) >= 2)
                        {
                            // For a port with no sensor attached, the port number and "No data"
                            // are its whole block.
                            if ((Tokens.GetToken(row, 0).CompareTo("No") == 0) && (Tokens.GetToken(row, 1).CompareTo("data") == 0))
                            {
                                info[device_port].Model = "";
                                // Skips every later section, including the AddError below and the
                                // row++ at the end of the port block, so row and device_port are
                                // both advanced here.
                                row++; // Go straight to the next port
                                device_port++;
                                continue;
                            }
                            else if (Tokens.GetToken(row, 0).CompareTo("Model") == 0)
                            {
                                info[device_port].Model = "";
                                // Each token is prefixed with a space, so "Model TH 200" stores "
                                // TH 200", with a leading space.
                                for (int i = 1; i < Tokens.NumTokens(row); i++) info[device_port].Model += " " + Tokens.GetToken(row, i);
                                err = "";
                            }
                        }
                        AddError(err);
                        row++;
                    }

                    // Serial number
                    {
                        // Wait for the next line
                        WaitForLine(row, timeout);

                        string err = "Expected line " + row + " to contain \"Model <string>\" for port " + port + "\n";
                        // Only a two-token line starting with "Serial" sets SerialNumber. Anything
                        // else leaves err set.
                        if (Tokens.NumTokens(row) == 2)
                        {
                            if (Tokens.GetToken(row, 0).CompareTo("Serial") == 0) { info[device_port].SerialNumber = Tokens.GetToken(row, 1); err = ""; }
                        }
                        AddError(err);
                        row++;

                        // Number of channels
                        WaitForLine(row, timeout);
                        err = "Expected line " + row + " to contain \"<num> channels\" for port " + port + "\n";
                        if (Tokens.NumTokens(row) == 2)
                        {
                            // Reads the leading count from a line such as "2 channels". That count
                            // sets how many times both per-channel loops below run.
                            if (Tokens.GetToken(row, 1).CompareTo("channels") == 0) { numchannels = Convert.ToInt32(Tokens.GetToken(row, 0)); err = ""; }
                        }
                        AddError(err);
                        row++;

                        // Calibration date and time
                        WaitForLine(row, timeout);
                        err = "Expected line " + row + " to contain \"Calibrated MM/DD/YY HH:MM:SS\" for port " + port + "\n";
                        // Expects three tokens, for example "Calibrated 03/15/21 10:20:30".
                        if (Tokens.NumTokens(row) == 3)
                        {
                            if (Tokens.GetToken(row, 0).CompareTo("Calibrated") == 0)
                            {
                                // The date is month/day/two-digit-year, so the example splits into
                                // {"03","15","21"} and becomes 2021-03-15 10:20:30.
                                String[] date = Tokens.GetToken(row, 1).Split('/');
                                String[] time = Tokens.GetToken(row, 2).Split(':');

                                // The calibration year gets +2000 when the date is built, like
                                // the last and first dates below.
                                if (date.GetLength(0) == 3 && time.GetLength(0) == 3)
                                {
                                    int calibrated_year = Convert.ToInt32(date[2]);
                                    int calibrated_month = Convert.ToInt32(date[0]);
                                    int calibrated_day = Convert.ToInt32(date[1]);
                                    int calibrated_hour = Convert.ToInt32(time[0]);
                                    int calibrated_minute = Convert.ToInt32(time[1]);
                                    int calibrated_second = Convert.ToInt32(time[2]);

                                    // All six fields being zero, as in "00/00/00 00:00:00", means
                                    // no calibration is recorded, and CalibrationNone() is called
                                    // instead of building a date.
                                    if (calibrated_year > 0 || calibrated_month > 0 || calibrated_day > 0 ||
                                        calibrated_hour > 0 || calibrated_minute > 0 || calibrated_second > 0)
                                    {
                                        try
                                        {
                                            info[device_port].Calibrated = new DateTime(calibrated_year + 2000, calibrated_month, calibrated_day,
                                                                                        calibrated_hour, calibrated_minute, calibrated_second);
                                        }
                                        catch
                                        {
                                            // Out-of-range fields, such as month 13, make the
                                            // DateTime constructor throw. When that happens,
                                            // 1111-01-01 01:01:01 is stored instead.
                                            info[device_port].Calibrated = new DateTime(1111, 1, 1, 1, 1, 1);
                                        }
                                    }
                                    else info[device_port].CalibrationNone();
                                    err = "";
                                }
                            }
                        }
                        // row still points at the calibration line. From here on, every section
                        // advances row before waiting, so row always indexes the last line
                        // consumed.
                        AddError(err);

                        // Calibration points of each channel
                        for (int channel = 0; channel < numchannels; channel++)
                        {
                            // Each channel block is one "<n> points" line plus two lines per
                            // point. With 2 channels of 3 points each, that is 2 × (1 + 3 × 2) =
                            // 14 lines.
                            int numpoints = 0;
                            var devicechannelinfo = new DeviceSensorChannelInfo();

                            // Number of calibration points
                            row++;
                            WaitForLine(row, timeout);
                            err = "Expected line " + row + " to contain \"<num> points\" for port " + port + " channel " + channel + "\n";
                            if (Tokens.NumTokens(row) == 2)
                            {
                                if (Tokens.GetToken(row, 1).CompareTo("points") == 0) { numpoints = Convert.ToInt32(Tokens.GetToken(row, 0)); err = ""; }
                            }
                            AddError(err);

                            // Set for every channel whatever the reply says, since the device
                            // sends no flag for it.
                            devicechannelinfo.CalibrationKnown = true;  // Default (does not flag from device yet, but fill in when device makes it available)
                            // A count of zero, or a count that failed to parse, leaves
                            // CalibrationPoints empty, and no further lines are read for this
                            // channel.
                            for (int point = 0; point < numpoints; point++)
                            {
                                var point_info = new DeviceSensorCalibrationPoint();

                                // Measured Values
                                row++;
                                WaitForLine(row, timeout);
                                err = "Expected line " + row + " to contain \"Measured <float>\" for port " + port + " channel " + channel + " point " + point + "\n";
                                if (Tokens.NumTokens(row) == 2)
                                {
                                    // The invariant culture makes "." the decimal separator
                                    // whatever the PC's locale is, so "23.5" parses the same
                                    // everywhere.
                                    if (Tokens.GetToken(row, 0).CompareTo("Measured") == 0) { point_info.Measured = Convert.ToDouble(Tokens.GetToken(row, 1), CultureInfo.InvariantCulture); err = ""; }
                                }
                                AddError(err);

                                // Expected represents the actual measurement (what the calibrated instrument should read)
                                row++;
                                WaitForLine(row, timeout);
                                err = "Expected line " + row + " to contain \"Actual <float>\" for port " + port + " channel " + channel + " point " + point + "\n";
                                if (Tokens.NumTokens(row) == 2)
                                {
                                    if (Tokens.GetToken(row, 0).CompareTo("Actual") == 0) { point_info.Actual = Convert.ToDouble(Tokens.GetToken(row, 1), CultureInfo.InvariantCulture); err = ""; }
                                }
                                AddError(err);

                                // Each point is appended only after both of its lines have been
                                // read, even if one of them failed to parse.
                                devicechannelinfo.CalibrationPoints.Add(point_info);
                            }
                            // Channels are appended in reply order. The second channel loop then
                            // reaches them by the 0-based index parsed from "<num><type>".
                            info[device_port].Channels.Add(devicechannelinfo);
                        }

                        // Sample period
                        row++;
                        WaitForLine(row, timeout);
                        err = "Expected line " + row + " to contain \"Sampled every <num> seconds\" for port " + port + "\n";
                        if (Tokens.NumTokens(row) == 4)
                        {
                            // For "Sampled every 60 seconds", the fourth token is checked and the
                            // third becomes SamplePeriod 60.
                            if (Tokens.GetToken(row, 0).CompareTo("Sampled") == 0 && Tokens.GetToken(row, 1).CompareTo("every") == 0 && Tokens.GetToken(row, 3).CompareTo("seconds") == 0)
                            { info[device_port].SamplePeriod = Convert.ToInt32(Tokens.GetToken(row, 2)); err = ""; }
                        }
                        AddError(err);

                        // Store period
                        row++;
                        WaitForLine(row, timeout);
                        err = "Expected line " + row + " to contain \"Stored every <num> seconds\" for port " + port + "\n";
                        if (Tokens.NumTokens(row) == 4)
                        {
                            // Same four-token layout as the sample line. The number is stored as
                            // StorePeriod.
                            if (Tokens.GetToken(row, 0).CompareTo("Stored") == 0 && Tokens.GetToken(row, 1).CompareTo("every") == 0 && Tokens.GetToken(row, 3).CompareTo("seconds") == 0)
                            { info[device_port].StorePeriod = Convert.ToInt32(Tokens.GetToken(row, 2)); err = ""; }
                        }
                        AddError(err);

                        // Datestamp
                        row++;
                        WaitForLine(row, timeout);
                        err = "Expected line " + row + " to contain \"MM/DD/YY\" for port " + port + "\n";
                        // The last timestamp spans two lines: a single date token followed by a
                        // single time token.
                        if (Tokens.NumTokens(row) == 1)
                        {
                            String[] date = Tokens.GetToken(row, 0).Split('/');
                            if (date.GetLength(0) == 3)
                            {
                                // A two-digit year gets 2000 added, so "12/31/22" gives year 2022,
                                // month 12, day 31.
                                int last_year = Convert.ToInt32(date[2]) + 2000;
                                int last_month = Convert.ToInt32(date[0]);
                                int last_day = Convert.ToInt32(date[1]);

                                // Timestamp
                                row++;
                                // The time line is read only when the date line split into three
                                // parts. Otherwise row stays on the date line.
                                WaitForLine(row, timeout);
                                err = "Expected line " + row + " to contain \"HH:MM:SS\" for port " + port + "\n";
                                if (Tokens.NumTokens(row) == 1)
                                {
                                    String[] time = Tokens.GetToken(row, 0).Split(':');
                                    if (time.GetLength(0) == 3)
                                    {
                                        int last_hour = Convert.ToInt32(time[0]);
                                        int last_minute = Convert.ToInt32(time[1]);
                                        int last_second = Convert.ToInt32(time[2]);
                                        try
                                        {
                                            info[device_port].LastTime = new DateTime(last_year, last_month, last_day,
                                                                                      last_hour, last_minute, last_second);
                                        }
                                        catch
                                        {
                                            // An impossible date or time makes the constructor
                                            // throw, and LastTime is then set to 1111-01-01
                                            // 01:01:01.
                                            info[device_port].LastTime = new DateTime(1111, 1, 1, 1, 1, 1);
                                        }
                                        err = "";
                                    }
                                }
                                // Reports the time-line result. Clearing err afterwards means the
                                // outer AddError gets an empty string instead of the same message
                                // a second time.
                                AddError(err);
                                err = "";
                            }
                        }
                        AddError(err);

                        // Datestamp
                        row++;
                        WaitForLine(row, timeout);
                        err = "Expected line " + row + " to contain \"MM/DD/YY\" for port " + port + "\n";
                        // Same two-line date-then-time layout as above, but this pair fills
                        // StartTime.
                        if (Tokens.NumTokens(row) == 1)
                        {
                            String[] date = Tokens.GetToken(row, 0).Split('/');
                            if (date.GetLength(0) == 3)
                            {
                                // Uses the same month/day/year order and +2000 rule as the
                                // previous date.
                                int first_year = Convert.ToInt32(date[2]) + 2000;
                                int first_month = Convert.ToInt32(date[0]);
                                int first_day = Convert.ToInt32(date[1]);

                                // Timestamp
                                row++;
                                WaitForLine(row, timeout);
                                err = "Expected line " + row + " to contain \"HH:MM:SS\" for port " + port + "\n";
                                if (Tokens.NumTokens(row) == 1)
                                {
                                    String[] time = Tokens.GetToken(row, 0).Split(':');
                                    if (time.GetLength(0) == 3)
                                    {
                                        int first_hour = Convert.ToInt32(time[0]);
                                        int first_minute = Convert.ToInt32(time[1]);
                                        int first_second = Convert.ToInt32(time[2]);
                                        try
                                        {
                                            info[device_port].StartTime = new DateTime(first_year, first_month, first_day,
                                                                                       first_hour, first_minute, first_second);
                                        }
                                        catch
                                        {
                                            // Same fallback value as for LastTime when the date or
                                            // time fields are out of range.
                                            info[device_port].StartTime = new DateTime(1111, 1, 1, 1, 1, 1);
                                        }
                                        err = "";
                                    }
                                }
                                AddError(err);
                                // Cleared for the same reason as after the last-time pair: any
                                // time-line error was already reported just above.
                                err = "";
                            }
                        }
                        AddError(err);

                        // A second pass over the same channel count. Each pass reads six lines
                        // that describe one channel's type, size, code range, units and filter.
                        for (int device_channel = 0; device_channel < numchannels; device_channel++)
                        {
                            // If the type token fails to parse, this stays 0, and the lines after
                            // it in this pass write into Channels[0].
                            int port_channel = 0;
                            row++;

                            // Number of  <type> channel (<num><type>)
                            WaitForLine(row, timeout);
                            err = "Expected line " + row + " to contain \"<num><type>\" for port " + port + " channel " + device_channel + "\n";
                            if (Tokens.NumTokens(row) == 1)
                            {
                                String ch = Tokens.GetToken(row, 0);
                                int i;
                                // Builds the number from leading digits. For "12T", the value goes
                                // 1, then 12, and i stops at the 'T'.
                                for (i = 0; i < ch.Length; i++)
                                {
                                    if (!Char.IsDigit(ch[i])) break;              // Found the first non-digit character, done with the number
                                    // Convert.ToInt32 on a char gives its character code, so
                                    // subtracting the code of '0' gives the digit's value.
                                    port_channel *= 10; port_channel += System.Convert.ToInt32(ch[i]) - System.Convert.ToInt32('0');
                                }
                                // Substring(i) returns an empty string, not null, when the token
                                // is all digits, so an all-digit token fails the check below.
                                var ch_str = ch.Substring(i);
                                // Requires both a type suffix and a channel number of at least 1,
                                // because the number is 1-based.
                                if (ch_str != null && ch_str.CompareTo("") != 0 && port_channel > 0)
                                {
                                    // "2H" gives index 1 and humidity. "1T" gives index 0 and
                                    // temperature. Any other suffix, such as "3X", is marked
                                    // unknown.
                                    port_channel--;     // From 1-N to 0-(N-1)
                                    if (ch_str.CompareTo("T") == 0) info[device_port].Channels[port_channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
                                    else if (ch_str.CompareTo("H") == 0) info[device_port].Channels[port_channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;
                                    else info[device_port].Channels[port_channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
                                    err = "";
                                }
                            }
                            AddError(err);

                            // Channel size and sign ("<bits> bits [un]signed")
                            row++;
                            WaitForLine(row, timeout);
                            err = "Expected line " + row + " to contain \"<num> bits [un]signed\" for port " + port + " channel " + device_channel + "\n";
                            if (Tokens.NumTokens(row) == 3)
                            {
                                if (Tokens.GetToken(row, 1).CompareTo("bits") == 0 &&
                                    (Tokens.GetToken(row, 2).CompareTo("signed") == 0 || Tokens.GetToken(row, 2).CompareTo("unsigned") == 0))
                                {
                                    // Bits and Signed must be set before the code lines that
                                    // follow, because sign extension there reads both values.
                                    info[device_port].Channels[port_channel].Bits = System.Convert.ToInt32(Tokens.GetToken(row, 0));
                                    if (Tokens.GetToken(row, 2).CompareTo("signed") == 0) info[device_port].Channels[port_channel].Signed = true;
                                    else info[device_port].Channels[port_channel].Signed = false;
                                    err = "";
                                }
                            }
                            AddError(err);

                            // Maximum code and measurement ("<hex> <float>")
                            row++;
                            WaitForLine(row, timeout);
                            err = "Expected line " + row + " to contain \"<hex> <float>\" for port " + port + " channel " + device_channel + "\n";
                            if (Tokens.NumTokens(row) == 2)
                            {
                                // The code is hex. For a signed channel with its top bit set,
                                // 2^Bits is subtracted. With 16 bits, "FFFF" gives 65535 − 65536 =
                                // −1, and "8000" gives −32768.
                                info[device_port].Channels[port_channel].MaxCode = System.Convert.ToInt32(Tokens.GetToken(row, 0), 16);
                                if (info[device_port].Channels[port_channel].Signed && (info[device_port].Channels[port_channel].MaxCode & (1 << (info[device_port].Channels[port_channel].Bits - 1))) != 0)
                                    info[device_port].Channels[port_channel].MaxCode = -(1 << info[device_port].Channels[port_channel].Bits) + info[device_port].Channels[port_channel].MaxCode;
                                // The measurement paired with the maximum code is parsed with the
                                // invariant culture.
                                info[device_port].Channels[port_channel].MaxMeasurement = System.Convert.ToDouble(Tokens.GetToken(row, 1), CultureInfo.InvariantCulture);
                                err = "";
                            }
                            AddError(err);

                            // Minimum code and measurement ("<hex> <float>")
                            row++;
                            WaitForLine(row, timeout);
                            err = "Expected line " + row + " to contain \"<hex> <float>\" for port " + port + " channel " + device_channel + "\n";
                            if (Tokens.NumTokens(row) == 2)
                            {
                                // Sign-extended the same way as MaxCode. For example, a signed
                                // 12-bit "800" gives 2048 − 4096 = −2048.
                                info[device_port].Channels[port_channel].MinCode = System.Convert.ToInt32(Tokens.GetToken(row, 0), 16);
                                if (info[device_port].Channels[port_channel].Signed && (info[device_port].Channels[port_channel].MinCode & (1 << (info[device_port].Channels[port_channel].Bits - 1))) != 0)
                                    info[device_port].Channels[port_channel].MinCode = -(1 << info[device_port].Channels[port_channel].Bits) + info[device_port].Channels[port_channel].MinCode;
                                info[device_port].Channels[port_channel].MinMeasurement = System.Convert.ToDouble(Tokens.GetToken(row, 1), CultureInfo.InvariantCulture);
                                err = "";
                            }
                            AddError(err);

                            // Measurement units ("<char> ...")
                            row++;
                            WaitForLine(row, timeout);
                            err = "Expected line " + row + " to contain \"<units>\" for port " + port + " channel " + device_channel + "\n";
                            // Any single token is accepted as the units text. There is no check
                            // against a list of known units.
                            if (Tokens.NumTokens(row) == 1) { info[device_port].Channels[port_channel].Units = Tokens.GetToken(row, 0); err = ""; }
                            AddError(err);

                            // Filtering method ("IIR...")
                            row++;
                            WaitForLine(row, timeout);
                            err = "Expected line " + row + " to contain \"IIR filter <num>% last output\" for port " + port + " channel " + device_channel + "\n";
                            // Expects exactly five tokens, for example "IIR filter 50% last
                            // output".
                            if (Tokens.NumTokens(row) == 5)
                            {
                                if (Tokens.GetToken(row, 0).CompareTo("IIR") == 0 && Tokens.GetToken(row, 1).CompareTo("filter") == 0 &&
                                    Tokens.GetToken(row, 3).CompareTo("last") == 0 && Tokens.GetToken(row, 4).CompareTo("output") == 0)
                                {
                                    // The stored text is rebuilt from fixed words around the third
                                    // token, which is kept exactly as received.
                                    info[device_port].Channels[port_channel].Filter = "IIR filter " + Tokens.GetToken(row, 2) + " last output"; err = "";
                                }
                            }
                            AddError(err);
                        }
                        // row points at the last line this port consumed, so this moves it to the
                        // next port's port-number line.
                        row++;
                    }
                    device_port++;      // Get next port
                }
                // Runs only after every port has been parsed. The cache entry is added only if
                // this call returns normally.
                CheckErrors();

                // Passed all the checks, cache it
                cache.Add(typeof(DeviceSensorInfoList), info);
            }
            catch (System.Exception ee)
            {
                // If it's our own DeviceComParseException then don't bother logging it
                if (ee.GetType() != typeof(DeviceComParseException))
                {
                    // Exceptions other than DeviceComParseException, such as Convert's
                    // FormatException, are logged with their stack trace and rethrown to the
                    // caller.
                    Debug.log("Unexpected exception caught: " + ee.Message + System.Environment.NewLine + ee.StackTrace);
                    throw;
                }
            }
            finally
            {
                // No exceptions are expected inside this block so if one is thrown, log it and keep going
                // Whatever happens, make sure to close the port
                try { End(); } catch (System.Exception ee) { Debug.log("Unexpected exception caught: " + ee.Message + System.Environment.NewLine + ee.StackTrace); }
                // GetType() is compared with exact equality, so only a TViewIPPortStream itself
                // has its socket closed here, and derived stream types are not matched.
                try { if (Stream.GetType() == typeof(TViewIPPortStream)) ((TViewIPPortStream)Stream).CloseSocket(); } catch (System.Exception ee) { Debug.log("Unexpected exception caught: " + ee.Message + System.Environment.NewLine + ee.StackTrace); }
            }

            // Return the downloaded data
            return info;
        }
    }
}
