/*
 * Describes a single port number as a configuration element, and a collection of them keyed by
 * that number. The collection's element key is the Port value, so lookups, removal by name and
 * duplicate handling go through the port number, while the indexer and RemoveAt work by position.
 */
using System;
using System.Configuration;

namespace TView
{
    public class PortConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty( "Port", IsRequired = true )]
        public Int32 Port
        {
            get
            {
                lock ( this )
                {
                    return (Int32)this[ "Port" ];
                }
            }

            set
            {
                lock ( this )
                {
                    this[ "Port" ] = value;
                }
            }
        }

        public PortConfigurationElement()
        {
        }

        public PortConfigurationElement( Int32 port )
        {
            this.Port = port;
        }
    }

    public class PortCollection : ConfigurationElementCollection
    {
        public PortCollection()
        {
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new PortConfigurationElement()
            {
                Port = 0
            };
        }

        /// <summary>
        /// Convert.ToInt32 throws for a name that isn't a number, so this path only accepts numeric
        /// element names.
        /// </summary>
        protected override ConfigurationElement CreateNewElement( string elementName )
        {
            return new PortConfigurationElement()
            {
                Port = Convert.ToInt32( elementName )
            };
        }

        protected override Object GetElementKey( ConfigurationElement element )
        {
            return ( (PortConfigurationElement)element ).Port;
        }

        public PortConfigurationElement this[ int index ]
        {
            get
            {
                return (PortConfigurationElement)BaseGet( index );
            }
            set
            {
                if ( BaseGet( index ) != null )
                {
                    BaseRemoveAt( index );
                }
                BaseAdd( index, value );
            }
        }

        public void Add( PortConfigurationElement port )
        {
            BaseAdd( port );
        }

        /// <summary>
        /// Adding with the duplicate check off means adding a port number already in the collection
        /// does not throw.
        /// </summary>
        protected override void BaseAdd( ConfigurationElement element )
        {
            BaseAdd( element, false );
        }

        public void Remove( PortConfigurationElement port )
        {
            // Removal happens only if this exact element is found in the collection, and then it
            // is removed by its port number key.
            if ( BaseIndexOf( port ) >= 0 )
                BaseRemove( port.Port );
        }

        public void RemoveAt( int index )
        {
            BaseRemoveAt( index );
        }

        public void Remove( String name )
        {
            Int32 port;
            // A name that doesn't parse as an Int32, such as "abc", is ignored with no error.
            if ( Int32.TryParse( name, out port ) )
                BaseRemove( port );
        }

        public void Clear()
        {
            BaseClear();
        }
    }
}
