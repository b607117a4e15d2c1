/*
 * Downloads the current readings by sending the one-byte 'T' command and parsing one
 * comma-separated reply into a DeviceCurrent. The reply holds a timestamp field, then one value
 * per port and channel, then one alarm letter per port and channel in the same order, then a
 * battery letter. Reply lines are joined until enough commas have arrived for the port and channel
 * counts taken from a device-info download. Field errors are collected with AddError and raised
 * together at the end. Fahrenheit readings are converted to Celsius, with a correction for some
 * firmware versions.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Management;
using System.Net.Sockets;
using System.IO.Ports;

namespace TView
{
    /// <summary>
    /// Download current information from the device
    /// </summary>
    public class DeviceComVersion2nCurrent : DeviceComVersion2nInfo
    {
        //! Construct the object
        public DeviceComVersion2nCurrent(DeviceComVersion2n device)
            : base(device)
        {
        }

        /// <summary>
        /// Download the current information from the device
        /// </summary>
        /// <param name="stream">The stream to talk to the device</param>
        /// <returns>A current info structure</returns>
        override public DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
        {
            DeviceCurrent c = null;

            Stream = stream;

            try
            {
                // The setting is scaled by 1000 and truncated to an int, so 2.5 gives 2500.
                int timeout = (int)(Properties.Settings.Default.DeviceIPTimeout * 1000);

                c = new DeviceCurrent();

                // At this point we know the device is compatible
                byte[] bytes = new byte[1];
                bytes[0] = Convert.ToByte('T');

                DeviceComVersion2nDeviceInfo deviceinfo = new DeviceComVersion2nDeviceInfo(Device, -1);
                // The port and channel counts used below to size the reply come from this
                // download, which runs on the same stream and cache before this command's socket
                // is opened.
                DeviceInfo d = (DeviceInfo)deviceinfo.Download(stream, cache);

                if (stream.GetType() == typeof(TViewIPPortStream))
                    ((TViewIPPortStream)Stream).OpenSocket();

                Start(bytes, bytes.Length);

                // v2.2.6 and up
                // T070808142926,65.5 ^F,20.0 %,64.9 ^F,18.7 %, G

                // assemble the lines into one giant string
                int currentLine = 0;
                String lines = "";

                int numcommas = 0;
                int pos = 0;
                // A full reply has 2 + 2·P·C fields and so 1 + 2·P·C commas. For 2 ports of 2
                // channels that is 1 timestamp, 4 values, 4 alarm letters and 1 battery field: 10
                // fields and 9 commas.
                while (numcommas < 1 + 2 * d.NumPorts * d.NumChannels)
                {
                    WaitForLine(currentLine, timeout);
                    // Each line is trimmed before joining, so a field broken across lines is
                    // rejoined without line breaks or edge whitespace.
                    lines = lines + Tokens.GetLine(currentLine++).Trim();

                    // pos carries over between lines, so each character is counted as a comma only
                    // once.
                    while (pos < lines.Length)
                        if (lines[pos++] == ',')
                            ++numcommas;

                    if (numcommas >= 1 + 2 * d.NumPorts * d.NumChannels && pos > 0 && lines[pos - 1] != ',')
                    {
                        break;
                    }
                }
                // Split by comma
                int iter = 0;
                String[] tokens = lines.Split(',');
                // Too few fields raises a plain Exception, which the catch below logs and rethrows
                // rather than treating as a parse error.
                if (tokens.Count() < 1 + 2 * d.NumPorts * d.NumChannels)
                    throw new Exception("Token count doesn't match delimiters detected.");

                if (tokens[iter].Length < 1 || tokens[iter][0] != 'T')
                {
                    AddError("Expected the first character to be 'T'\n");
                    CheckErrors(); // throws exception
                }

                // After the 'T', the timestamp holds two-digit fields YYMMDDhhmmss, and the year
                // is taken as 2000 + YY.
                String time = tokens[iter++].Substring(1);
                String timeError = "Unable to parse time from string" + time + "\n";

                if (time.Length >= 12)
                {
                    try
                    {
                        c.Clock = new DateTime(2000 + Convert.ToInt32(time.Substring(0, 2)),
                                               Convert.ToInt32(time.Substring(2, 2)),
                                               Convert.ToInt32(time.Substring(4, 2)),
                                               Convert.ToInt32(time.Substring(6, 2)),
                                               Convert.ToInt32(time.Substring(8, 2)),
                                               Convert.ToInt32(time.Substring(10, 2)));
                        // The message is cleared only on success. A short timestamp or a field
                        // that cannot be converted or builds an invalid DateTime leaves it set for
                        // AddError below.
                        timeError = "";
                    }
                    catch { }
                }

                AddError(timeError);

                for (int i = 0; i < d.NumPorts; ++i)
                {
                    for (int j = 0; j < d.NumChannels; ++j)
                    {
                        String s = tokens[iter].Trim();

                        // An empty field leaves that port and channel unset, but iter still moves
                        // on so later fields stay aligned.
                        if (s.Length > 0)
                        {
                            DeviceCurrentValue p = c.GetValue(i, j);
                            if (p == null)
                                p = new DeviceCurrentValue();

                            // Check whether this is humidity or temp value
                            Boolean fahrenheit = false;
                            // The unit suffix sets the type and is removed before parsing: "%"
                            // means humidity, "^F" or "^C" means temperature, and anything else
                            // stays unknown and is parsed as it is.
                            p.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
                            if (s.Substring(s.Length - 1) == "%")
                            {
                                p.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;

                                s = s.Substring(0, s.Length - 1).Trim();
                            }
                            else if (s.Length > 1)
                            {
                                if (s.Substring(s.Length - 2) == "^F")
                                {
                                    fahrenheit = true;
                                    p.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
                                    s = s.Substring(0, s.Length - 2).Trim();
                                }
                                else if (s.Substring(s.Length - 2) == "^C")
                                {
                                    p.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
                                    s = s.Substring(0, s.Length - 2).Trim();
                                }
                            }

                            if (s.Length == 0)
                            {
                                AddError("Expected a value string with non-zero length for port " + i + " channel " + j + "\n");
                            }
                            else
                            {
                                try
                                {
                                    // The value is parsed culture-invariantly, so the decimal
                                    // separator is always '.'.
                                    p.Value = Convert.ToDouble(s, CultureInfo.InvariantCulture);

                                    if (fahrenheit)
                                    {
                                        /* Check the firmware version to see if it's a bad one with a 
                                         * temperature offset.
                                         */
                                        String[] versionnumbers = d.FirmwareVersion.Trim().Split('.');

                                        if (versionnumbers.Count() == 3)
                                        {
                                            try
                                            {
                                                int major, minor, micro;

                                                major = Convert.ToInt32(versionnumbers[0]);
                                                minor = Convert.ToInt32(versionnumbers[1]);
                                                // A trailing 'G' on the micro part is dropped, so
                                                // "2.2.15G" reads as 2.2.15.
                                                if (versionnumbers[2][versionnumbers[2].Length - 1] == 'G')
                                                    versionnumbers[2] = versionnumbers[2].Substring(0, versionnumbers[2].Length - 1);

                                                micro = Convert.ToInt32(versionnumbers[2]);

                                                // Firmware 2.2.x up to micro 17 and 2.3.0 get 32
                                                // added before conversion. For example, 2.2.15
                                                // reporting 33.8 becomes 65.8 °F and then 18.8 °C.
                                                // If the version does not parse, the catch skips the
                                                // correction.
                                                if (major == 2 && (minor == 2 && micro <= 17 || minor == 3 && micro <= 0))
                                                    p.Value += 32;
                                            }
                                            catch { }
                                        }

                                        // Every Fahrenheit reading is converted here, whether or
                                        // not the firmware correction applied, so stored
                                        // temperatures are in Celsius.
                                        p.Value = Temperature.FahrenheitToCelsius(p.Value);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AddError("Unable to parse value from string " + s + ": " + ex.Message + "\n");
                                }
                            }

                            
                            c.SetValue(i, j, p);
                        }

                        ++iter;
                    }
                }

                // The alarm letters use the same port-major order as the values and update the
                // same DeviceCurrentValue objects.
                for (int i = 0; i < d.NumPorts; ++i)
                {
                    for (int j = 0; j < d.NumChannels; ++j)
                    {
                        String s = tokens[iter].Trim();

                        if (s.Length > 0)
                        {
                            DeviceCurrentValue p = c.GetValue(i, j);
                            if (p == null)
                                p = new DeviceCurrentValue();

                            String s2 = "Unable to parse alarm state from string " + s + " for port " + i + " channel " + j + "\n";

                            // Only the single letters L, H and N are accepted, for low, high and
                            // neither; anything else is recorded as an error.
                            if (s.Length != 1)
                            {
                                AddError(s2);
                            }
                            else if (s == "L")
                            {
                                p.Alarm = AlarmLimit.LOW;
                            }
                            else if (s == "H")
                            {
                                p.Alarm = AlarmLimit.HIGH;
                            }
                            else if (s == "N")
                            {
                                p.Alarm = AlarmLimit.NEITHER;
                            }
                            else
                            {
                                AddError(s2);
                            }

                            c.SetValue(i, j, p);
                        }

                        ++iter;
                    }
                }

                // The battery field is the last one: G means good and L means low. A blank field
                // leaves Battery untouched.
                String battery = tokens[iter].Trim();

                if (battery.Length > 0)
                {
                    String battery2 = "Unable to parse battery state from string " + battery + "\n";

                    if (battery.Length != 1)
                    {
                        AddError(battery2);
                    }
                    else if (battery == "G")
                    {
                        c.Battery = DeviceCurrent.BatteryState.GOOD;
                    }
                    else if (battery == "L")
                    {
                        c.Battery = DeviceCurrent.BatteryState.LOW;
                    }
                    else
                    {
                        AddError(battery2);
                    }
                }

                ++iter;

                // All errors from the time, value, alarm and battery fields are raised here
                // together, after every field has been tried.
                CheckErrors();
            }
            catch (Exception ex)
            {
                // A DeviceComParseException is absorbed and the partly filled c is returned. Other
                // exceptions are logged and rethrown.
                if (ex.GetType() != typeof(DeviceComParseException))
                {
                    Debug.log("Unexpected exception caught: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    throw;
                }
            }
            finally
            {
                // End and CloseSocket are guarded separately, so one failing does not skip the
                // other or hide an exception already in flight.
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

            return c;
        }
    }
}
