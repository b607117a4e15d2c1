/*
 * Holds a device's alarm configuration as read from a download and renders it as readable
 * multi-line text. A DeviceAlarmInfo owns an AC alarm flag and an ordered list of SensorData
 * records. Each record is in one of three states: no data, disabled, or enabled with a relay
 * duration and a list of per-channel ChannelData limits. Callers build the object by adding
 * sensors in order and setting Known. ToString then numbers sensors and channels from 1 in that
 * order and converts temperature limits to the current display unit.
 */
using System;
using System.Collections.Generic;
using ZedGraph;

namespace TView
{
    public class DeviceAlarmInfo : DeviceDownloadInfo
    {
        /// <summary>
        /// Gates ToString: while false, every other setting is ignored and only a fixed "unknown"
        /// line is produced.
        /// </summary>
        public bool Known;

        bool ac_enabled;
        /// <summary>
        /// Sensor records in the order AddSensor received them; a record's list position gives the
        /// 1-based sensor number that ToString prints.
        /// </summary>
        List<SensorData> sensor_data;

        /// <summary>
        /// One channel's low and high alarm thresholds, each paired with the seconds the reading
        /// must stay beyond it; the values change only together, through SetData.
        /// </summary>
        public class ChannelData
        {
            DeviceChannelType channel_type;
            /// <summary>
            /// Stored as given; for temperature channels ToString treats it as Celsius and converts
            /// it only for display.
            /// </summary>
            float min_limit;
            uint min_seconds;
            float max_limit;
            uint max_seconds;

            public ChannelData()
            {
                channel_type = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
                min_limit = (float)0.0;
                min_seconds = 0;
                max_limit = (float)0.0;
                max_seconds = 0;
            }
            public DeviceChannelType ChannelType { get { return channel_type; } }
            public float MinLimit { get { return min_limit; } }
            public uint MinTimeout { get { return min_seconds; } }
            public float MaxLimit { get { return max_limit; } }
            public uint MaxTimeout { get { return max_seconds; } }

            public void SetData(DeviceChannelType channel_type,
                float min_limit, uint min_timeout,
                float max_limit, uint max_timeout)
            {
                this.channel_type = channel_type;
                this.min_limit = min_limit;
                this.min_seconds = min_timeout;
                this.max_limit = max_limit;
                this.max_seconds = max_timeout;
            }
        }

        /// <summary>
        /// Three-state sensor record: no data (Data false), disabled (Data true, Enabled false), or
        /// enabled (both true); only the enabled state's relay length and channels are printed.
        /// </summary>
        public class SensorData
        {
            bool data;
            bool enabled;
            uint relay_length;  // in seconds
            List<ChannelData> channel_data;

            public SensorData()
            {
                data = false;
                enabled = false;
                relay_length = 0;
                channel_data = new List<ChannelData>();
            }

            public bool Data { get { return data; } }
            public bool Enabled { get { return enabled; } }
            /// <summary>
            /// The only field with a public setter; every state setter resets it to zero, so assign
            /// it after choosing the state.
            /// </summary>
            public uint RelayLength { get { return relay_length; } set { this.relay_length = value; } }
            public List<ChannelData> ChannelDataList { get { return channel_data; } }
            /// <summary>
            /// Each state setter also replaces the channel list with a new empty one, so add
            /// channels to ChannelDataList after choosing the state; a list reference taken earlier
            /// is no longer the sensor's.
            /// </summary>
            public void SetNoData()
            {
                data = false;
                enabled = false;
                relay_length = 0;
                channel_data = new List<ChannelData>();
            }

            public void SetEnabled()
            {
                data = true;
                enabled = true;
                relay_length = 0;
                channel_data = new List<ChannelData>();
            }

            public void SetDisabled()
            {
                data = true;
                enabled = false;
                relay_length = 0;
                channel_data = new List<ChannelData>();
            }
        }

        public DeviceAlarmInfo()
            : base()
        {
            Known = false;
            ac_enabled = false;
            sensor_data = new List<SensorData>();
        }

        public bool AC_Enabled { get { return ac_enabled; } set { ac_enabled = value; } }

        public void AddSensor(SensorData data)
        {
            sensor_data.Add(data);
        }
        public List<SensorData> SensorDataList { get { return sensor_data; } }

        /// <summary>
        /// Splits a second count into zero-padded hours:minutes:seconds without capping hours at
        /// 24: 3725 gives 01:02:05, 90000 gives 25:00:00, and 100 or more hours print three digits.
        /// </summary>
        public static string SecondsToString(uint seconds)
        {
            uint hours = seconds / 3600;
            seconds = seconds % 3600;
            uint minutes = seconds / 60;
            seconds = seconds % 60;
            return hours.ToString("D2") + ":" + minutes.ToString("D2") + ":" + seconds.ToString("D2");
        }

        public override string ToString()
        {
            if (!Known) return "Unknown alarm settings";
            string str = "";
            if (AC_Enabled) str += "AC alarm enabled" + Environment.NewLine;
            else str += "AC alarm disabled" + Environment.NewLine;
            int sensor_index = 1;
            foreach (SensorData data in SensorDataList)
            {
                str += "Sensor " + sensor_index.ToString() + ": ";
                sensor_index++;
                // Data is tested before Enabled, so a sensor without data reads "no data" whatever
                // its enabled flag says.
                if (!data.Data) str += "no data" + Environment.NewLine;
                else if (!data.Enabled) str += "alarm disabled" + Environment.NewLine;
                else
                {
                    str += "close relay for " + SecondsToString(data.RelayLength) + Environment.NewLine;
                    int index = 1;
                    foreach (ChannelData channel in data.ChannelDataList)
                    {
                        // A null entry is skipped without advancing index, so printed channel
                        // numbers count only non-null entries.
                        if (channel == null) continue;
                        float cmin = channel.MinLimit;
                        float cmax = channel.MaxLimit;
                        string smin;
                        string smax;
                        if (channel.ChannelType == DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE)
                        {
                            // Limits stored in Celsius follow the global display setting; channels
                            // of other types print raw numbers with no unit.
                            if (Temperature.Instance.Setting == Temperature.Units.FAHRENHEIGHT)
                            {
                                smin = Temperature.CelsiusToFahrenheit(channel.MinLimit).ToString() + "F";
                                smax = Temperature.CelsiusToFahrenheit(channel.MaxLimit).ToString() + "F";
                            }
                            else
                            {
                                smin = channel.MinLimit.ToString() + "C";
                                smax = channel.MaxLimit.ToString() + "C";
                            }
                        }
                        else
                        {
                            smin = channel.MinLimit.ToString();
                            smax = channel.MaxLimit.ToString();
                        }
                        // Each channel prints a header line, then a below-minimum line and an
                        // above-maximum line, each with its hold time.
                        str += "  Channel " + index.ToString() + ": " + Environment.NewLine;
                        str += "    " + DeviceChannelTypeConvert.Name(channel.ChannelType) + " < " + smin + " for " + SecondsToString(channel.MinTimeout) + Environment.NewLine;
                        str += "    " + DeviceChannelTypeConvert.Name(channel.ChannelType) + " > " + smax + " for " + SecondsToString(channel.MaxTimeout) + Environment.NewLine;
                        index++;
                    }
                }
            }
            return str;
        }
    }
}
