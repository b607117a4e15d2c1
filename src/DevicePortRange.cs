using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Configuration;

namespace TView
{
	/// <summary>
	/// device port range base class to read configurations from device ranges file
	/// </summary>
	[Serializable]
	public class DevicePortRange :
		ConfigurationElement,
		ICloneable,
		IEnumerable,
		ISerializable
	{
		#region interface
		/// <summary>
		/// port connection method
		/// </summary>
		[ConfigurationProperty( "Connection", IsRequired = true )]
		public DevicePort.ConnectionType Connection
		{
			get { return (DevicePort.ConnectionType)this[ "Connection" ]; }
			private set { this[ "Connection" ] = value; }
		}

		/// <summary>
		/// starting value
		/// </summary>
		[ConfigurationProperty( "StartAddress", IsRequired = true )]
		public String StartAddress
		{
			get { return (String)this[ "StartAddress" ]; }
			protected set { this[ "StartAddress" ] = value; }
		}

		/// <summary>
		/// ending value
		/// </summary>
		[ConfigurationProperty( "EndAddress", IsRequired = true )]
		public String EndAddress
		{
			get { return (String)this[ "EndAddress" ]; }
			protected set { this[ "EndAddress" ] = value; }
		}

		/// <summary>
		/// enumerator instantiation method goes in subclasses
		/// </summary>
		/// <returns>IEnumerator object</returns>
		public virtual IEnumerator GetEnumerator()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// binary serialize a copy of this object
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			// Deep copy through binary serialization. The configuration base is not serializable,
			// so each range type is marked serializable and writes its fields in GetObjectData.
			MemoryStream ms	= new MemoryStream();
			BinaryFormatter bf	= new BinaryFormatter();
			bf.Serialize( ms, this );
			ms.Position			= 0;
			Object o			= bf.Deserialize( ms );
			ms.Close();
			return o;
		}

		/// <summary>
		/// compare the fields in this object to see if they are equal
		/// </summary>
		/// <param name="compareTo"></param>
		/// <returns></returns>
		public override bool Equals( object compareTo )
		{
			// Never true inside an instance method; the null case is handled by the compareTo
			// check below.
			if ( this == null )
			{	// if "this" is null and compareTo is not, then they are not equal
				if ( compareTo != null )
					return false;
				return true;	// otherwise they are both null, and are therefore equal
			}
			if ( compareTo == null )
				return false;	// if "this" is not null and compareTo is null then they cant be equal

			// An exact type match is required, so a base range never equals a derived one even
			// when all three fields match.
			if ( compareTo.GetType() != this.GetType() )
				return false;

			DevicePortRange r		= (DevicePortRange)compareTo;
			return	Connection == r.Connection &&
					StartAddress == r.StartAddress &&
					EndAddress == r.EndAddress;
		}

		/// <summary>
		/// the fields that Clone serializes; the serialization constructors read them back
		/// </summary>
		public void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			info.AddValue( "Connection", Connection );
			info.AddValue( "StartAddress", StartAddress );
			info.AddValue( "EndAddress", EndAddress );
		}

		protected DevicePortRange( SerializationInfo info, StreamingContext context )
			: this( (DevicePort.ConnectionType)info.GetValue( "Connection", typeof( DevicePort.ConnectionType ) ),
				info.GetString( "StartAddress" ), info.GetString( "EndAddress" ) ) {}

		/// <summary>
		/// return a deep copy of this object
		/// </summary>
		/// <returns></returns>
		public DevicePortRange DeepCopy()
		{
			return (DevicePortRange)Clone();
		}
		#endregion

		/// <summary>
		/// constructor
		/// </summary>
		public DevicePortRange()
		{
		}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="start_address"></param>
		/// <param name="end_address"></param>
		protected DevicePortRange( DevicePort.ConnectionType connection, String start_address, String end_address )
		{
			Connection			= connection;
			StartAddress		= start_address;
			EndAddress			= end_address;
		}

		/// <summary>
		/// adds a next address to this range
		/// </summary>
		/// <param name="next_address"></param>
		/// <returns>true if address was successfully added</returns>
		public virtual bool AddNextAddress( String next_address )
		{
			return false;
		}

		/// <summary>
		/// test to see if this range object contains a certain enumerable address
		/// </summary>
		/// <param name="device_port"></param>
		/// <returns></returns>
		public virtual bool ContainsAddress( DevicePort device_port )
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// number of seconds to wait before trying port in this range
		/// </summary>
		public virtual Double SecondsToWait
		{
			get { return 0; }
		}
	}

	/// <summary>
	/// device IP port address range class
	/// </summary>
	[Serializable]
	public class DeviceIPPortRange :
		DevicePortRange
	{
		protected DeviceIPPortRange( SerializationInfo info, StreamingContext context )
			: base( info, context ) {}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="address"></param>
		public DeviceIPPortRange( String address )
			: base( DevicePort.ConnectionType.IP, address, "" ) {}
		/// <summary>
		/// Only the start address is stored; the end address is always empty for IP ranges.
		/// </summary>
		public DeviceIPPortRange( DeviceIPPort address )
			: base( DevicePort.ConnectionType.IP, address.Address, "" ) {}

		/// <summary>
		/// tests an address to see if it's an ipv4 address
		/// </summary>
		/// <param name="address"></param>
		/// <param name="port"></param>
		private Boolean is_ipv4( String address, out DeviceIPv4Port port )
		{
			try
			{
				port		= new DeviceIPv4Port( address );
				return true;
			}
			catch {}
			port		= null;
			return false;
		}

		/// <summary>
		///    issue enumerator getter
		/// </summary>
		/// <returns></returns>
		public override IEnumerator GetEnumerator()
		{
			String device_address		= this.StartAddress.Trim();
			DeviceIPv4Port ipv4device;
			// A start address that parses as IPv4 is expanded by the port's own enumerator, which
			// may yield many addresses; anything else is treated as one host name.
			if ( is_ipv4( device_address, out ipv4device ) )
			{
				// ipv4 
				IEnumerator e			= ipv4device.GetEnumerator();
				try
				{
					while ( e.MoveNext() )
						yield return e.Current;
				}
				finally
				{
					// The inner enumerator is disposed even when the caller stops iterating early,
					// because the finally runs when this iterator is disposed.
					IDisposable d = e as IDisposable;
					if ( d != null ) d.Dispose();
				}
			}
			else
			{
				// hostname
				yield return new DeviceDNSPort( device_address );
			}
		}

		/// <summary>
		/// test to see if this range object contains a certain enumerable address
		/// </summary>
		/// <param name="device_port"></param>
		/// <returns></returns>
		public override bool ContainsAddress( DevicePort device_port )
		{
			if ( device_port.Connection != Connection )
				return false;
			// An exact text match is accepted first, which also covers host names without any
			// parsing.
			if ( device_port.Address == StartAddress )
				return true;
			DeviceIPv4Port ipv4; DeviceIPv4Port ipv4_port;
			// When both parse as IPv4, containment is decided by the range held in StartAddress;
			// otherwise only exact text equality counts.
			if ( is_ipv4( StartAddress, out ipv4 ) && is_ipv4( device_port.Address, out ipv4_port ) )
			{
				return ipv4.contains( ipv4_port );
			}
			else
				return device_port.Address.ToString() == StartAddress.ToString();
		}

		/// <summary>
		/// number of seconds to wait before trying port in this range
		/// default value, taken from the application settings
		/// </summary>
		public override Double SecondsToWait
		{
			// The wait comes from application settings, so all IP ranges share one value and a
			// change there takes effect without code changes.
			get { return TView.Properties.Settings.Default.DeviceIPPortScanThreadWait; }
		}
	}
}
