/*
 * Holds one download schedule as a configuration element: a numeric ID, a device ID, a base
 * filename, how often a new file starts, and a collection of port numbers. Each value is stored in
 * the base element's property bag under its attribute name. Every accessor takes a lock on the
 * instance around the bag read or write. Clone builds a new element from these values and fills
 * its port collection with fresh port elements, and DeepCopy returns that clone typed as this
 * class.
 */
using System;
using System.Configuration;

namespace TView
{
   public class DownloadSchedule : ConfigurationElement, ICloneable
    {
        [ConfigurationProperty( "ID", IsRequired = true )]
        public Int32 ID
        {
            get
            {
                lock( this )
                {
                    return (Int32)this[ "ID" ];
                }
            }

            set
            {
                lock( this )
                {
                    this[ "ID" ] = value;
                }
            }
        }

        /// <summary>
        /// The property is named DeviceDataID but reads and writes the "DeviceID" attribute, so
        /// configuration files must use that attribute name.
        /// </summary>
        [ConfigurationProperty( "DeviceID", IsRequired = true )]
        public Int32 DeviceDataID
        {
            get
            {
                lock ( this )
                {
                    return (Int32)this[ "DeviceID" ];
                }
            }

            set
            {
                lock ( this )
                {
                    this[ "DeviceID" ] = value;
                }
            }
        }

        [ConfigurationProperty( "FilenameBase", IsRequired = true )]
        public String FilenameBase
        {
            get
            {
                lock ( this )
                {
                    return (String)this[ "FilenameBase" ];
                }
            }

            set
            {
                lock ( this )
                {
                    this[ "FilenameBase" ] = value;
                }
            }
        }

        [ConfigurationProperty( "NewFileFrequency", IsRequired = true )]
        public NewFileFrequencyEnum NewFileFrequency
        {
            get
            {
                lock ( this )
                {
                    return (NewFileFrequencyEnum)this[ "NewFileFrequency" ];
                }
            }
            set
            {
                lock ( this )
                {
                    this[ "NewFileFrequency" ] = value;
                }
            }
        }

        [ConfigurationProperty( "Ports", IsRequired = true )]
        public PortCollection Ports
        {
            get
            {
                lock ( this )
                {
                    return (PortCollection)this[ "Ports" ];
                }
            }
            set
            {
                lock ( this )
                {
                    this[ "Ports" ] = value;
                }
            }
        }

        public enum NewFileFrequencyEnum
        {
            DAILY,
            MONTHLY,
            SEMI_ANNUALLY,
            ANNUALLY
        }
        /// <summary>
        /// Scalar values are copied through the setters. Ports are not shared but rebuilt as new
        /// PortConfigurationElement objects carrying only the Port number, so later changes to one
        /// schedule's ports don't reach the other.
        /// </summary>
        public Object Clone()
        {
            DownloadSchedule clone = new DownloadSchedule();
            clone.ID = this.ID;
            clone.DeviceDataID = this.DeviceDataID;
            clone.FilenameBase = this.FilenameBase;
            clone.NewFileFrequency = this.NewFileFrequency;
            PortCollection ports = this.Ports;
            // If either collection is null, nothing is copied and the clone keeps whatever its own
            // Ports getter returns.
            if ( ports != null && clone.Ports != null )
            {
                foreach ( PortConfigurationElement port in ports )
                {
                    clone.Ports.Add( new PortConfigurationElement( port.Port ) );
                }
            }
            return clone;
        }
        /// <summary>
        /// This is only a typed wrapper over Clone, so the depth of the copy is whatever Clone
        /// does.
        /// </summary>
        public DownloadSchedule DeepCopy()
        {
            return (DownloadSchedule) this.Clone();
        }
    }
}
