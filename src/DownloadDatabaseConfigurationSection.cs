using System;
using System.Collections.Generic;
using System.Configuration;

namespace TView
{
    /// <summary>
    /// The config section type whose name is written into the section's type attribute.
    /// </summary>
    public class DownloadDatabaseConfigurationSection : ConfigurationSection
    {
        public DownloadDatabaseConfigurationSection()
        {
        }
        [ConfigurationProperty("DownloadDatabase")]
        public DownloadScheduleElementCollection DownloadDatabaseElement
        {
            get { return (DownloadScheduleElementCollection)this["DownloadDatabase"]; }
            set { this["DownloadDatabase"] = value; }
        }

        /// <summary>
        /// Mono writes an unmodified section back empty; a full save keeps the schedules.
        /// </summary>
        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, ConfigurationSaveMode.Full);
        }
    }

    public class DownloadScheduleElementCollection : ConfigurationElementCollection
    {
        public DownloadScheduleElementCollection()
        {
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DownloadSchedule();
        }

        /// <summary>
        /// Elements are keyed by schedule ID.
        /// </summary>
        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((DownloadSchedule)element).ID;
        }

        /// <summary>
        /// The setter rebuilds the list in order, since Mono refuses an insert at an index.
        /// </summary>
        public DownloadSchedule this[int index]
        {
            get
            {
                return (DownloadSchedule)BaseGet(index);
            }
            set
            {
                List<DownloadSchedule> schedules = new List<DownloadSchedule>();
                for (int i = 0; i < Count; i++)
                    schedules.Add(i == index ? value : (DownloadSchedule)BaseGet(i));
                BaseClear();
                foreach (DownloadSchedule schedule in schedules)
                    BaseAdd(schedule, false);
            }
        }

        public void Add(DownloadSchedule schedule)
        {
            BaseAdd(schedule, false);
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
