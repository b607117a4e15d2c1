/*
 * Holds a device's live readings: a clock, a battery state, and a sparse port-by-channel grid of
 * DeviceCurrentValue entries. SetValue grows the grid with null placeholders as needed. NumPorts,
 * NumChannels and GetValue return 0 or null for an unset slot or a port or channel past the end,
 * where a direct read would throw. Clock and Value throw when read before being set, so callers
 * test ClockKnown or ValueKnown first, as ToString does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TView
{
    #region DeviceCurrentValue class
    public class DeviceCurrentValue : DeviceDownloadInfo
    {
        /// <summary>
        /// Backing field for Value; meaningful only while ValueKnown is true.
        /// </summary>
        double _value;

        public bool ValueKnown;
        public DeviceChannelType ChannelType;
        public AlarmLimit Alarm;

        /// <summary>
        /// Setting marks the value known; clearing the public ValueKnown field makes reads throw
        /// again.
        /// </summary>
        public double Value { 
            get {
                if (!ValueKnown) throw new Exception("You're attempting to get a value where none has been set.");
                return _value; 
            } 
            set {
                _value = value;
                ValueKnown = true;
            } 
        }

        public DeviceCurrentValue()
            : base()
        {
            ValueKnown = false;
            ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
            Alarm = AlarmLimit.NEITHER;
        }
    }
    #endregion

    public class DeviceCurrent : DeviceDownloadInfo
    {
        public enum BatteryState { LOW = 0, GOOD = 1, UNKNOWN = 2 };

        DateTime _clock;

        public bool ClockKnown;
        /// <summary>
        /// Outer index is port, inner is channel; null at either level means unset. Stays null
        /// until the first SetValue.
        /// </summary>
        List<List<DeviceCurrentValue>> Values;
        public BatteryState Battery;

        public DateTime Clock
        {
            get
            {
                if (!ClockKnown) throw new Exception("You're attempting to read the clock value where none has been set.");
                return _clock;
            } set
            {
                _clock = value;
                ClockKnown = true;
            }
        }

        public int NumPorts()
        {
            if (Values == null) return 0;
            return Values.Count<List<DeviceCurrentValue>>();
        }

        public int NumChannels(int port)
        {
            if (Values == null || port >= Values.Count<List<DeviceCurrentValue>>() || Values[port] == null) return 0;
            return Values[port].Count<DeviceCurrentValue>();
        }

        public DeviceCurrentValue GetValue(int port, int channel)
        {
            if (Values == null || Values.Count <= port || Values[port] == null || Values[port].Count <= channel || Values[port][channel] == null) return null;
            return Values[port][channel];
        }

        /// <summary>
        /// Pads with nulls so any index can be written: on an empty object, SetValue(2, 1, v)
        /// leaves ports [null, null, [null, v]], so NumPorts is 3 and NumChannels(0) is 0.
        /// </summary>
        public void SetValue(int port, int channel, DeviceCurrentValue value)
        {
            if (Values == null) Values = new List<List<DeviceCurrentValue>>();
            while (Values.Count <= port) Values.Add(null);
            if (Values[port] == null) Values[port] = new List<DeviceCurrentValue>();
            while (Values[port].Count <= channel) Values[port].Add(null);
            Values[port][channel] = value;
        }

        public DeviceCurrent()
            : base()
        {
            ClockKnown = false;
            Values = null;
            Battery = BatteryState.UNKNOWN;
        }

        /// <summary>
        /// Puts a port's whole channel list back to null while keeping the port count; a port past
        /// the end is ignored.
        /// </summary>
        public void ResetPort(int port)
        {
            if (Values != null && Values.Count > port) Values[port] = null;
        }

        public override string ToString()
        {
            string str = "";
            // Year 1 is DateTime's default year, so a clock that was set to default(DateTime) is
            // still left out.
            if (ClockKnown && Clock.Year != 1) str += Clock.ToString() + "\n";
            if (Values != null)
            {
                str += "Current:\n";
                for (int i = 0; i < Values.Count; i++)
                {
                    // A port whose channel list is null is skipped entirely; within a printed
                    // port, each channel shows its value or "None".
                    if (Values[i] == null) continue;
                    str += "Sensor " + i.ToString() + ":";
                    for (int j = 0; j < Values[i].Count; j++)
                    {
                        str += " channel " + j.ToString() + ":";
                        if (Values[i][j] != null && Values[i][j].ValueKnown) str += " " + Values[i][j].Value;
                        else str += " None";
                    }
                    str += "\n";
                }
                str += "Alarms:\n";
                for (int i = 0; i < Values.Count; i++)
                {
                    if (Values[i] == null) continue;
                    str += "Sensor " + i.ToString() + ":";
                    for (int j = 0; j < Values[i].Count; j++)
                    {
                        // The alarm state prints even when the value is unknown, since the two are
                        // independent fields.
                        str += " " + (Values[i][j] != null ? Values[i][j].Alarm.ToString() : "None");
                    }
                    str += "\n";
                }
            }
            str += "Battery: " + Battery.ToString() + "\n";
            return str;
         }
    }
}
