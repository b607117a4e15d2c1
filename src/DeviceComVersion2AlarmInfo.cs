/*
 * Downloads a device's alarm settings. It first gets the device info and sensor info through their
 * own downloaders, which share the cache passed in. It then sends the single-byte 'A' command and
 * parses the reply line by line: an AC alarm line, one status line per port, and for each port
 * whose relay is enabled, a two-line threshold block per channel. Every line check reports through
 * AddError, and Known is set only after CheckErrors returns. A DeviceComParseException is
 * swallowed and the partly filled result is returned; any other exception is logged and rethrown,
 * and End runs in every case.
 */
using System;
using System.Globalization;
using System.Linq;

namespace TView
{
    public class DeviceComVersion2AlarmInfo : DeviceComVersion2Info
    {
        public DeviceComVersion2AlarmInfo(DeviceComVersion2 device)
            : base(device)
        {
        }

        public override DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            // Stays null, and is returned as null, if a DeviceComParseException is swallowed
            // before the result object is created below.
            DeviceAlarmInfo alarmInfo = null;
            Stream = stream;
            try
            {
                // The device info supplies NumPorts and NumChannels for the loops below. The
                // sensor list supplies each channel's type, which is stored with its thresholds.
                DeviceComVersion2DeviceInfo deviceInfoDownload = new DeviceComVersion2DeviceInfo(Device);
                DeviceInfo deviceInfo = (DeviceInfo)deviceInfoDownload.Download(stream, cache);

                DeviceComVersion2SensorInfo sensorInfoDownload = new DeviceComVersion2SensorInfo(Device);
                DeviceSensorInfoList sensorInfo = (DeviceSensorInfoList)sensorInfoDownload.Download(stream, cache);

                int iTimeout = 5000;
                alarmInfo = new DeviceAlarmInfo();
                byte[] deviceCommand = { System.Convert.ToByte('A') };
                Start(deviceCommand, 1);

                int currentLine = 0;

                // The 5000 value is passed only to this WaitForTimeout call; every WaitForLine in
                // this method passes 0.
                WaitForTimeout(iTimeout);
               
                WaitForLine(currentLine, 0);
                // The message is set before the check and cleared on a match, so AddError is
                // called on both outcomes, with an empty string when the line parsed. For example,
                // "AC alarm enabled" sets AC_Enabled to true and "AC alarm disabled" sets it to
                // false.
                string error = "Expected line " + currentLine.ToString() + " to contain \"AC alarm\"\n";
                if (Tokens.NumTokens(currentLine) == 3
                    && Tokens.GetToken(currentLine, 0) == "AC"
                    && Tokens.GetToken(currentLine, 1) == "alarm"
                    && (Tokens.GetToken(currentLine, 2) == "enabled" || Tokens.GetToken(currentLine, 2) == "disabled"))
                {
                    if (Tokens.GetToken(currentLine, 2) == "enabled")
                        alarmInfo.AC_Enabled = true;
                    else
                        alarmInfo.AC_Enabled = false;
                    error = "";
                }
                AddError(error);
                currentLine++;
                for (int portIndex = 0; portIndex < deviceInfo.NumPorts; portIndex++)
                {
                    DeviceAlarmInfo.SensorData sensorData = new DeviceAlarmInfo.SensorData();
                    // Port lines must come in order, because the second token is compared with
                    // portIndex + 1 followed by a colon; port index 0 expects "Port 1:".
                    WaitForLine(currentLine, 0);

                    // Port 1: No data
                    if (Tokens.NumTokens(currentLine) >= 3
                        && Tokens.GetToken(currentLine, 0) == "Port"
                        && Tokens.GetToken(currentLine, 1) == (portIndex + 1).ToString() + ":")
                    {
                        if (Tokens.NumTokens(currentLine) == 4
                            && Tokens.GetToken(currentLine, 2) == "No"
                            && Tokens.GetToken(currentLine, 3) == "data")
                        {
                            sensorData.SetNoData();
                            currentLine++;
                        }
                        // Port 1: Disabled
                        else if (Tokens.NumTokens(currentLine) == 3
                                && Tokens.GetToken(currentLine, 2) == "Disabled")
                        {
                            sensorData.SetDisabled();
                            currentLine++;
                        }
                        // Port 1: close relay for 60 seconds
                        else if (Tokens.NumTokens(currentLine) == 7
                            && Tokens.GetToken(currentLine, 2) == "close"
                            && Tokens.GetToken(currentLine, 3) == "relay"
                            && Tokens.GetToken(currentLine, 4) == "for"
                            && uint.TryParse(Tokens.GetToken(currentLine, 5), out uint time)
                            && Tokens.GetToken(currentLine, 6) == "seconds")
                        {
                            sensorData.SetEnabled();
                            sensorData.RelayLength = time;
                            currentLine++;

                            // found becomes true if any of the NumChannels iterations matches a
                            // threshold block, so the channel error is added only when none did.
                            bool found = false;
                            for (int channelIndex = 0; channelIndex < deviceInfo.NumChannels; channelIndex++)
                            {
                                DeviceAlarmInfo.ChannelData channelData = null;
                                // Waits for the line after currentLine as well, because each
                                // channel's block spans two lines: the upper limit, then the lower
                                // limit.
                                WaitForLine(currentLine + 1, 0);

                                // Fields are counted from the end of each line, so any words can
                                // sit between the channel label and the limit. For "Channel 2:
                                // Temp < 30.5 for 60 seconds" followed by "Temp > 10 for 30
                                // seconds", this gives channel 2, max 30.5, maxTime 60, min 10 and
                                // minTime 30. The floats use the invariant culture with thousands
                                // separators allowed, so "1,000.5" reads as 1000.5.
                                if ((Tokens.NumTokens(currentLine) >= 8
                                     && Tokens.GetToken(currentLine, 0) == "Channel"
                                     && Tokens.GetToken(currentLine, 1).Length > 1
                                     && uint.TryParse(Tokens.GetToken(currentLine, 1).Substring(0, Tokens.GetToken(currentLine, 1).Length - 1), out uint channel)
                                     && Tokens.GetToken(currentLine, Tokens.NumTokens(currentLine) - 5) == "<"
                                     && float.TryParse(Tokens.GetToken(currentLine, Tokens.NumTokens(currentLine) - 4), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float max)
                                     && Tokens.GetToken(currentLine, Tokens.NumTokens(currentLine) - 3) == "for"
                                     && uint.TryParse(Tokens.GetToken(currentLine, Tokens.NumTokens(currentLine) - 2), out uint maxTime)
                                     && Tokens.GetToken(currentLine, Tokens.NumTokens(currentLine) - 1) == "seconds"
                                     && Tokens.NumTokens(currentLine + 1) >= 6
                                     && Tokens.GetToken(currentLine + 1, Tokens.NumTokens(currentLine + 1) - 5) == ">"
                                     && float.TryParse(Tokens.GetToken(currentLine + 1, Tokens.NumTokens(currentLine + 1) - 4), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float min)
                                     && Tokens.GetToken(currentLine + 1, Tokens.NumTokens(currentLine + 1) - 3) == "for"
                                     && uint.TryParse(Tokens.GetToken(currentLine + 1, Tokens.NumTokens(currentLine + 1) - 2), out uint minTime)
                                     && Tokens.GetToken(currentLine + 1, Tokens.NumTokens(currentLine + 1) - 1) == "seconds"))
                                {
                                    found = true;
                                    channelData = new DeviceAlarmInfo.ChannelData();
                                    // The 1-based channel number from the line selects the sensor
                                    // channel whose type is stored, so "Channel 2:" reads
                                    // Channels[1]; currentLine then moves past both lines of the
                                    // block.
                                    channelData.SetData(sensorInfo[portIndex].Channels[(int)channel-1].ChannelType, max, maxTime, min, minTime);
                                    currentLine += 2;
                                }
                                // A null entry is added when the block did not match; in that case
                                // currentLine is unchanged, so the next iteration tests the same
                                // two lines again.
                                sensorData.ChannelDataList.Add(channelData);
                            }
                            if (!found)
                                AddError("Unable to parse channel information");
                        }
                        // Unknown
                        else
                            AddError("Unable to parse sensor information");
                        // SensorDataList gets an entry only for ports whose "Port n:" line
                        // matched, which includes No data and Disabled ports.
                        alarmInfo.SensorDataList.Add(sensorData);
                    }
                    else
                        AddError("Unable to parse sensor number information");
                }
                // Known is set only once CheckErrors returns.
                CheckErrors();
                alarmInfo.Known = true;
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
                    // End runs after a normal finish, a swallowed parse exception or a rethrown
                    // exception; anything End throws is logged and not passed on.
                    End();
                }
                catch (Exception endException)
                {
                    Debug.log("Unexpected exception caught: " + endException.Message + Environment.NewLine + endException.StackTrace);
                }
            }
            return alarmInfo;
        }
    }
}
