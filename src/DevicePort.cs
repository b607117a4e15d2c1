/*
 * Describes a device endpoint as a configuration element holding a connection kind and an address
 * string, with value equality on both. DeviceIPv4Port parses the address into four octets where
 * "*" is a wildcard. It can test whether a concrete address falls under that pattern, and it
 * enumerates every concrete address the pattern covers, leaving out reserved ranges. Clone
 * rebuilds the object through its constructor, so an IPv4 clone parses its address again.
 */
using System;
using System.Xml.Serialization;
using System.Configuration;
using System.Collections.Generic;

namespace TView
{
    public class DevicePort : ConfigurationElement, ICloneable, IEquatable<DevicePort>
    {
        public enum ConnectionType { Serial, IP }

        [ConfigurationProperty("Connection", IsRequired = true)]
        public ConnectionType Connection
        {
	        get { return (ConnectionType)this["Connection"]; }
            private set { this["Connection"] = value; }
        }

        [ConfigurationProperty("Address", IsRequired = true)]
        public string Address
        {
            get { return (string)this["Address"]; }
            private set { this["Address"] = value; }
        }

        /// <summary>
        /// Keeps the runtime type: an IPv4 port is rebuilt from its address string, which is parsed
        /// again and can throw FormatException just as the constructor does.
        /// </summary>
        public object Clone()
        {
            DeviceIPv4Port ipv4_port = this as DeviceIPv4Port;
            if (ipv4_port != null)
                return new DeviceIPv4Port(Address);
            return new DevicePort(Connection, Address);
        }

        public DevicePort DeepCopy()
        {
            return (DevicePort)Clone();
        }

        private DevicePort()
        {
        }

        protected DevicePort(ConnectionType connection, string address)
        {
			Connection = connection;
			Address = address;
        }

        public bool Equals(DevicePort other)
		{
			if (other == null			||
				Address != other.Address ||
				Connection != other.Connection)
				return false;

	    	return true;
		}

	    /// <summary>
	    /// Any object that is not a DevicePort becomes null through the as cast and compares
	    /// unequal.
	    /// </summary>
	    public override bool Equals(Object obj) 
	    {
	        if (obj == null) return base.Equals(obj);
	      
	        return Equals(obj as DevicePort);
	    }

		/// <summary>
		/// The cast to object avoids recursing into this operator; when the left side is null,
		/// Object.Equals returns true only if the right side is null too.
		/// </summary>
		public static bool operator ==(DevicePort device_port_1, DevicePort device_port_2)
		{
			if (device_port_1 == (object)null)
     			return Object.Equals(device_port_1, device_port_2);
    
   	    	return device_port_1.Equals(device_port_2);
		}

		public static bool operator !=(DevicePort device_port_1, DevicePort device_port_2)
		{
			if (device_port_1 == (object)null)
     			return !Object.Equals(device_port_1, device_port_2);
    
 		   	return !device_port_1.Equals(device_port_2);
		}

	    /// <summary>
	    /// Hashes the address alone, which stays consistent with Equals because equal ports always
	    /// share the same address.
	    /// </summary>
	    public override int GetHashCode()
		{
			return Address.GetHashCode();
		}
    }

	
	public class DeviceIPv4Port : DevicePort, System.Collections.IEnumerable
	{
		/// <summary>
		/// Octets of the parsed address, with 256 marking a wildcard position.
		/// </summary>
		short[] _address;

		private bool is_reserved(short[] address)
		{
			if (address[0] == 0)
				return true;
			
			if (address[0] == 100 && (address[1] & 0xC0) == 64)		// See RFC 6598
				return true;

			if (address[0] == 192 && address[1] == 0 && address[2] == 0 && (address[3] & 0xf8) == 0)
				return true;

			if (address[0] == 192 && address[1] == 0 && address[2] == 2)		// See RFC 5737
				return true;

			if (address[0] == 192 && address[1] == 88 && address[2] == 99) // See RFC 7526
				return true;

			if (address[0] == 198 && (address[1] & 0xFE) == 18)
				return true;

			if (address[0] == 198 && address[1] == 51 && address[2] == 100)
				return true;

			if (address[0] == 203 && address[1] == 0 && address[2] == 113)
				return true;

			if ((address[0] & 0xF0) == 0xE0)
				return true;

			if ((address[0] & 0xF0) == 0xF0)
				return true;

			if (address[0] == 255 && address[1] == 255 && address[2] == 255 && address[3] == 255)
				return true;
			
			return false;
		}

		/// <summary>
		/// Splits on dots and requires exactly four parts, each an Int16 or "*", else throws
		/// FormatException; "10.0.*.*" becomes {10, 0, 256, 256}. No 0 to 255 range check is made
		/// here; the enumerator rejects octets below 0 or above 256.
		/// </summary>
		public DeviceIPv4Port(string address) : base(ConnectionType.IP, address)
		{
			_address = new short[4];
			_address[0] = -1;
			_address[1] = -1;
			_address[2] = -1;
			_address[3] = -1;
			
			int index = 0;
			
			string[] address_strings = address.Trim().Split(new char [] {'.'});

			foreach (string address_string in address_strings)
			{
				if (index > 3)
					throw new FormatException("Invalid IPv4 address: " + address);

				if (Int16.TryParse(address_string, out _address[index]))
					index++;
				else if (address_string == "*")
					_address[index++] = 256;
				else
					throw new FormatException("Invalid IPv4 address: " + address);
			}
			
			if (index < 4)
				throw new FormatException("Invalid IPv4 address: " + address);			
		}

		public bool contains(DeviceIPv4Port other_port)
		{
			for (int i = 0; i < 4; ++i)
				if (_address[i] != 256 && other_port._address[i] != _address[i])
					return false;
			
			return true;
		}
		
		public System.Collections.IEnumerator GetEnumerator()
		{
			short[] _ip_address; 

			_ip_address = new short[4];

			for (int i = 0; i < 4; ++i)
			{
				if (_address[i] < 0 || _address[i] > 256)
			 		throw new System.Exception("Invalid address in position " + i.ToString() + ": " + _address[i].ToString());

			 	if (_address[i] == 256)
					_ip_address[i] = 0;
				else
					_ip_address[i] = _address[i];				
			}

			while (true)
			{
				if (!is_reserved(_ip_address))
					yield return new DeviceIPv4Port(_ip_address[0].ToString() + "." + _ip_address[1].ToString() + "." + _ip_address[2].ToString() + "." + _ip_address[3].ToString());

				int j;
				// Carry loop: a wildcard that reaches 256 resets to 0 and carries left; j falls
				// below 0 only after every wildcard has wrapped, or at once when there are none,
				// which ends the enumeration.
				for (j = 3; j >= 0; --j)
				{
					if (_address[j] == 256)
					{
						++_ip_address[j];
						if (_ip_address[j] == 256)
						{
							_ip_address[j] = 0;
						}
						else break;
					}
				}

				if (j < 0) 
					break;
			}
		}
	}
}
