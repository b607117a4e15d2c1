/*
 * Delegate taking a sender and System.IO.Ports SerialErrorReceivedEventArgs.
 */
using System.IO.Ports;

namespace TView
{
    public delegate void SerialErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e);
}
