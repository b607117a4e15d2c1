/*
 * Subclasses the framework SerialPort so that Open and Dispose handle finalization of the port's
 * BaseStream, and swallow any exception. Open suppresses that finalizer after a successful open.
 * Dispose re-registers it before the base disposal runs.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;

namespace TView
{
    public class SafeSerialPort : System.IO.Ports.SerialPort
    {
        public SafeSerialPort(IContainer iC)
            : base(iC) 
        { 
        }

        public SafeSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits) 
        { 
        }

        /// <summary>
        /// Declared with new, so it hides the base Open rather than overriding it. A call through a
        /// SerialPort-typed reference runs the base version instead.
        /// </summary>
        public new void Open()
        {
            try
            {
                // If this throws, the catch swallows it and the caller gets no exception, so
                // IsOpen is the only sign of failure.
                base.Open();

                // Try suppressing the finalizer
                GC.SuppressFinalize(this.BaseStream);
            }
            catch
            {
            }
        }

        public new void Dispose()
        {
            Dispose(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Container != null)
            {
                Container.Remove(this);
            }

            try
            {
                // Try reregistering for finalization.
                GC.ReRegisterForFinalize(this.BaseStream);
            }
            catch
            {
            }

            base.Dispose(disposing);
        }
    }
}
