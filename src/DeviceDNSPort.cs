/*
 * Wraps an address string as an IP-type device port that can test another port for an equal
 * Address and enumerates as a one-item sequence holding itself.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;


namespace TView
{
  public class DeviceDNSPort : DevicePort, IEnumerable
  {
    private string _address;

    //-----constructors-----
    public DeviceDNSPort(string address): base(DevicePort.ConnectionType.IP, address)
    {
      _address = address;
    }


    //----- Start public methods -----
    public bool contains(DeviceDNSPort other_port)
    {
      return (other_port.Address.CompareTo(this.Address) == 0);
    }

    public IEnumerator GetEnumerator()
    {
      yield return this;
    }
  }
}
