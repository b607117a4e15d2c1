/*
 * Delegate taking a sender and System.IO.Ports SerialDataReceivedEventArgs.
 */
using System.IO.Ports;

namespace TView
{
    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);
}
