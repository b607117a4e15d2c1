using System;
using System.Collections.Generic;
using System.Configuration;

namespace TView
{
    /// <summary>
    /// The config section type whose name is written into the section's type attribute.
    /// </summary>
    public class DevicePortRangesToScanDatabaseConfigurationSection : ConfigurationSection
    {
        public DevicePortRangesToScanDatabaseConfigurationSection()
        {
        }
        [ConfigurationProperty("DevicePortRangesToScanDatabase")]
        public DevicePortRangesToScanElementCollection DevicePortRangesToScanDatabaseElement
        {
            get { return (DevicePortRangesToScanElementCollection)this["DevicePortRangesToScanDatabase"]; }
            set { this["DevicePortRangesToScanDatabase"] = value; }
        }

        /// <summary>
        /// Mono writes an unmodified section back empty; a full save keeps the ranges.
        /// </summary>
        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, ConfigurationSaveMode.Full);
        }
    }

    public class DevicePortRangesToScanElementCollection : ConfigurationElementCollection
    {
        public DevicePortRangesToScanElementCollection()
        {
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DevicePortRange();
        }

        /// <summary>
        /// Elements are keyed by connection and both ends, so a range is stored once.
        /// </summary>
        protected override Object GetElementKey(ConfigurationElement element)
        {
            DevicePortRange range = (DevicePortRange)element;
            return range.Connection.ToString() + ":" + range.StartAddress + "-" + range.EndAddress;
        }

        /// <summary>
        /// The setter rebuilds the list in order, since Mono refuses an insert at an index.
        /// </summary>
        public DevicePortRange this[int index]
        {
            get
            {
                return (DevicePortRange)BaseGet(index);
            }
            set
            {
                List<DevicePortRange> ranges = new List<DevicePortRange>();
                for (int i = 0; i < Count; i++)
                    ranges.Add(i == index ? value : (DevicePortRange)BaseGet(i));
                BaseClear();
                foreach (DevicePortRange range in ranges)
                    BaseAdd(range, false);
            }
        }

        public void Add(DevicePortRange device_port_range)
        {
            BaseAdd(device_port_range, false);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Clear()
        {
            BaseClear();
        }
    }
}
