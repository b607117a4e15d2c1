/*
 * Holds device and sensor metadata and moves it to and from XML. Channel type enums are turned
 * into display names and units, and legacy channel type names are mapped onto the current enum.
 * DeviceInfo describes a device with field-by-field value equality. DeviceSensorInfo,
 * DeviceSensorChannelInfo and DeviceSensorCalibrationPoint form a tree read by nested
 * constructors: each takes the reader positioned on its own start tag, reads child elements until
 * it meets its closing tag, and hands Channel and CalibrationPoint children to the next level
 * down. Each Write emits only the child elements, so the caller writes the enclosing element
 * around it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;


namespace TView {
    // public string Name(type)
    // public string Units(type)

    public class DeviceChannelTypeConvert {

        /// <summary>
        /// Maps a channel type to its display label. Unknown yields the label "Units" and None
        /// yields an empty string. Any value that is not one of the four named members, such as an
        /// integer cast to the enum, yields "Invalid". DeviceSensorChannelInfo.ToString uses this
        /// for its ChannelType line.
        /// </summary>
        public static string Name(DeviceChannelType type) {
            switch (type) {
                case DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN:
                    return "Units";
                case DeviceChannelType.DEVICE_CHANNEL_TYPE_NONE:
                    return "";
                case DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE:
                    return "Temperature";
                case DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY:
                    return "Humidity";
                default:
                    return "Invalid";
            }
        }
        /// <summary>
        /// Gives the unit text for a channel type: "Degrees" for temperature, "%" for humidity,
        /// empty for Unknown and None, and "Invalid" for any value outside the four named members.
        /// </summary>
        public static string Units(DeviceChannelType type) {
            switch (type) {
                case DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN:
                    return "";
                case DeviceChannelType.DEVICE_CHANNEL_TYPE_NONE:
                    return "";
                case DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE:
                    return "Degrees";
                case DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY:
                    return "%";
                default:
                    return "Invalid";
            }
        }
        /// <summary>
        /// Translates a legacy channel type one for one to the current member of the same meaning,
        /// for example TVIEW_CHANNEL_TYPE_TEMPERATURE becomes DEVICE_CHANNEL_TYPE_TEMPERATURE. The
        /// XML reader of DeviceSensorChannelInfo calls this when a ChannelType text is not a
        /// current member name. A legacy value with no case here throws, and that exception reaches
        /// the reader's wrapper.
        /// </summary>
        public static DeviceChannelType ObsoleteChannelTypeToDeviceChannelType(ObsoleteChannelType old_type) {
            switch (old_type) {
                case ObsoleteChannelType.TVIEW_CHANNEL_TYPE_UNKNOWN:
                    return DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
                case ObsoleteChannelType.TVIEW_CHANNEL_TYPE_NONE:
                    return DeviceChannelType.DEVICE_CHANNEL_TYPE_NONE;
                case ObsoleteChannelType.TVIEW_CHANNEL_TYPE_TEMPERATURE:
                    return DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE;
                case ObsoleteChannelType.TVIEW_CHANNEL_TYPE_HUMIDITY:
                    return DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY;
                default:
                    throw new Exception("Unknown channel type " + old_type.ToString());
            }
        }

    }


    // public DeviceDownloadInfo()

    public class DeviceDownloadInfo {

        /// <summary>
        /// Returns the runtime type name, as Object.ToString does. The class adds no state and
        /// serves as the common base of DeviceInfo and DeviceSensorInfoList.
        /// </summary>
        public override string ToString() {
            return base.ToString();
        }

    }


    // public DeviceInfo()
    // public override string ToString()

    public class DeviceInfo : DeviceDownloadInfo, IEquatable<DeviceInfo> {

        /// <summary>
        /// Fields start at placeholder values: unknown device type, no firmware or serial text,
        /// memory size -1, and two ports and two channels until overwritten.
        /// </summary>
        public DeviceInfo()
        {
            DeviceType = DeviceType.Unknown;
            FirmwareVersion = null;
            SerialNumber = null;
            MemorySize = -1;
            NumPorts = 2;
            NumChannels = 2;
        }

        /// <summary>
        /// Builds one line per field joined by Environment.NewLine, with no trailing newline. Null
        /// strings concatenate as empty text.
        /// </summary>
        public override string ToString() {
            return
                "Device type: " + DeviceType.ToString() + Environment.NewLine +
                "Firmware Version: " + FirmwareVersion + Environment.NewLine +
                "Serial Number: " + SerialNumber + Environment.NewLine +
                "Memory size: " + MemorySize.ToString() + Environment.NewLine +
                "Num ports: " + NumPorts.ToString() + Environment.NewLine +
                "Num channels: " + NumChannels.ToString();
        }

        /// <summary>
        /// Two DeviceInfo values are equal only when their runtime types match exactly and all six
        /// fields match. Strings compare by content, so two separately built objects with the same
        /// text are equal.
        /// </summary>
        public bool Equals(DeviceInfo other) {

            // Casting null selects the overloaded operator below. When other is null, its
            // null-left branch returns true. When other is non-null, it calls other.Equals(null),
            // which lands in that same null-left branch, gets true and returns false, so this
            // check ends after one extra call.
            if ((other == (DeviceInfo)null) ||
                (GetType() != other.GetType())
            ) return false;

            if (DeviceType != other.DeviceType ||
                FirmwareVersion != other.FirmwareVersion ||
                SerialNumber != other.SerialNumber ||
                MemorySize != other.MemorySize ||
                NumPorts != other.NumPorts ||
                NumChannels != other.NumChannels
            ) return false;

            return true;
        }

        /// <summary>
        /// A null argument goes to Object.Equals, which is false for a non-null this. An object of
        /// another type becomes null through the as cast, so the typed Equals returns false.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null)
                return base.Equals(obj);
            return Equals(obj as DeviceInfo);
        }

        /// <summary>
        /// A null left operand cannot call Equals, so it goes to Object.Equals, which is true only
        /// when both sides are null. Otherwise the typed Equals decides, including its exact-type
        /// check. The cast to object makes the null test a reference comparison instead of a
        /// recursive call to this operator.
        /// </summary>
        public static bool operator ==(DeviceInfo device_info_1, DeviceInfo device_info_2) {
            if ((object)device_info_1 == null)
                return Object.Equals(device_info_1, device_info_2);
            return device_info_1.Equals(device_info_2);
        }

        /// <summary>
        /// Mirror of ==, negating the same two branches so the two operators never disagree.
        /// </summary>
        public static bool operator !=(DeviceInfo device_info_1, DeviceInfo device_info_2) {
            if ((object)device_info_1 == null)
                return !Object.Equals(device_info_1, device_info_2);
            return !device_info_1.Equals(device_info_2);
        }

        /// <summary>
        /// Uses three of the six compared fields. Equal objects still share a hash code because
        /// Equals checks these three as well. The sum wraps on overflow in the default unchecked
        /// context.
        /// </summary>
        public override int GetHashCode() {
            return DeviceType.GetHashCode()+FirmwareVersion.GetHashCode()+SerialNumber.GetHashCode();
        }

        public DeviceType DeviceType;
        public string FirmwareVersion;
        public string SerialNumber;
        /// <summary>
        /// -1 marks a size not yet known, as set in the constructor.
        /// </summary>
        public int MemorySize;
        public int NumPorts;
        public int NumChannels;

    }


    // public DeviceSensorInfo()
    // public DeviceSensorInfo(reader, version)
    // public void Write(writer, version)
    // public override string ToString()
    // public bool IsSensorConnected

    public class DeviceSensorInfo {

        /// <summary>
        /// Default state before any data: no model or serial, and Calibrated at the year-9999
        /// marker that CalibrationIsKnown reads as unknown. The channel list is empty, SamplePeriod
        /// is -1, StorePeriod is 0 so NumSamples reports 0, both times are at the current clock,
        /// and there are no warnings.
        /// </summary>
        public DeviceSensorInfo()
        {
            Model = null;
            SerialNumber = null;
            Calibrated = new DateTime(9999, 1, 1);
            Channels = new List<DeviceSensorChannelInfo>();
            SamplePeriod = -1;
            StorePeriod = 0;
            StartTime = DateTime.Now;
            LastTime = DateTime.Now;
            Warnings = "";
        }

        /// <summary>
        /// Reads a sensor description with the reader on the parent start tag. The same defaults as
        /// the default constructor are set first, so any element absent from the XML keeps them.
        /// The loop then takes each recognised child by name. For a simple value it reads on to the
        /// first Text node, converts it, and leaves the reader on the child's end tag, which the
        /// next outer Read steps over. The version argument is only passed down to each channel.
        /// </summary>
        public DeviceSensorInfo(System.Xml.XmlReader reader, int version)
        {
            Model = null;
            SerialNumber = null;
            Calibrated = new DateTime(9999, 1, 1);
            Channels = new List<DeviceSensorChannelInfo>();
            SamplePeriod = -1;
            StorePeriod = 0;
            StartTime = DateTime.Now;
            LastTime = DateTime.Now;
            Warnings = "";
            // done turns true at the first end tag met at this level, which is the parent's
            // closing tag because each handled child consumes its own. Any end tag reached here,
            // including one from an element not handled below, ends the read.
            bool done = false;
            while(!done && reader.Read()) {
                switch(reader.NodeType) {
                    case System.Xml.XmlNodeType.Element:
                        if(reader.Name == "Model") {
                            bool done_name = false;
                            // An element with no text gives an EndElement first, so Model keeps
                            // its default.
                            while(!done_name && reader.Read()) {
                                switch(reader.NodeType) {
                                    case System.Xml.XmlNodeType.Text:
                                        // ReadContentAsString reads the text and moves to the next
                                        // non-text node, here the Model end tag.
                                        Model = reader.ReadContentAsString();
                                        done_name = true;
                                        break;
                                    case System.Xml.XmlNodeType.EndElement:
                                        done_name = true;
                                        break;
                                }
                            }
                        } else if(reader.Name == "SerialNumber") {
                            bool done_sn = false;
                            while(!done_sn && reader.Read()) {
                                switch(reader.NodeType) {
                                    case System.Xml.XmlNodeType.Text:
                                        SerialNumber = reader.ReadContentAsString();
                                        done_sn = true;
                                        break;
                                    case System.Xml.XmlNodeType.EndElement:
                                        done_sn = true;
                                        break;
                                }
                            }
                        } else if(reader.Name == "Calibrated") {
                            bool done_last = false;
                            while(!done_last && reader.Read()) {
                                switch(reader.NodeType) {
                                    case System.Xml.XmlNodeType.Text:
                                        // Parsed with the XML date-time rules, matching the
                                        // WriteValue(DateTime) that Write uses.
                                        Calibrated = reader.ReadContentAsDateTime();
                                        done_last = true;
                                        break;
                                    case System.Xml.XmlNodeType.EndElement:
                                        done_last = true;
                                        break;
                                }
                            }
                        } else if(reader.Name == "Channel") {
                            // The channel constructor stops on the Channel end tag, so the next
                            // outer Read moves past it. Channels are kept in document order.
                            try {
                                DeviceSensorChannelInfo new_channel = new DeviceSensorChannelInfo(reader, version);
                                Channels.Add(new_channel);
                            } catch(Exception e) {
                                // Only the message text of the caught exception is carried over.
                                // The channel constructor already adds the same prefix, so a
                                // channel failure shows this line twice before its cause.
                                throw new Exception("Unable to parse sensor channel info\n" + e.Message);
                            }
                        } else if(reader.Name == "SamplePeriod") {
                            bool done_period= false;
                            while(!done_period && reader.Read()) {
                                switch(reader.NodeType) {
                                    case System.Xml.XmlNodeType.Text:
                                        // Non-integer text makes ReadContentAsInt throw, and
                                        // nothing in this constructor catches it, so it leaves
                                        // without a prefix.
                                        SamplePeriod = reader.ReadContentAsInt();
                                        done_period = true;
                                        break;
                                    case System.Xml.XmlNodeType.EndElement:
                                        done_period = true;
                                        break;
                                }
                            }
                        } else if(reader.Name == "StorePeriod") {
                            bool done_period= false;
                            while(!done_period && reader.Read()) {
                                switch(reader.NodeType) {
                                    case System.Xml.XmlNodeType.Text:
                                        StorePeriod = reader.ReadContentAsInt();
                                        done_period = true;
                                        break;
                                    case System.Xml.XmlNodeType.EndElement:
                                        done_period = true;
                                        break;
                                }
                            }
                        } else if(reader.Name == "StartTime") {
                            bool done_start = false;
                            while(!done_start && reader.Read()) {
                                switch(reader.NodeType) {
                                    case System.Xml.XmlNodeType.Text:
                                        try {
                                            StartTime = reader.ReadContentAsDateTime();
                                        } catch(Exception e) {
                                            // A bad date is rethrown with the reader's current
                                            // Value and the parser's message; only that text is
                                            // kept.
                                            throw new Exception("Unable to parse start time from " + reader.Value + "\n" + e.Message);
                                        }
                                        done_start = true;
                                        break;
                                    case System.Xml.XmlNodeType.EndElement:
                                        done_start = true;
                                        break;
                                }
                            }
                        } else if(reader.Name == "LastTime") {
                            bool done_last = false;
                            while(!done_last && reader.Read()) {
                                switch(reader.NodeType) {
                                    case System.Xml.XmlNodeType.Text:
                                        try {
                                            LastTime = reader.ReadContentAsDateTime();
                                        } catch(Exception e) {
                                            throw new Exception("Unable to parse last time from " + reader.Value + "\n" + e.Message);
                                        }
                                        done_last = true;
                                        break;
                                    case System.Xml.XmlNodeType.EndElement:
                                        done_last = true;
                                        break;
                                }
                            }
                        } else if(reader.Name == "Warnings") {
                            bool done_warn = false;
                            while(!done_warn && reader.Read()) {
                                switch(reader.NodeType) {
                                    case System.Xml.XmlNodeType.Text:
                                        // Warnings saved by Write come back here, so text appended
                                        // by NumSamples survives a save and reload.
                                        Warnings = reader.ReadContentAsString();
                                        done_warn = true;
                                        break;
                                    case System.Xml.XmlNodeType.EndElement:
                                        done_warn = true;
                                        break;
                                }
                            }
                        }
                        break;
                    case System.Xml.XmlNodeType.EndElement:
                        done = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the sensor's fields as child elements in a fixed order, with each channel inside
        /// its own Channel element through DeviceSensorChannelInfo.Write. The caller must already
        /// have opened the enclosing element and must close it afterwards. The reader matches
        /// elements by name, so order matters only among channels, which are read back in the order
        /// written.
        /// </summary>
        public void Write(System.Xml.XmlWriter writer, int version) {
            writer.WriteStartElement("Model");
            writer.WriteString(Model);
            writer.WriteEndElement();
            writer.WriteStartElement("SerialNumber");
            writer.WriteString(SerialNumber);
            writer.WriteEndElement();
            writer.WriteStartElement("Calibrated");
            writer.WriteValue(Calibrated);
            writer.WriteEndElement();
            for(int i = 0;i < Channels.Count;++i) {
                writer.WriteStartElement("Channel");
                Channels[i].Write(writer, version);
                writer.WriteEndElement();
            }
            writer.WriteStartElement("SamplePeriod");
            writer.WriteValue(SamplePeriod);
            writer.WriteEndElement();
            writer.WriteStartElement("StorePeriod");
            writer.WriteValue(StorePeriod);
            writer.WriteEndElement();
            writer.WriteStartElement("SerialNumber");
            writer.WriteString(SerialNumber);
            writer.WriteEndElement();
            writer.WriteStartElement("StartTime");
            writer.WriteValue(StartTime);
            writer.WriteEndElement();
            writer.WriteStartElement("LastTime");
            writer.WriteValue(LastTime);
            writer.WriteEndElement();
            // Warnings is left out when empty, so a reload keeps the constructor's empty default.
            if(Warnings != "") {
                writer.WriteStartElement("Warnings");
                writer.WriteString(Warnings);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Marks the sensor as having no calibration by storing DateTime.MinValue, whose year 1 is
        /// what CalibrationDone tests. This is kept distinct from the year-9999 unknown marker.
        /// </summary>
        public void CalibrationNone()
        {
            Calibrated = new DateTime(1, 1, 1);
        }

        /// <summary>
        /// False only for the year-9999 marker set by the constructors. Any other date counts as
        /// known, including the year-1 marker set by CalibrationNone.
        /// </summary>
        public bool CalibrationIsKnown()
        {
            if(Calibrated.Year == 9999) return false;
            else return true;
        }

        /// <summary>
        /// False only for the year-1 marker from CalibrationNone. The year-9999 unknown marker also
        /// returns true, so this tells whether calibration was done only once CalibrationIsKnown is
        /// true.
        /// </summary>
        public bool CalibrationDone()
        {
            if(Calibrated.Year == 1) return false;
            else return true;
        }

        /// <summary>
        /// Counts stored samples from StartTime to LastTime, counting both ends. With StorePeriod
        /// 60 and a span from 10:00:00 to 10:10:00, the span is 600 seconds and the count is 600 /
        /// 60 + 1 = 11. A 610-second span is not a multiple, so a warning is appended and the span
        /// is trimmed to 600, again giving 11. Equal times give 1.
        /// </summary>
        public int NumSamples() {
            // Returns no samples when the store period is zero or negative, which also keeps the
            // modulo and division below from dividing by zero, or when the times run backwards.
            if(StorePeriod <= 0 || LastTime < StartTime) return 0;
            TimeSpan ts;
            // A failure here is recorded in Warnings rather than thrown, and the count falls back
            // to 0.
            try {
                ts = LastTime.Subtract(StartTime);
            } catch(Exception e) {
                Warnings += "Warning: Unable to subtract " + StartTime.ToString() + " from " + LastTime.ToString() + Environment.NewLine + e.ToString();
                return 0;
            }
            // Rounds to the nearest whole second so sub-second jitter does not spoil the multiple
            // check: 599.6 seconds plus 0.5 truncates to 600.
            int period = (int)(ts.TotalSeconds + 0.5);
            // Each call that meets a non-multiple span appends another warning, so repeated calls
            // lengthen Warnings.
            if(period % StorePeriod != 0) {
                Warnings += "Warning: Timespan is " + period.ToString() + " seconds, which is not a multiple of " + (StorePeriod).ToString()+Environment.NewLine;
                period -= period % StorePeriod;
            }
            return period / StorePeriod + 1;
        }

        /// <summary>
        /// Returns a single "No data available" line when Model is empty. Otherwise it writes one
        /// line per field, puts each channel's multi-line text after Calibrated, and appends any
        /// warnings last as stored.
        /// </summary>
        public override string ToString() {
            if(Model.ToString() == "")
                return "No data available" + Environment.NewLine;
            string ret =
                "Model: " + Model.ToString() + Environment.NewLine +
                "SerialNumber: " + SerialNumber.ToString() + Environment.NewLine +
                "Calibrated: "+Calibrated.ToString()+Environment.NewLine;
            for(int i = 0;i < Channels.Count;++i)
                ret += Channels[i].ToString() + Environment.NewLine;
            ret +=
                "SamplePeriod: " + SamplePeriod.ToString() + Environment.NewLine +
                "StorePeriod: " + StorePeriod.ToString() + Environment.NewLine +
                "StartTime: " + StartTime.ToString() + Environment.NewLine +
                "LastTime: " + LastTime.ToString() + Environment.NewLine;
            if(Warnings.Length > 0)
                ret += Warnings;
            return ret;

        }

        /// <summary>
        /// Only an exact empty Model string counts as no sensor attached.
        /// </summary>
        public bool IsSensorConnected {
            get {
                if(Model == "") return false;
                return true;
            }
        }

        public string Model;
        public string SerialNumber;
        /// <summary>
        /// Calibration date, or one of two markers: year 9999 for unknown and year 1 for none.
        /// </summary>
        public DateTime Calibrated;
        public List<DeviceSensorChannelInfo> Channels;
        public int SamplePeriod;
        /// <summary>
        /// Seconds between stored samples, since NumSamples divides a span in seconds by it.
        /// </summary>
        public int StorePeriod;

        public DateTime StartTime;
        public DateTime LastTime;
        /// <summary>
        /// Free text. NumSamples appends to it, and Write saves it only when it is non-empty.
        /// </summary>
        public string Warnings;

    }


    // public DeviceSensorInfoList()
    // public DeviceSensorInfo this[int index]
    // public DeviceSensorInfo[] SensorInfo
    // public int Count()
    // public IEnumerator GetEnumerator()


    public class DeviceSensorInfoList : DeviceDownloadInfo, IEnumerable
    {

        /// <summary>
        /// Stays null until SensorInfo is assigned. Count and enumeration treat null as empty.
        /// </summary>
        private DeviceSensorInfo[] _sensor_info;

        public DeviceSensorInfoList()
        {
            _sensor_info = null;
        }

        /// <summary>
        /// Reads and writes the array directly, so SensorInfo must be assigned first and the index
        /// must lie within its length.
        /// </summary>
        public DeviceSensorInfo this[int index] {
            get {
                return _sensor_info[index];
            }
            set {
                _sensor_info[index] = value;
            }
        }

        /// <summary>
        /// Hands out and takes the array reference itself, so changes made through the indexer and
        /// through a caller's reference are seen by both.
        /// </summary>
        public DeviceSensorInfo[] SensorInfo
        {
            get
            {
                return _sensor_info;
            }
            set
            {
                _sensor_info = value;
            }
        }

        /// <summary>
        /// LINQ's Count on an array equals its Length, and a null array gives 0.
        /// </summary>
        public int Count()
        {
            if (_sensor_info == null)
                return 0;
            return _sensor_info.Count();
        }

        /// <summary>
        /// An iterator: nothing runs until enumeration starts, and a null array yields no items.
        /// </summary>
        public IEnumerator GetEnumerator() {
            if(_sensor_info != null) {
                for(int i = 0;i < _sensor_info.Length;++i)
                    yield return _sensor_info[i];
            }
        }

    }

    /// <summary>
    /// One calibration pair relating an uncalibrated reading to its target value. A channel keeps a
    /// list of these, read from and written to CalibrationPoint elements.
    /// </summary>
    public class DeviceSensorCalibrationPoint {

        public DeviceSensorCalibrationPoint()
        {
            Measured = 0;
            Actual = 0;
        }

        /// <summary>
        /// Reads Measured and Actual children until the CalibrationPoint end tag. Both must appear
        /// with text, and a missing value or an unparseable number ends in an exception that starts
        /// with "Unable to parse calibration point". The channel reader and then the sensor reader
        /// each add "Unable to parse sensor channel info" in front. A missing Measured value
        /// therefore surfaces as those two lines, the calibration point line, and "Didn't find
        /// measured value".
        /// </summary>
        public DeviceSensorCalibrationPoint(System.Xml.XmlReader reader, int version) {
            // The flags record that text was actually parsed, since an element without text leaves
            // the value at 0 and would otherwise look like a real zero.
            bool found_m = false;
            bool found_a = false;
            try {
                bool done = false;
                while(!done && reader.Read()) {
                    switch(reader.NodeType) {
                        case System.Xml.XmlNodeType.Element:
                            if(reader.Name == "Measured") {
                                bool done_m = false;
                                while(!done_m && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            Measured = reader.ReadContentAsDouble();
                                            found_m = true;
                                            done_m = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_m = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "Actual") {
                                bool done_a = false;
                                while(!done_a && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            Actual = reader.ReadContentAsDouble();
                                            done_a = true;
                                            found_a = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_a = true;
                                            break;
                                    }
                                }
                            }
                            break;
                        case System.Xml.XmlNodeType.EndElement:
                            done = true;
                            break;
                    }
                }
                if(!found_m)
                    throw new Exception("Didn't find measured value");
                if(!found_a)
                    throw new Exception("Didn't find actual value");
            } catch(Exception e) {
                throw new Exception("Unable to parse calibration point\n" + e.Message);
            }
        }

        /// <summary>
        /// Writes Measured then Actual as child elements. The caller wraps them in a
        /// CalibrationPoint element, as DeviceSensorChannelInfo.Write does.
        /// </summary>
        public void Write(System.Xml.XmlWriter writer, int version) {
            writer.WriteStartElement("Measured");
            writer.WriteValue(Measured);
            writer.WriteEndElement();
            writer.WriteStartElement("Actual");
            writer.WriteValue(Actual);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Two lines with no trailing newline; the channel's ToString adds one after each point.
        /// </summary>
        public override string ToString() {
            return "Measured: " + Measured.ToString() + Environment.NewLine + "Actual: " + Actual.ToString();
        }

        // Uncalibrated value
        public double Measured;

        // Target value
        public double Actual;

    }

    /// <summary>
    /// Describes one sensor channel: calibration state and points, channel type, bit width and
    /// signedness, code and measurement ranges, and units and filter text.
    /// </summary>
    public class DeviceSensorChannelInfo {

        /// <summary>
        /// Defaults: not calibrated, no points, Unknown type, zero bits, signed, all ranges 0, and
        /// no units or filter text.
        /// </summary>
        public DeviceSensorChannelInfo()
        {
            CalibrationKnown = false;
            CalibrationPoints = new List<DeviceSensorCalibrationPoint>();
            ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
            Bits = 0;
            Signed = true;
            MinCode = 0;
            MinMeasurement = 0;
            MaxCode = 0;
            MaxMeasurement = 0;
            Units = null;
            Filter = null;
        }

        /// <summary>
        /// Reads a channel with the reader on its Channel start tag and stops on the matching end
        /// tag. Each handled child is skipped when written as a self-closing element. Such a tag
        /// has no separate end node, so the value loop would otherwise run on into the next
        /// sibling's text. Any failure, including a missing or zero Bits value, is rethrown with
        /// the prefix "Unable to parse sensor channel info".
        /// </summary>
        public DeviceSensorChannelInfo(System.Xml.XmlReader reader, int version) {
            CalibrationKnown = false;
            CalibrationPoints = new List<DeviceSensorCalibrationPoint>();
            ChannelType = DeviceChannelType.DEVICE_CHANNEL_TYPE_UNKNOWN;
            Bits = 0;
            Signed = true;
            MinCode = 0;
            MinMeasurement = 0;
            MaxCode = 0;
            MaxMeasurement = 0;
            Units = null;
            Filter = null;
            try {
                bool done = false;
                while(!done && reader.Read()) {
                    switch(reader.NodeType) {
                        case System.Xml.XmlNodeType.Element:
                            if(reader.Name == "CalibrationKnown" && !reader.IsEmptyElement) {
                                bool done_complete = false;
                                while(!done_complete && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            CalibrationKnown = reader.ReadContentAsBoolean();
                                            done_complete = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_complete = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "CalibrationPoint" && !reader.IsEmptyElement) {
                                // Hands the reader to the calibration point constructor, which
                                // stops on the CalibrationPoint end tag. Points keep document
                                // order.
                                DeviceSensorCalibrationPoint new_point = new DeviceSensorCalibrationPoint(reader, version);
                                CalibrationPoints.Add(new_point);
                            } else if(reader.Name == "ChannelType" && !reader.IsEmptyElement) {
                                bool done_type = false;
                                while(!done_type && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            string temp = reader.ReadContentAsString();
                                            try {
                                                // The text is tried first as a current member name,
                                                // which is what Write emits. If that fails, it is
                                                // parsed as a legacy name and converted. If neither
                                                // parses, the second parse's exception propagates to
                                                // the outer wrapper.
                                                ChannelType = (DeviceChannelType)Enum.Parse(typeof(DeviceChannelType), temp);
                                            } catch(Exception e) {
                                                try {
                                                    ObsoleteChannelType old_type = (ObsoleteChannelType)Enum.Parse(typeof(ObsoleteChannelType), temp);
                                                    ChannelType = DeviceChannelTypeConvert.ObsoleteChannelTypeToDeviceChannelType(old_type);
                                                } catch {
                                                    throw;
                                                }
                                            }
                                            done_type = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_type = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "Bits" && !reader.IsEmptyElement) {
                                bool done_bits = false;
                                while(!done_bits && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            Bits = reader.ReadContentAsInt();
                                            done_bits = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_bits = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "Signed" && !reader.IsEmptyElement) {
                                bool done_sign = false;
                                while(!done_sign && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            Signed = reader.ReadContentAsBoolean();
                                            done_sign = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_sign = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "MinCode" && !reader.IsEmptyElement) {
                                bool done_Min = false;
                                while(!done_Min && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            MinCode = reader.ReadContentAsInt();
                                            done_Min = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_Min = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "MinMeasurement" && !reader.IsEmptyElement) {
                                bool done_min = false;
                                while(!done_min && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            MinMeasurement = reader.ReadContentAsDouble();
                                            done_min = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_min = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "MaxCode" && !reader.IsEmptyElement) {
                                bool done_Max = false;
                                while(!done_Max && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            MaxCode = reader.ReadContentAsInt();
                                            done_Max = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_Max = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "MaxMeasurement" && !reader.IsEmptyElement) {
                                bool done_max = false;
                                while(!done_max && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            MaxMeasurement = reader.ReadContentAsDouble();
                                            done_max = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_max = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "Units" && !reader.IsEmptyElement) {
                                bool done_units = false;
                                while(!done_units && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            Units = reader.ReadContentAsString();
                                            done_units = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_units = true;
                                            break;
                                    }
                                }
                            } else if(reader.Name == "Filter" && !reader.IsEmptyElement) {
                                bool done_filter = false;
                                while(!done_filter && reader.Read()) {
                                    switch(reader.NodeType) {
                                        case System.Xml.XmlNodeType.Text:
                                            Filter = reader.ReadContentAsString();
                                            done_filter = true;
                                            break;
                                        case System.Xml.XmlNodeType.EndElement:
                                            done_filter = true;
                                            break;
                                    }
                                }
                            }
                            break;
                        case System.Xml.XmlNodeType.EndElement:
                            done = true;
                            break;
                    }
                }
                // Bits is the one required value: a channel without a nonzero Bits element is
                // rejected here.
                if(Bits == 0) throw new Exception("Bits are 0");
            } catch(Exception e) {
                throw new Exception("Unable to parse sensor channel info\n" + e.Message);
            }
        }

        /// <summary>
        /// Writes every field as a child element, with each calibration point inside its own
        /// CalibrationPoint element. The channel type is written by its current enum name, so the
        /// reader's first parse accepts it. The caller opens and closes the Channel element around
        /// this.
        /// </summary>
        public void Write(System.Xml.XmlWriter writer, int version) {
            writer.WriteStartElement("CalibrationKnown");
            writer.WriteValue(CalibrationKnown);
            writer.WriteEndElement();
            for(int ind = 0;ind < CalibrationPoints.Count;++ind) {
                writer.WriteStartElement("CalibrationPoint");
                CalibrationPoints[ind].Write(writer, version);
                writer.WriteEndElement();
            }
            writer.WriteStartElement("ChannelType");
            writer.WriteString(ChannelType.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("Bits");
            writer.WriteValue(Bits);
            writer.WriteEndElement();
            writer.WriteStartElement("Signed");
            writer.WriteValue(Signed);
            writer.WriteEndElement();
            writer.WriteStartElement("MinCode");
            writer.WriteValue(MinCode);
            writer.WriteEndElement();
            writer.WriteStartElement("MinMeasurement");
            writer.WriteValue(MinMeasurement);
            writer.WriteEndElement();
            writer.WriteStartElement("MaxCode");
            writer.WriteValue(MaxCode);
            writer.WriteEndElement();
            writer.WriteStartElement("MaxMeasurement");
            writer.WriteValue(MaxMeasurement);
            writer.WriteEndElement();
            writer.WriteStartElement("Units");
            writer.WriteValue(Units);
            writer.WriteEndElement();
            writer.WriteStartElement("Filter");
            writer.WriteValue(Filter);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Multi-line description with each calibration point's lines in order and the channel type
        /// shown through DeviceChannelTypeConvert.Name. Every line ends with a newline, unlike
        /// DeviceInfo.ToString.
        /// </summary>
        public override string ToString() {
            string ret =
                "Calibration known: " + CalibrationKnown.ToString() + Environment.NewLine +
                "Points: " + CalibrationPoints.Count.ToString() + Environment.NewLine;
            for(int i = 0;i < CalibrationPoints.Count;++i)
                ret += CalibrationPoints[i].ToString() + Environment.NewLine;
            ret +=
                "ChannelType: " + DeviceChannelTypeConvert.Name(ChannelType) + Environment.NewLine +
                "Bits: " + Bits.ToString() + Environment.NewLine +
                "Signed: " + Signed.ToString() + Environment.NewLine +
                "MinCode: " + MinCode.ToString() + Environment.NewLine +
                "MinMeasurement: " + MinMeasurement.ToString() + Environment.NewLine +
                "MaxCode: " + MaxCode.ToString() + Environment.NewLine +
                "MaxMeasurement: " + MaxMeasurement.ToString() + Environment.NewLine +
                "Units: " + Units.ToString() + Environment.NewLine +
                "Filter: " + Filter.ToString() + Environment.NewLine;
            return ret;
        }

        /// <summary>
        /// Set only from the XML or by callers; nothing here derives it from the calibration
        /// points.
        /// </summary>
        public bool CalibrationKnown;
        public List<DeviceSensorCalibrationPoint> CalibrationPoints;
        public DeviceChannelType ChannelType;

        /// <summary>
        /// Must be nonzero for the XML reader to accept the channel.
        /// </summary>
        public int Bits;
        public bool Signed;
        public int MinCode;
        public double MinMeasurement;
        public int MaxCode;
        public double MaxMeasurement;

        public string Units;

        public string Filter;

    }

}
