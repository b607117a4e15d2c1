/*
 * Requests the device's present readings with a one-byte 'T' command and parses the single
 * comma-separated reply line into a DeviceCurrent. A device-info download runs first on the same
 * stream, because its port count, channel count and firmware version decide how many fields are
 * read and how Fahrenheit readings are corrected. The fields come in a fixed order: a 'T'-prefixed
 * timestamp, one sample per port and channel, one alarm letter per port and channel, and then one
 * battery letter. A DeviceComParseException is absorbed and whatever was filled in is returned.
 */
using System;
using System.Linq;
using System.Globalization;

namespace TView
{
	/// <summary>
	/// Handles the get current status function for TView
	/// </summary>
	public class DeviceComVersion2Current : DeviceComVersion2Info
	{
		public DeviceComVersion2Current(DeviceComVersion2 device)
			: base(device)
		{ }

		/// <summary>
		/// Download the current device status from the TView
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="cache">Deprecated.  Has no meaning any more.</param>
		/// <returns>A DeviceCurrent object holding the results of the operation</returns>
		public override DeviceDownloadInfo Download(TViewStream stream, Cache<Type, DeviceDownloadInfo> cache)
		{
			DeviceCurrent curr = null;
			Stream = stream;
			try
			{
				int timeout = 5000;
				curr = new DeviceCurrent();

				//Send the command
				byte[] command = new byte[1];
				command[0] = Convert.ToByte('T');

				DeviceComVersion2DeviceInfo devinfo_command = new DeviceComVersion2DeviceInfo(Device);
				// This must finish before Start below, because it runs its own exchange on the
				// stream. Its NumPorts and NumChannels fix the field layout: for example, 2 ports
				// with 3 channels gives fields 1 to 6 as samples, 7 to 12 as alarms and 13 as the
				// battery.
				DeviceInfo devinfo = (DeviceInfo)devinfo_command.Download(stream, cache);

				Start(command, 1);

				WaitForLine(0, timeout);

				int i = 0;
				string[] parts = Tokens.GetLine(0).Split(',');

				//Discard the first word
				if (parts.Count() <= i || parts[i].Length < 1 || parts[i][0] != 'T')
				{
					AddError("Expected the first character to be 'T'\n");
					CheckErrors();
				}

				//Unless all the parts of the time are valid then forget the clock time
				string word = parts[i].Substring(1);
				string errs = "Unable to parse time from string" + word + "\n";
				// The 12 characters after 'T' are read as YYMMDDhhmmss, two digits each, with the
				// year counted from 2000. A shorter word, or any part DateTime rejects, leaves
				// Clock unset and keeps the error text in errs.
				if (word.Length >= 12)
				{
					try
					{
						//Year, Month, Day, Hours, Minutes, Seconds
						curr.Clock = new DateTime(2000 + Convert.ToInt32(word.Substring(0, 2)),
							   Convert.ToInt32(word.Substring(2, 2)),
							   Convert.ToInt32(word.Substring(4, 2)),
							   Convert.ToInt32(word.Substring(6, 2)),
							   Convert.ToInt32(word.Substring(8, 2)),
							   Convert.ToInt32(word.Substring(10, 2)));
						errs = "";
					}
					catch { }
				}
				i++;

				AddError(errs);

				// Samples are ordered port by port, with all channels of a port listed together.
				// An empty field creates no value, but i still advances.
				for (int port = 0; port < devinfo.NumPorts; port++)
				{
					for (int channel = 0; channel < devinfo.NumChannels; channel++)
					{
						if (parts.Count() <= i)
						{
							AddError("Stopped getting data instead of sample for port " + port.ToString() + " channel " + channel.ToString() + "\n");
							CheckErrors();
						}
						word = parts[i].Trim();
						if (word.Length > 0)
						{
							DeviceCurrentValue val = curr.GetValue(port, channel);
							if (val == null)
								val = new DeviceCurrentValue();

							bool use_fahrenheit = false;
							val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;

							// The unit suffix sets the channel type: '%' means humidity, '^F' or
							// '^C' means temperature, and anything else stays unknown and is
							// parsed as is. For example, "21.5 ^C" becomes 21.5 with type
							// temperature.
							if (word.Substring(word.Length - 1) == "%")
							{
								val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;
								word = word.Substring(0, word.Length - 1).Trim();
							}
							else
							if (word.Length > 1)
							{
								if (word.Substring(word.Length - 2) == "^F")
								{
									use_fahrenheit = true;
									val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
									word = word.Substring(0, word.Length - 2).Trim();
								}
								else
								if (word.Substring(word.Length - 2) == "^C")
								{
									val.ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
									word = word.Substring(0, word.Length - 2).Trim();
								}
							}

							// A field that is only a suffix, such as "%", leaves nothing to parse
							// and is reported, but the value is still stored with its type.
							if (word.Length == 0) {
								AddError("Expected a value string with non-zero length for port " + port.ToString() + " channel " + channel.ToString() + "\n");
							}
							else
							{
								try
								{
									val.Value = Convert.ToDouble(word, CultureInfo.InvariantCulture);
									if (use_fahrenheit)
									{
										// An extra 32.0 is added before conversion for firmware
										// 2.2.x with x up to 17, or for any minor version 3 with
										// patch 0 or less; a trailing 'G' on the patch is dropped
										// first. For example, "2.2.15G" qualifies and "2.2.18"
										// does not. Any other shape, or a part that is not a
										// number, skips this adjustment silently.
										string[] fw_version = devinfo.FirmwareVersion.Trim().Split('.');
										if (fw_version.Count() == 3)
										{
											//special thanks to Microchip for an exception 
											//lets hardcode some firmware comparisons shall we
											try
											{
												int fw_MajVer = Convert.ToInt32(fw_version[0]),
													fw_MinVer = Convert.ToInt32(fw_version[1]);
												if (fw_version[2][fw_version[2].Length - 1] == 'G')
													fw_version[2] = fw_version[2].Substring(0, fw_version[2].Length - 1);
												int fw_BugVer = Convert.ToInt32(fw_version[2]);
												if ((fw_MajVer == 2 && fw_MinVer == 2 && fw_BugVer <= 17) || (fw_MinVer == 3 && fw_BugVer <= 0))
													val.Value += 32.0;
											}
											catch
											{
											}
										}
										val.Value = Temperature.FahrenheitToCelsius(val.Value);
									}
								}
								catch (Exception err)
								{
									AddError(("Unable to parse value from string " + word + ": " + err.Message + "\n"));
								}
							}
							curr.SetValue(port, channel, val);
						}
						i++;
					}
				}

				// Alarm letters follow all the samples in the same order and are merged into that
				// slot's existing value: 'L' means low, 'H' high and 'N' neither.
				for (int port = 0; port < devinfo.NumPorts; port++)
				{
					for (int channel = 0; channel < devinfo.NumChannels; channel++)
					{
						if (parts.Count() <= i)
						{
							AddError("Stopped getting data instead of alarm state for port " + port.ToString() + " channel " + channel.ToString() + "\n");
							CheckErrors();
						}
						word = parts[i].Trim();
						if (word.Length > 0)
						{
							DeviceCurrentValue val = curr.GetValue(port, channel);
							if (val == null)
								val = new DeviceCurrentValue();
							errs = "Unable to parse alarm state from string " + word + " for port " + port.ToString() + " channel " + channel.ToString() + "\n";
							if (word.Length != 1)
								AddError(errs);
							else
							{
								if (word == "L")
									val.Alarm = AlarmLimit.LOW;
								else if (word == "H")
									val.Alarm = AlarmLimit.HIGH;
								else if (word == "N")
									val.Alarm = AlarmLimit.NEITHER;
								else
									AddError(errs);
							}
							curr.SetValue(port, channel, val);
						}
						i++;

					}
				}

				// An empty battery field leaves Battery unset.
				if (parts.Count() <= i)
				{
					AddError("Stopped getting data instead of battery state\n");
					CheckErrors();
				}
				word = parts[i].Trim();
				if (word.Length > 0)
				{
					errs = "Unable to parse battery state from string " + word + "\n";
					if (word.Length != 1)
						AddError(errs);
					else if (word == "G")
						curr.Battery = DeviceCurrent.BatteryState.GOOD;
					else if (word == "L")
						curr.Battery = DeviceCurrent.BatteryState.LOW;
					else
						AddError(errs);
				}
				i++;

				CheckErrors();
			}
			catch (Exception e)
			{
				// Only the exact type DeviceComParseException is absorbed; subclasses and all
				// other exceptions are logged and rethrown.
				if (e.GetType() != typeof(DeviceComParseException))
				{
					Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
					throw;
				}
			}
			finally
			{
				try
				{
					// A failure in End is only logged, so it cannot hide the result or an
					// exception already in flight.
					End();
				}
				catch (Exception e)
				{
					Debug.log("Unexpected exception caught: " + e.Message + Environment.NewLine + e.StackTrace);
				}
			}
			return curr;
		}
	}
}
