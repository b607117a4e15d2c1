/*
 * Downloads the sensor description for each port by sending the single-byte '?' command and
 * parsing a fixed sequence of reply lines, or returns the cached list when one exists. The port
 * count comes from a device info download through the same cache. For each port the reply gives a
 * port number, a model or "No data", a serial, a channel count and a calibration date, then
 * calibration points per channel, sample and store periods, last and start times, and finally
 * per-channel type, bit width, code ranges, units and filter. currentLine is the cursor advanced
 * through this sequence. The list is cached only after CheckErrors returns.
 */
using System;
using System.Globalization;

namespace TView
{
    public class DeviceComVersion2SensorInfo : DeviceComVersion2Info
    {
        public DeviceComVersion2SensorInfo(DeviceComVersion2 device)
            : base(device)
        {
        }

        public override DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            // Returned as null if a DeviceComParseException is swallowed before the list is
            // created, and returned partly filled if one is swallowed later; in neither case is it
            // added to the cache.
            DeviceSensorInfoList sensorList = null;
            DeviceInfo deviceInfo = null;
            Stream = stream;
            try
            {
                DeviceDownloadInfo cached;
                // A cache hit returns the earlier list directly. The finally block still runs on
                // this return, so End is called even though Start was not.
                if (cache.TryGetValue(typeof(DeviceSensorInfoList), out cached))
                    return (DeviceSensorInfoList)cached;
                // This value is the timeout passed to every WaitForLine in this method.
                int iTimeout = 5000;
                byte[] deviceCommand = { System.Convert.ToByte('?') };

                DeviceComVersion2DeviceInfo deviceInfoComm = new DeviceComVersion2DeviceInfo(Device);
                // Downloading the device info first gives NumPorts, which sizes the array and
                // bounds the port loop.
                deviceInfo = (DeviceInfo)deviceInfoComm.Download(stream, cache);
                sensorList = new DeviceSensorInfoList();
                // Each slot is filled with a fresh DeviceSensorInfo when the loop reaches its
                // port.
                sensorList.SensorInfo = new DeviceSensorInfo[deviceInfo.NumPorts];
                Start(deviceCommand, 1);

                int currentLine = 0;
                int numLines = Tokens.NumLines();
                string error = "";
                for (int portIndex = 0; portIndex < deviceInfo.NumPorts; portIndex++)
                {
                    // port starts as the 0-based index and is replaced by the number read from the
                    // reply; it is used only in error messages.
                    int port = portIndex;
                    int numChannels = 0;

                    sensorList[portIndex] = new DeviceSensorInfo();
                    WaitForLine(currentLine, iTimeout);
                    error = "Expected line " + currentLine.ToString() + " to contain \"<port number>\" for port " + portIndex.ToString() + "\n";
                    if (Tokens.NumTokens(currentLine) == 1)
                    {
                        // Any line with a single token is taken as the port number; the number is
                        // not compared with portIndex before the message is cleared.
                        port = System.Convert.ToInt32(Tokens.GetToken(currentLine, 0));
                        error = "";
                    }
                    AddError(error);
                    currentLine++;

                    WaitForLine(currentLine, iTimeout);
                    error = "Expected line " + currentLine.ToString() + " to contain \"No data\" or \"Model <string>\" for port " + port.ToString() + "\n";
                    if (Tokens.NumTokens(currentLine) >= 2)
                    {
                        // A port with "No data" keeps an empty Model and no channels. currentLine
                        // moves past that one line, and continue skips the rest of the port's
                        // fields as well as the increment at the end of the loop.
                        if ((Tokens.GetToken(currentLine, 0)).CompareTo("No") == 0 &&
                            (Tokens.GetToken(currentLine, 1)).CompareTo("data") == 0)
                        {
                            sensorList[portIndex].Model = "";
                            currentLine++;
                            continue;
                        }
                        else if ((Tokens.GetToken(currentLine, 0)).CompareTo("Model") == 0)
                        {
                            // The model is rebuilt from every token after "Model", each with a
                            // leading space, so "Model TH 20" is stored as " TH 20".
                            sensorList[portIndex].Model = "";
                            for (int modelTokenIndex = 1; modelTokenIndex < Tokens.NumTokens(currentLine); modelTokenIndex++) 
                                sensorList[portIndex].Model += " " + Tokens.GetToken(currentLine, modelTokenIndex);
                            error = "";
                        }
                    }
                    AddError(error);
                    currentLine++;

                    WaitForLine(currentLine, iTimeout);
                    error = "Expected line " + currentLine.ToString() + " to contain \"Model <string>\" for port " + port.ToString() + "\n";
                    // Expects exactly two tokens, "Serial" and the serial number, which is stored
                    // as text.
                    if (Tokens.NumTokens(currentLine) == 2)
                    {
                        if ((Tokens.GetToken(currentLine, 0)).CompareTo("Serial") == 0)
                        {
                            sensorList[portIndex].SerialNumber = Tokens.GetToken(currentLine, 1);
                            error = "";
                        }
                    }
                    AddError(error);
                    currentLine++;

                    WaitForLine(currentLine, iTimeout);
                    error = "Expected line " + currentLine.ToString() + " to contain \"<num> channels\" for port " + port.ToString() + "\n";
                    if (Tokens.NumTokens(currentLine) == 2)
                    {
                        // For example, "2 channels" sets numChannels to 2.
                        if ((Tokens.GetToken(currentLine, 1)).CompareTo("channels") == 0)
                        {
                            // numChannels drives both channel loops below; it stays 0 if this line
                            // does not match, and then no channels are read.
                            numChannels = System.Convert.ToInt32(Tokens.GetToken(currentLine, 0));
                            error = "";
                        }
                    }
                    AddError(error);
                    currentLine++;

                    WaitForLine(currentLine, iTimeout);
                    error = "Expected line " + currentLine.ToString() + " to contain \"Calibrated MM/DD/YY HH:MM:SS\" for port " + port.ToString() + "\n";
                    if (Tokens.NumTokens(currentLine) == 3)
                    {
                        if ((Tokens.GetToken(currentLine, 0)).CompareTo("Calibrated") == 0)
                        {
                            // The date is split in month/day/year order and the time in
                            // hour:minute:second order, and each must give exactly three parts.
                            string[] dateParts = Tokens.GetToken(currentLine, 1).Split('/');
                            string[] timeParts = Tokens.GetToken(currentLine, 2).Split(':');
                            // The two-digit year is offset by 2000 when the date is built, as with
                            // the logging dates below. So "03/04/05" gives year 2005.
                            if (dateParts.GetLength(0) == 3 && timeParts.GetLength(0) == 3)
                            {
                                int year = System.Convert.ToInt32(dateParts[2]);
                                int month = System.Convert.ToInt32(dateParts[0]);
                                int day = System.Convert.ToInt32(dateParts[1]);
                                int hour = System.Convert.ToInt32(timeParts[0]);
                                int min = System.Convert.ToInt32(timeParts[1]);
                                int sec = System.Convert.ToInt32(timeParts[2]);
                                // A date and time of all zeros means no calibration, so "00/00/00
                                // 00:00:00" calls CalibrationNone instead of building a date.
                                if (year > 0 || month > 0 || day > 0 ||
                                    hour > 0 || min > 0 || sec > 0)
                                {
                                    // Values such as month 13 or day 32 throw from the DateTime
                                    // constructor and land in the catch, because the parts are not
                                    // range-checked beforehand.
                                    try
                                    {
                                        sensorList[portIndex].Calibrated = new DateTime(year + 2000, month, day, hour, min, sec);
                                    }
                                    catch 
                                    {
                                        // Illegal date will produce a DateTime exception.
                                        // In this case set it to earliest possible date
                                        sensorList[portIndex].Calibrated = new DateTime(1111, 1, 1, 1, 1, 1);                                       
                                    }
                                }
                                else
                                    sensorList[portIndex].CalibrationNone();
                                error = "";
                            }
                        }
                    }
                    AddError(error);
                    // This first channel loop appends one DeviceSensorChannelInfo per channel, in
                    // order. The second loop below indexes Channels by the number on each line, so
                    // it relies on these entries. currentLine is incremented before each wait
                    // here, because the code did not step past the calibration line.
                    for (int channelIndex = 0; channelIndex < numChannels; channelIndex++)
                    {
                        int numPoints = 0;
                        DeviceSensorChannelInfo channelInfo = new DeviceSensorChannelInfo();
                        currentLine++;
                        WaitForLine(currentLine, iTimeout);
                        error = "Expected line " + currentLine.ToString() + " to contain \"<num> points\" for port " + port.ToString() + " channel " + channelIndex.ToString() + "\n";
                        if (Tokens.NumTokens(currentLine) == 2)
                        {
                            if ((Tokens.GetToken(currentLine, 1)).CompareTo("points") == 0)
                            {
                                // For example, "3 points" reads three Measured/Actual pairs for
                                // this channel.
                                numPoints = System.Convert.ToInt32(Tokens.GetToken(currentLine, 0));
                                error = "";
                            }
                        }
                        AddError(error);
                        // CalibrationKnown is set whether or not the points line matched.
                        channelInfo.CalibrationKnown = true;
                        // Each point spans two lines, "Measured <float>" then "Actual <float>".
                        // Both are parsed with the invariant culture, so the decimal separator is
                        // a period whatever the system locale.
                        for (int pointIndex = 0; pointIndex < numPoints; pointIndex++)
                        {
                            DeviceSensorCalibrationPoint point = new DeviceSensorCalibrationPoint();
                            currentLine++;
                            WaitForLine(currentLine, iTimeout);
                            error = "Expected line " + currentLine.ToString() + " to contain \"Measured <float>\" for port " + port.ToString() + " channel " + channelIndex.ToString() + " point " + pointIndex.ToString() + "\n";
                            if (Tokens.NumTokens(currentLine) == 2)
                            {
                                if ((Tokens.GetToken(currentLine, 0)).CompareTo("Measured") == 0)
                                {
                                    point.Measured = System.Convert.ToDouble(Tokens.GetToken(currentLine, 1), CultureInfo.InvariantCulture);
                                    error = "";
                                }
                            }
                            AddError(error);
                            currentLine++;
                            WaitForLine(currentLine, iTimeout);
                            error = "Expected line " + currentLine.ToString() + " to contain \"Actual <float>\" for port " + port.ToString() + " channel " + channelIndex.ToString() + " point " + pointIndex.ToString() + "\n";
                            if (Tokens.NumTokens(currentLine) == 2)
                            {
                                if ((Tokens.GetToken(currentLine, 0)).CompareTo("Actual") == 0)
                                {
                                    point.Actual = System.Convert.ToDouble(Tokens.GetToken(currentLine, 1), CultureInfo.InvariantCulture);
                                    error = "";
                                }
                            }
                            AddError(error);
                            channelInfo.CalibrationPoints.Add(point);
                        }
                        sensorList[portIndex].Channels.Add(channelInfo);
                    }
                    // Steps past the last line of the channel block, or past the calibration line
                    // when there are no channels.
                    currentLine++;
                    WaitForLine(currentLine, iTimeout);
                    error = "Expected line " + currentLine.ToString() + " to contain \"Sampled every <num> seconds\" for port " + port.ToString() + "\n";
                    if (Tokens.NumTokens(currentLine) == 4)
                    {
                        if ((Tokens.GetToken(currentLine, 0)).CompareTo("Sampled") == 0 &&
                            (Tokens.GetToken(currentLine, 1)).CompareTo("every") == 0 &&
                            (Tokens.GetToken(currentLine, 3)).CompareTo("seconds") == 0)
                        {
                            // For example, "Sampled every 60 seconds" gives SamplePeriod 60.
                            sensorList[portIndex].SamplePeriod = System.Convert.ToInt32(Tokens.GetToken(currentLine, 2));
                            error = "";
                        }
                    }
                    AddError(error);
                    currentLine++;
                    WaitForLine(currentLine, iTimeout);
                    error = "Expected line " + currentLine.ToString() + " to contain \"Stored every <num> seconds\" for port " + port.ToString() + "\n";
                    if (Tokens.NumTokens(currentLine) == 4)
                    {
                        if ((Tokens.GetToken(currentLine, 0)).CompareTo("Stored") == 0 &&
                            (Tokens.GetToken(currentLine, 1)).CompareTo("every") == 0 &&
                            (Tokens.GetToken(currentLine, 3)).CompareTo("seconds") == 0)
                        {
                            // For example, "Stored every 300 seconds" gives StorePeriod 300.
                            sensorList[portIndex].StorePeriod = System.Convert.ToInt32(Tokens.GetToken(currentLine, 2));
                            error = "";
                        }
                    }
                    AddError(error);
                    currentLine++;
                    WaitForLine(currentLine, iTimeout);
                    error = "Expected line " + currentLine.ToString() + " to contain \"MM/DD/YY\" for port " + port.ToString() + "\n";
                    // The last time spans two lines, "MM/DD/YY" then "HH:MM:SS". The year gets
                    // 2000 added here, so "12/31/19" with "23:59:58" becomes 2019-12-31 23:59:58.
                    // The time line is waited for and read only when the date line splits into
                    // three parts.
                    if (Tokens.NumTokens(currentLine) == 1)
                    {
                        string[] parts = Tokens.GetToken(currentLine, 0).Split('/');
                        if (parts.GetLength(0) == 3)
                        {
                            int year = System.Convert.ToInt32(parts[2]) + 2000;
                            int month = System.Convert.ToInt32(parts[0]);
                            int day = System.Convert.ToInt32(parts[1]);

                            currentLine++;
                            WaitForLine(currentLine, iTimeout);
                            error = "Expected line " + currentLine.ToString() + " to contain \"HH:MM:SS\" for port " + port.ToString() + "\n";
                            if (Tokens.NumTokens(currentLine) == 1)
                            {
                                parts = Tokens.GetToken(currentLine, 0).Split(':');
                                if (parts.GetLength(0) == 3)
                                {
                                    int hour = System.Convert.ToInt32(parts[0]);
                                    int min = System.Convert.ToInt32(parts[1]);
                                    int sec = System.Convert.ToInt32(parts[2]);
                                    try
                                    {
                                        sensorList[portIndex].LastTime = new DateTime(year, month, day, hour, min, sec);
                                    }
                                    catch
                                    {
                                        // Illegal date will produce a DateTime exception.
                                        // In this case set it to earliest possible date
                                        sensorList[portIndex].LastTime = new DateTime(1111, 1, 1, 1, 1, 1);
                                    }
                                    error = "";
                                }
                            }
                            // The time line's message has already gone to AddError, so clearing it
                            // here keeps the outer AddError from also reporting the date line.
                            AddError(error);
                            error = "";
                        }
                    }
                    AddError(error);

                    // The start time uses the same two-line date and time layout as the last time
                    // above, with the same fallback for an illegal date.
                    currentLine++;
                    WaitForLine(currentLine, iTimeout);
                    error = "Expected line " + currentLine.ToString() + " to contain \"MM/DD/YY\" for port " + port.ToString() + "\n";
                    if (Tokens.NumTokens(currentLine) == 1)
                    {
                        string[] parts = Tokens.GetToken(currentLine, 0).Split('/');
                        if (parts.GetLength(0) == 3)
                        {
                            int year = System.Convert.ToInt32(parts[2]) + 2000;
                            int month = System.Convert.ToInt32(parts[0]);
                            int day = System.Convert.ToInt32(parts[1]);

                            currentLine++;
                            WaitForLine(currentLine, iTimeout);
                            error = "Expected line " + currentLine.ToString() + " to contain \"HH:MM:SS\" for port " + port.ToString() + "\n";
                            if (Tokens.NumTokens(currentLine) == 1)
                            {
                                parts = Tokens.GetToken(currentLine, 0).Split(':');
                                if (parts.GetLength(0) == 3)
                                {
                                    int hour = System.Convert.ToInt32(parts[0]);
                                    int min = System.Convert.ToInt32(parts[1]);
                                    int sec = System.Convert.ToInt32(parts[2]);
                                    try
                                    {
                                        sensorList[portIndex].StartTime = new DateTime(year, month, day, hour, min, sec);
                                    }
                                    catch
                                    {
                                        sensorList[portIndex].StartTime = new DateTime(1111, 1, 1, 1, 1, 1);
                                    }
                                    error = "";
                                }
                            }
                            AddError(error);
                            error = "";
                        }
                    }
                    AddError(error);

                    
                    // This second channel loop fills in format details for the channels the first
                    // loop added.
                    for (int channelIndex = 0; channelIndex < numChannels; channelIndex++)
                    {
                        int channel = 0;
                        currentLine++;
                        WaitForLine(currentLine, iTimeout);
                        error = "Expected line " + currentLine.ToString() + " to contain \"<num><type>\" for port " + port.ToString() + " channel " + channelIndex.ToString() + "\n";
                        // The token is split into leading digits and a suffix. "2H" gives channel
                        // 2 with humidity, and "1T" gives channel 1 with temperature; any other
                        // non-empty suffix is stored as unknown.
                        if (Tokens.NumTokens(currentLine) == 1)
                        {
                            String token = Tokens.GetToken(currentLine, 0);
                            int i;
                            // Digits are accumulated from the left, so "12T" gives 12; the loop
                            // stops at the first non-digit and leaves i at the start of the
                            // suffix.
                            for (i = 0; i < token.Length; i++)
                            {
                                if (!Char.IsDigit(token[i]))
                                    break;
                                channel *= 10;
                                channel += System.Convert.ToInt32(token[i]) - System.Convert.ToInt32('0');
                            }
                            string type = token.Substring(i);
                            // channel is made 0-based only when a suffix exists and the number is
                            // above zero. It then indexes Channels for the next four lines of this
                            // channel.
                            if (type != null && type.CompareTo("") != 0 && channel > 0)
                            {
                                channel--;
                                if (type.CompareTo("T") == 0)
                                    sensorList[portIndex].Channels[channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
                                else if (type.CompareTo("H") == 0)
                                    sensorList[portIndex].Channels[channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;
                                else
                                    sensorList[portIndex].Channels[channel].ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;

                                error = "";
                            }
                        }
                        AddError(error);
                        currentLine++;
                        WaitForLine(currentLine, iTimeout);
                        error = "Expected line " + currentLine.ToString() + " to contain \"<num> bits [un]signed\" for port " + port.ToString() + " channel " + channelIndex.ToString() + "\n";
                        // For example, "12 bits signed" sets Bits to 12 and Signed to true; a
                        // third token other than signed or unsigned fails the line.
                        if (Tokens.NumTokens(currentLine) == 3)
                        {
                            if ((Tokens.GetToken(currentLine, 1)).CompareTo("bits") == 0 &&
                                ((Tokens.GetToken(currentLine, 2)).CompareTo("signed") == 0 ||
                                (Tokens.GetToken(currentLine, 2)).CompareTo("unsigned") == 0))
                            {
                                // Bits and Signed must be set before the code lines below, which
                                // use them for sign extension.
                                sensorList[portIndex].Channels[channel].Bits = System.Convert.ToInt32(Tokens.GetToken(currentLine, 0));
                                if ((Tokens.GetToken(currentLine, 2)).CompareTo("signed") == 0)
                                    sensorList[portIndex].Channels[channel].Signed = true;
                                else
                                    sensorList[portIndex].Channels[channel].Signed = false;

                                error = "";
                            }
                        }
                        AddError(error);
                        currentLine++;
                        WaitForLine(currentLine, iTimeout);
                        error = "Expected line " + currentLine.ToString() + " to contain \"<hex> <float>\" for port " + port.ToString() + " channel " + channelIndex.ToString() + "\n";
                        if (Tokens.NumTokens(currentLine) == 2)
                        {
                            // The code is hexadecimal. For a signed channel whose top bit is set,
                            // 2^Bits is subtracted: with Bits 16, "FFFF" is 65535 and becomes -1,
                            // and "8000" becomes -32768. For an unsigned channel, "FFFF" stays
                            // 65535. The second token is stored as the measurement for this code.
                            sensorList[portIndex].Channels[channel].MaxCode =
                                System.Convert.ToInt32(Tokens.GetToken(currentLine, 0), 16);
                            if (sensorList[portIndex].Channels[channel].Signed &&
                                ((sensorList[portIndex].Channels[channel].MaxCode & (1 << (sensorList[portIndex].Channels[channel].Bits - 1))) != 0))
                                sensorList[portIndex].Channels[channel].MaxCode = -(1 << (sensorList[portIndex].Channels[channel].Bits)) + sensorList[portIndex].Channels[channel].MaxCode;
                            sensorList[portIndex].Channels[channel].MaxMeasurement =
                                System.Convert.ToDouble(Tokens.GetToken(currentLine, 1), CultureInfo.InvariantCulture);
                            error = "";
                        }
                        AddError(error);
                        currentLine++;
                        WaitForLine(currentLine, iTimeout);
                        error = "Expected line " + currentLine.ToString() + " to contain \"<hex> <float>\" for port " + port.ToString() + " channel " + channelIndex.ToString() + "\n";
                        if (Tokens.NumTokens(currentLine) == 2)
                        {
                            // Same conversion as for MaxCode, applied to the lower end of the
                            // range.
                            sensorList[portIndex].Channels[channel].MinCode =
                                System.Convert.ToInt32(Tokens.GetToken(currentLine, 0), 16);
                            if (sensorList[portIndex].Channels[channel].Signed &&
                                ((sensorList[portIndex].Channels[channel].MinCode & (1 << (sensorList[portIndex].Channels[channel].Bits - 1))) != 0))
                                sensorList[portIndex].Channels[channel].MinCode = -(1 << (sensorList[portIndex].Channels[channel].Bits)) + sensorList[portIndex].Channels[channel].MinCode;
                            sensorList[portIndex].Channels[channel].MinMeasurement =
                                System.Convert.ToDouble(Tokens.GetToken(currentLine, 1), CultureInfo.InvariantCulture);
                            error = "";
                        }
                        AddError(error);
                        currentLine++;
                        WaitForLine(currentLine, iTimeout);
                        error = "Expected line " + currentLine.ToString() + " to contain \"<units>\" for port " + port.ToString() + " channel " + channelIndex.ToString() + "\n";
                        if (Tokens.NumTokens(currentLine) == 1)
                        {
                            sensorList[portIndex].Channels[channel].Units =
                                Tokens.GetToken(currentLine, 0);
                            error = "";
                        }
                        AddError(error);

                        currentLine++;
                        WaitForLine(currentLine, iTimeout);
                        error = "Expected line " + currentLine.ToString() + " to contain \"IIR filter <num>% last output\" for port " + port.ToString() + " channel " + channelIndex.ToString() + "\n";
                        if (Tokens.NumTokens(currentLine) == 5)
                        {
                            if ((Tokens.GetToken(currentLine, 0)).CompareTo("IIR") == 0 &&
                                (Tokens.GetToken(currentLine, 1)).CompareTo("filter") == 0 &&
                                (Tokens.GetToken(currentLine, 3)).CompareTo("last") == 0 &&
                                (Tokens.GetToken(currentLine, 4)).CompareTo("output") == 0)
                            {
                                // Rebuilt from the line with the percentage token in the middle,
                                // so "IIR filter 50% last output" is stored as it appeared.
                                sensorList[portIndex].Channels[channel].Filter =
                                    "IIR filter " + Tokens.GetToken(currentLine, 2) + " last output";
                                error = "";
                            }
                        }
                        AddError(error);
                    }
                    // Steps past the last line read for this port, so the next port starts on its
                    // own number line.
                    currentLine++;
                }
                // The list is cached under its type only after CheckErrors returns, so a later
                // sensor list download with the same cache returns it at the cache check above.
                CheckErrors();
                cache.Add(typeof(DeviceSensorInfoList), sensorList);
            }
            catch (Exception unknownException)
            {
                // All exceptions should be DeviceComParseExceptions and handled.
                // Since they're not, quit exception is handled in main function.
                if (unknownException.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + unknownException.Message + Environment.NewLine + unknownException.StackTrace);
                    throw;
                }
            }
            finally
            {
                // Clear device buffers in case any unexpected text retrieved
                // from a bad parse
                try
                {
                    // End runs on every path, including the cache-hit return; anything End throws
                    // is logged and not passed on.
                    End();
                }
                catch (Exception endException)
                {
                    Debug.log("Unexpected exception caught: " + endException.Message + Environment.NewLine + endException.StackTrace);
                }
            }
            return sensorList;
        }
    }
}
