/*
 * Delegate taking a sender and System.IO.Ports SerialPinChangedEventArgs.
 */
using System.IO.Ports;

namespace TView
{
    public delegate void SerialPinChangedEventHandler(object sender, SerialPinChangedEventArgs e);
}
