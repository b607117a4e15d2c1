/*
 * Downloads the alarm settings for every port and channel by sending the one-byte 'A' command and
 * parsing the reply's space-separated tokens into a DeviceAlarmInfo. The port and channel counts
 * come from a device-info download, and the channel types from a sensor-info download; both use
 * the same stream and cache and run before the socket is opened. The reply starts with an "AC
 * alarm" header. Then each port gives either "No data", "Disabled", or a relay time followed by
 * per-channel low and high limits. Parse errors pile up through AddError and are raised at
 * CheckErrors. The finally block always ends the exchange and closes the socket.
 */
using System;
using System.Globalization;

namespace TView
{
    /// <summary>
    /// Download alarm state information from the device
    /// </summary>
    public class DeviceComVersion2nAlarmInfo : DeviceComVersion2nInfo
    {
        //! construct the alarm info object
        public DeviceComVersion2nAlarmInfo(DeviceComVersion2n device)
            : base(device)
        {
        }

        /// <summary>
        /// Download the alarm information from the device
        /// </summary>
        /// <param name="stream">The stream to talk to the device</param>
        /// <returns>An alarm info structure</returns>
        override public DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            DeviceAlarmInfo a = null;

            // The stream is stored on the base object because Start, End, the token iterator and
            // the finally block all work through Stream, not through the parameter.
            Stream = stream;

            try
            {
                DeviceComVersion2nDeviceInfo d_info = new DeviceComVersion2nDeviceInfo(Device, -1);
                DeviceInfo d = (DeviceInfo)d_info.Download(stream, cache);

                DeviceComVersion2nSensorInfo s_info = new DeviceComVersion2nSensorInfo(Device);
                // The sensor list is indexed by port and then channel further down, to label each
                // parsed limit with that channel's type.
                DeviceSensorInfoList sensorList = (DeviceSensorInfoList)s_info.Download(stream, cache);

                if (stream.GetType() == typeof(TViewIPPortStream))
                    ((TViewIPPortStream)Stream).OpenSocket();

                // The setting is scaled by 1000 and truncated to an int, so 2.5 gives 2500.
                int timeout = (int)(Properties.Settings.Default.DeviceIPTimeout * 1000);

                a = new DeviceAlarmInfo();

                // At this point we know the device is compatible
                byte[] bytes = new byte[1];
                bytes[0] = Convert.ToByte('A');

                Start(bytes, (int)1);

                // The reply is gathered for up to this timeout before any token is examined.
                WaitForTimeout(timeout);

                // Look for AC alarm information
                DeviceComVersion2nTokenIterator ti = new DeviceComVersion2nTokenIterator(this);
                // Because of short-circuit evaluation, the second token is read only if the first
                // one was "AC".
                if (ti.WaitForNextToken() != "AC" || ti.WaitForNextToken() != "alarm")
                    AddError("Expected \"AC alarm\"\n");
                String enabledString = ti.WaitForNextToken();
                // Only the exact token "enabled" turns the AC alarm on; any other word leaves it
                // off.
                if (enabledString == ("enabled"))
                {
                    a.AC_Enabled = true;
                }
                else
                {
                    a.AC_Enabled = false;
                }
                // A bad header is reported here, before any port parsing starts.
                CheckErrors();

                for (int i = 0; i < d.NumPorts; ++i)
                {
                    DeviceAlarmInfo.SensorData l = new DeviceAlarmInfo.SensorData();

                    if (ti.WaitForNextToken() != "Port")
                    {
                        AddError("Expected 'port'");
                        CheckErrors(); // throws exception
                    }
                    // Ports must appear in order, numbered from 1 and followed by a colon, so the
                    // second port must read "2:".
                    if (ti.WaitForNextToken() != (i + 1).ToString() + ":")
                    {
                        AddError("Expected port number");
                        CheckErrors(); // throws exception
                    }

                    String what = ti.WaitForNextToken();

                    uint tempUint;

                    // "No data" takes two tokens and "Disabled" takes one; any other word must
                    // begin the relay form, or the sensor error below is raised.
                    if (what == "No")
                    {
                        if (ti.WaitForNextToken() != "data")
                        {
                            AddError("Expected 'No data'");
                            CheckErrors(); // throws exception
                        }
                        l.SetNoData();
                    }
                    else if (what == "Disabled")
                    {
                        l.SetDisabled();
                    }
                    else if (what == "close" &&
                             ti.WaitForNextToken() == "relay" &&
                             ti.WaitForNextToken() == "for" &&
                             uint.TryParse(ti.WaitForNextToken(), out tempUint) &&
                             ti.WaitForNextToken() == "seconds")
                    {
                        // This branch runs only when the port reads "close relay for N seconds"
                        // with N a valid unsigned number. A partial match has already used up its
                        // tokens before the else branch reports the error.
                        l.SetEnabled();

                        bool gotchan = false;

                        l.RelayLength = tempUint;

                        // A port may list fewer channels than NumChannels, but a missing or
                        // unreadable first channel is an error.
                        for (int chan=0; chan < d.NumChannels; ++chan)
                        {
                            DeviceAlarmInfo.ChannelData ld = null;

                            // With fewer than three tokens left, no further "Channel" entry can
                            // fit, so the list ends here.
                            if (ti.RemainingTokens < 3)
                            {
                                if (chan == 0)
                                {
                                    AddError("Unable to parse channel information");
                                    CheckErrors(); // throws exception
                                }
                                break;
                            }

                            if (ti.WaitForNextToken() != "Channel")
                            {
                                if (chan == 0)
                                {
                                    AddError("Unable to parse channel information");
                                    CheckErrors(); // throws exception
                                }
                                // The token that was not "Channel" is handed back, so the next
                                // port's check for "Port" can see it.
                                ti.reverse();
                                break;
                            }

                            what = ti.WaitForNextToken();

                            UInt32 chanNum;
                            // The channel token carries a trailing colon: "2:" becomes "2" and
                            // parses as 2.
                            if (!UInt32.TryParse(what.Substring(0, what.Length - 1), out chanNum))
                            {
                                AddError("Unable to parse channel information");
                                CheckErrors(); // throws exception
                            }

                            // Skip channel description, e.g
                            // Channel 2 (Humidity)

                            while (ti.WaitForNextToken() != "<");

                            // The loop above skipped the channel description up to "<". The next
                            // four tokens are the low limit, in the form "value for secs seconds".
                            // The value is parsed as a culture-invariant float and may contain
                            // thousands separators.
                            float tempfloat;
                            UInt32 tempinteger;

                            if (!float.TryParse(ti.WaitForNextToken(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempfloat) ||
                                ti.WaitForNextToken() != "for" ||
                                !UInt32.TryParse(ti.WaitForNextToken(), out tempinteger) ||
                                ti.WaitForNextToken() != "seconds")
                            {
                                AddError("Unable to parse channel information");
                                CheckErrors(); // throws exception
                                break;
                            }

                            // Skip to value above

                            while (ti.WaitForNextToken() != ">");
                            
                            
                            // Read the high alarm info

                            float rethigh;
                            // After the skip to ">", the high limit is read in the same four-token
                            // form as the low one.
                            uint higheventsecs;

                            if (!float.TryParse(ti.WaitForNextToken(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out rethigh) ||
                                ti.WaitForNextToken() != "for" ||
                                !UInt32.TryParse(ti.WaitForNextToken(), out higheventsecs) ||
                                ti.WaitForNextToken() != "seconds")
                            {
                                AddError("Unable to parse channel information");
                                CheckErrors(); // throws exception
                                break;
                            }

                            // This marks that the port has at least one complete channel, which
                            // the check after the loop needs.
                            gotchan = true;

                            ld = new DeviceAlarmInfo.ChannelData();

                            // Channel numbers are 1-based, so "Channel 2:" on port i takes its
                            // type from sensorList[i].Channels[1].
                            ld.SetData(sensorList[i].Channels[(int)chanNum - 1].ChannelType,
                                        tempfloat,
                                        tempinteger,
                                        rethigh,
                                        higheventsecs);

                            l.ChannelDataList.Add(ld);
                        }

                        // A port with a relay time but no parsed channel counts as malformed.
                        if (!gotchan)
                        {
                            AddError("Unable to parse channel information");
                            CheckErrors(); // throws exception
                        }
                    }
                    else
                    {
                        AddError("Unable to parse sensor information");
                        CheckErrors(); // throws exception
                    }

                    // Each port that parses adds one entry, including "No data" and "Disabled"
                    // ports, so list positions match port order.
                    a.SensorDataList.Add(l);
                }

                CheckErrors(); // The last sensor has been read, so throw an exception if necessary

                // Known is set only after every port and the final error check pass.
                a.Known = true;
            }
            catch (Exception ex)
            {
                // A DeviceComParseException is absorbed, so the caller gets a without Known set. a
                // is still null if the failure came before it was created. Any other exception is
                // logged and rethrown.
                if (ex.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    throw;
                }
            }
            finally
            {
                // End and CloseSocket each have their own try, so a failure in one still lets the
                // other run and never replaces an exception already in flight.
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

            return a;
        }
    }
}
