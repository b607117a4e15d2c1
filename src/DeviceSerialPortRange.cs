using System;
using System.Collections;
using System.Runtime.Serialization;

namespace TView
{
	/// <summary>
	/// device serial port range class, COMn to COMm
	/// </summary>
	[Serializable]
	public class DeviceSerialPortRange :
		DevicePortRange
	{
		protected DeviceSerialPortRange( SerializationInfo info, StreamingContext context )
			: base( info, context ) {}

		/// <summary>
		/// every serial port from FirstSerialPort to LastSerialPort
		/// </summary>
		public static DeviceSerialPortRange AllSerialPorts
		{
			get { return new DeviceSerialPortRange( DeviceSerialPort.FirstSerialPort, DeviceSerialPort.LastSerialPort ); }
		}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="start_address"></param>
		/// <param name="end_address"></param>
		public DeviceSerialPortRange( String start_address, String end_address )
			: base( DevicePort.ConnectionType.Serial, start_address, end_address ) {}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="start_port"></param>
		/// <param name="end_port"></param>
		public DeviceSerialPortRange( DeviceSerialPort start_port, DeviceSerialPort end_port )
			: base( DevicePort.ConnectionType.Serial, start_port.Address, end_port.Address ) {}

		/// <summary>
		/// yields DeviceSerialPort objects from the start to the end of the range
		/// </summary>
		/// <returns></returns>
		public override IEnumerator GetEnumerator()
		{
			int start	= DeviceSerialPort.AddressToNumber( StartAddress );
			int end		= DeviceSerialPort.AddressToNumber( EndAddress );
			for ( int i = start; i <= end; i++ )
				yield return new DeviceSerialPort( DeviceSerialPort.NumberToAddress( i ) );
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
			int which	= DeviceSerialPort.AddressToNumber( device_port.Address );
			return	which >= DeviceSerialPort.AddressToNumber( StartAddress ) &&
					which <= DeviceSerialPort.AddressToNumber( EndAddress );
		}
	}
}
