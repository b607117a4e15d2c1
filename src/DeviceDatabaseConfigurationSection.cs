using System;
using System.Configuration;
using System.Reflection.Emit;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// The config section type whose name is written into the section's type attribute.
    /// </summary>
    public class DeviceDatabaseConfigurationSection : ConfigurationSection
    {
        public DeviceDatabaseConfigurationSection()
        {
        }
        [ConfigurationProperty("DeviceDatabase")]
        public DeviceDataElementCollection DeviceDatabaseElement
        {
            get { return (DeviceDataElementCollection)this["DeviceDatabase"]; }
            set { this["DeviceDatabase"] = value; }
        }

        /// <summary>
        /// Mono writes an unmodified section back empty; a full save keeps the devices.
        /// </summary>
        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, ConfigurationSaveMode.Full);
        }
    }
}

namespace TView
{
    public class DeviceDataElementCollection : ConfigurationElementCollection
    {
        public DeviceDataElementCollection()
        {
        }
        
        protected override ConfigurationElement CreateNewElement()
        {
            // An element created without a name gets ID 1 until its stored value is read in.
            return (ConfigurationElement)new DeviceData() {ID = 1};
        }

        protected override ConfigurationElement CreateNewElement(string elementName)
        {
            // The element name must be a decimal integer, or Convert.ToInt32 throws
            // FormatException.
            return (ConfigurationElement)new DeviceData() { ID = Convert.ToInt32(elementName) };
        }

        /// <summary>
        /// Elements are keyed by ID, so two devices with the same ID cannot both be in the
        /// collection.
        /// </summary>
        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((DeviceData)element).ID;
        }

        public DeviceData this[int index]
        {
            get
            {
                return (DeviceData)BaseGet(index);
            }
            set
            {
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        public void Add(DeviceData device)
        {
            BaseAdd(device);
        }

        protected override void BaseAdd(ConfigurationElement element)
        {
            // The false flag leaves duplicate keys to the base class rules instead of silently
            // accepting them.
            BaseAdd(element, false);
        }

        public void Remove(DeviceData device)
        {
            // Removes only when the element is already in the collection; otherwise nothing
            // happens.
            if (BaseIndexOf(device) >= 0)
                BaseRemove(device.ID);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Remove(string name)
        {
            int id;
            if (int.TryParse(name, out id))
                BaseRemove(id);
        }

        public void Clear()
        {
            BaseClear();
        }
    }
}
