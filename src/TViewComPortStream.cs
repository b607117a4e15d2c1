/*
 * Serial-port implementation of TViewStream. Open parses the device address as
 * PORT:BAUD:STOP:PARITY, opens a SafeSerialPort and starts a background receive thread. The thread
 * reads bytes one at a time, removes backslash escapes, adds the kept bytes to receiveBuffer, and
 * passes them in chunks to the base class's receive hooks. Callers drain the buffer through
 * NumReceivable, Peek, Consume and Receive, and comPort and the buffer are guarded by lock(this).
 * The receive thread alone closes the port: Close sets abort, joins the thread, then waits until
 * the thread's cleanup has set comPort to null. The instance mutex is taken by Open and released
 * by Close or by a failed Open.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace TView
{
    public class TViewComPortStream : TViewStream
    {
        /// <summary>
        /// Acquired by Open and held until Close, so another thread calling Open blocks in WaitOne
        /// until then.
        /// </summary>
        Mutex mutex;
        string portName;
        int baudRate;
        StopBits stopBits;
        Parity parityBits;
        SafeSerialPort comPort;
        /// <summary>
        /// Used as the initial read and write timeout. The read timeout is changed later in Open
        /// and in receive.
        /// </summary>
        int timeout;
        /// <summary>
        /// Boxed bytes, already unescaped, that have not yet been consumed. Index 0 is the oldest
        /// byte.
        /// </summary>
        ArrayList receiveBuffer;
        Thread receive_thread;
        /// <summary>
        /// Set by the receive thread as it starts its loop and cleared in its cleanup. Open polls
        /// it.
        /// </summary>
        bool running;
        /// <summary>
        /// Set by Close. The receive loop checks it on each pass and exits when it is set.
        /// </summary>
        bool abort;

        public TViewComPortStream(DevicePort device_port)
            : base(device_port)
        {
            mutex = new Mutex();
            portName = "COM1";
            baudRate = 19200;
            stopBits = StopBits.One;
            parityBits = Parity.None;
            comPort = null;
            timeout = 5000;
            receiveBuffer = new ArrayList();
            receive_thread = null;
            running = false;
            abort = false;
        }

        public int BaudRate
        {
            get
            {
                return baudRate;
            }
        }

        public override void Open()
        {
            // Only one receive thread is allowed per instance until Close clears it.
            if (receive_thread != null)
                throw new Exception("Attempted to open a stream that is already open.");

            // Blocks while another thread holds the mutex from its own Open.
            mutex.WaitOne();

            try
            {
                // Example: "COM3:115200:1.5:Even" gives port COM3, 115200 baud,
                // StopBits.OnePointFive and even parity. Trailing fields that are left out keep
                // their current values.
                string[] data = device_port.Address.Split(':');
                if (data.Count() == 0)
                    throw new Exception("Unrecognized address: " + device_port + ", need form PORT:BAUD:STOP:PARITY");
                portName = data[0];

                if (data.Count() > 1)
                {
                    // A non-numeric baud throws. The outer catch releases the mutex and rethrows.
                    baudRate = Convert.ToInt32(data[1]);

                    if (data.Count() > 2)
                    {
                        if (data[2].CompareTo("0") == 0)
                            stopBits = StopBits.None;
                        else if (data[2].CompareTo("1") == 0)
                            stopBits = StopBits.One;
                        else if (data[2].CompareTo("1.5") == 0)
                            stopBits = StopBits.OnePointFive;
                        else if (data[2].CompareTo("2") == 0)
                            stopBits = StopBits.Two;
                        else
                            throw new Exception("Invalid stop bits specified: " + data[2]);

                        if (data.Count() > 3)
                        {
                            // Unlike stop bits, unrecognised parity text raises no error and keeps
                            // the current parity.
                            if (data[3].CompareTo("Even") == 0)
                                parityBits = Parity.Even;
                            else if (data[3].CompareTo("Mark") == 0)
                                parityBits = Parity.Mark;
                            else if (data[3].CompareTo("None") == 0)
                                parityBits = Parity.None;
                            else if (data[3].CompareTo("Odd") == 0)
                                parityBits = Parity.Odd;
                            else if (data[3].CompareTo("Space") == 0)
                                parityBits = Parity.Space;
                        }
                    }
                }

                try
                {
                    lock (this)
                    {
                        // The number of data bits is always 8.
                        comPort = new SafeSerialPort(portName, baudRate, parityBits, 8, stopBits);
                        comPort.ReadTimeout = timeout;
                        comPort.WriteTimeout = timeout;
                        comPort.ErrorReceived += comPort_ErrorReceived;
                        comPort.Disposed += comPort_Disposed;
                        // Overrides the 5000 ms read timeout just set. The receive loop sets it
                        // again to 250 ms before each read.
                        comPort.ReadTimeout = 3000;
                        comPort.Open();
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Caught exception " + ex.Message + Environment.NewLine + ex.StackTrace;
                    Debug.log(msg);
                    lock (this)
                    {
                        // Cleared under the lock so no other code can use a port that failed to
                        // open.
                        comPort = null;
                    }
                    throw new Exception("Unable to open port " + portName + ".  Error: " + ex.Message);
                }

                try
                {
                    // Reset before the thread starts so the wait below ends only on this thread's
                    // own signal or on its exit.
                    running = false;
                    abort = false;
                    receive_thread = new System.Threading.Thread(this.receive);
                    receive_thread.Name = "COMPORT " + this.DevicePort.Address + " Receive Thread";
                    receive_thread.Start();
                    // Open waits until the receive thread signals running or has already ended.
                    while (!running && receive_thread.IsAlive)
                        System.Threading.Thread.Sleep(125);
                }
                catch (Exception ex)
                {
                    string msg = "Caught exception " + ex.Message + Environment.NewLine + ex.StackTrace;
                    Debug.log(msg);
                    try
                    {
                        // If the receive thread could not be started, the port is closed here
                        // instead. Any errors during this cleanup are only logged or ignored.
                        GC.SuppressFinalize(comPort.BaseStream);
                        try
                        {
                            comPort.Close();
                        }
                        catch { }
                        comPort = null;
                    }
                    catch (Exception ex2)
                    {
                        Debug.log(ex2.Message + Environment.NewLine + ex2.StackTrace);
                    }
                    throw new Exception("Unable to open port " + portName + ".  Error: " + ex.Message);
                }
            }
            catch (Exception)
            {
                // The mutex is released on any failure, so a later Open can acquire it, and then
                // the exception is rethrown.
                try
                {
                    mutex.ReleaseMutex();
                }
                catch { }
                throw;
            }
        }

        public override void Close()
        {
            try
            {
                if (receive_thread != null)
                {
                    try
                    {
                        // The loop sleeps at most about 250 ms between checks of abort. If the
                        // thread still runs after 3000 ms, Join simply returns. Abort is reached
                        // only if Join itself throws.
                        abort = true;
                        receive_thread.Join(3000);
                    }
                    catch
                    {
                        try
                        {
                            receive_thread.Abort();
                        }
                        catch (Exception ex)
                        {
                            Debug.log(ex.Message + Environment.NewLine + ex.StackTrace);
                        }
                    }
                    receive_thread = null;
                }

                // Unread received data is discarded.
                receiveBuffer = new ArrayList();

                // Polls every 125 ms, with no time limit, until the receive thread's cleanup has
                // closed the port and set comPort to null. If no port was ever opened, the loop
                // exits at once.
                while (true)
                {
                    lock (this)
                    {
                        if (comPort == null)
                        {
                            break;
                        }
                    }
                    System.Threading.Thread.Sleep(125);
                }

            }
            catch (Exception)
            {
                try
                {
                    mutex.ReleaseMutex();
                }
                catch { }
                throw;
            }

            try
            {
                // Releases the mutex taken by Open. An exception, such as when this thread does
                // not hold it, is ignored.
                mutex.ReleaseMutex();
            }
            catch
            {
            }
        }

        public override void Send(byte[] data, int size)
        {
            // The lock stops the write from overlapping the receive thread's use of comPort. Bytes
            // are written as given, with no escaping added.
            lock (this)
            {
                comPort.Write(data, 0, size);
            }
            RaiseDataSent(this, data, size);
        }

        public override int NumReceivable()
        {
            // Read without the lock. The receive thread may add bytes right after this returns.
            return receiveBuffer.Count;
        }

        public override void Receive(byte[] data, int size)
        {
            // Asking for more bytes than are buffered throws, and nothing is removed.
            if (size > NumReceivable())
                throw new Exception("Receive called with size " + System.Convert.ToString(size) + " with " + System.Convert.ToString(NumReceivable()) + " receivable");

            Peek(data, size);
            Consume(size);
        }

        public override string Receive(int size)
        {
            if (size > NumReceivable())
                throw new Exception("Receive called with size " + System.Convert.ToString(size) + " with " + System.Convert.ToString(NumReceivable()) + " receivable");

            byte[] data = new byte[size];

            Peek(data, size);
            Consume(size);

            // ASCII decoding turns any byte above 0x7F into '?'.
            return Encoding.ASCII.GetString(data, 0, size);
        }

        public override void Peek(byte[] data, int size)
        {
            if (size > NumReceivable())
                throw new Exception("Peek called with size " + System.Convert.ToString(size) + " with " + System.Convert.ToString(NumReceivable()) + " receivable");

            lock (this)
            {
                // Copies the oldest size bytes without removing them. Each element is unboxed back
                // to a byte.
                for (int i = 0; i < size; i++)
                    data[i] = (byte)(receiveBuffer[i]);
            }
        }

        public override void Consume(int size)
        {
            if (size > NumReceivable())
                throw new Exception("Consume called with size " + System.Convert.ToString(size) + " with " + System.Convert.ToString(NumReceivable()) + " receivable");

            lock (this)
            {
                // Removes bytes from the front, so the next Peek starts at the first byte not yet
                // consumed.
                receiveBuffer.RemoveRange(0, size);
            }
        }

        /// <summary>
        /// Body of the receive thread. It loops until abort is set or the port is gone or closed.
        /// When the port has nothing to read, it flushes the pending chunk and sleeps 250 ms.
        /// Otherwise it reads one byte and applies the escape rule. Whatever ends the loop, the
        /// finally block closes the port.
        /// </summary>
        public void receive()
        {
            byte byteReceived = 0;
            // Escape state carries across loop passes and chunk boundaries.
            Boolean esc = false;
            int buflen;
            // Chunk of kept bytes handed to the base-class hooks. It is flushed when it fills or
            // when the port runs dry.
            byte[] buf = new byte[256];
            int bufindex = 0;

            try
            {
                // Lets Open's wait finish.
                running = true;
                while (true)
                {
                    lock (this)
                    {
                        if (comPort == null || comPort.IsOpen == false || abort)
                        {
                            break;
                        }

                        // Snapshot used to choose between the idle path and the read path.
                        buflen = comPort.BytesToRead;
                    }


                    if (buflen == 0)
                    {
                        // Flushes a partial chunk when input pauses, so small messages are
                        // delivered without waiting for 256 bytes.
                        if (bufindex > 0)
                        {
                            AddReceiveText(buf, 0, bufindex);
                            RaiseDataReceivedComplete(this, buf, 0, bufindex);
                            bufindex = 0;
                        }
                        try
                        {
                            System.Threading.Thread.Sleep(250);
                        }
                        catch (ThreadAbortException exText)
                        {
                            Console.WriteLine(exText.ToString());
                            return;
                        }
                        catch (Exception ex)
                        {
                            ex.ToString();
                        }
                    }
                    else
                    {
                        lock (this)
                        {
                            // Checked again because Close or a port error may have acted while the
                            // lock was released.
                            if (comPort == null || comPort.IsOpen == false || abort)
                            {
                                break;
                            }

                            comPort.ReadTimeout = 250;
                            try
                            {
                                // If ReadByte times out or fails, nothing is processed for this pass.
                                byteReceived = (byte)(comPort.ReadByte());
                            }
                            catch (ThreadAbortException exText)
                            {
                                Debug.log(exText.ToString());
                                return;
                            }
                            catch (Exception ex)
                            {
                                ex.ToString();
                                continue;
                            }

                            Boolean consumed = false;
                            // Escape rule: a backslash is dropped and arms the escape. A second
                            // backslash is kept as a literal. Any other byte that follows an armed
                            // escape is dropped. Example: a \ \ b \ x c yields a\bc.
                            if (byteReceived == '\\')
                            { // toggle escape
                                if (esc == false)
                                {
                                    esc = true;
                                    consumed = true;
                                }
                                else
                                    esc = false;
                            }
                            else
                            {
                                if (esc == true)
                                {
                                    esc = false;
                                    consumed = true;
                                }
                            }

                            if (consumed == false)
                            {
                                // Kept bytes go to both the shared buffer and the current chunk.
                                receiveBuffer.Add(byteReceived);
                                buf[bufindex++] = byteReceived;
                            }
                        }

                        // In this branch a chunk is flushed once 256 kept bytes have built up.
                        // Smaller remainders are flushed by the idle branch.
                        if (bufindex >= buf.Length || buflen == 0)
                        {
                            AddReceiveText(buf, 0, bufindex);
                            RaiseDataReceivedComplete(this, buf, 0, bufindex);
                            bufindex = 0;
                        }
                    }
                }
            }
            catch (ThreadAbortException exp)
            {
                Debug.log(exp.ToString() + Environment.NewLine + exp.StackTrace);
            }
            catch (Exception e4)
            {
                string msg = e4.Message + Environment.NewLine + e4.StackTrace;
                Debug.log(msg);
            }
            finally
            {
                // Runs however the loop ends: abort, a closed or missing port, or an exception. It
                // unhooks the events, closes the port with 125 ms pauses around the close, then
                // clears comPort and running under the lock, which lets Close's wait finish.
                lock (this)
                {
                    if (comPort != null)
                    {
                        try
                        {
                            comPort.ErrorReceived -= comPort_ErrorReceived;
                            comPort.Disposed -= comPort_Disposed;
                        }
                        catch { }

                        System.Threading.Thread.Sleep(125);
                        try
                        {
                            comPort.Close();
                        }
                        catch { }
                        System.Threading.Thread.Sleep(125);
                    }
                    comPort = null;

                    running = false;
                }
            }
        }

        /// <summary>
        /// Subscribed in Open and removed in the receive thread's cleanup. Neither handler takes
        /// any action.
        /// </summary>
        private void comPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }
        private void comPort_Disposed(object sender, EventArgs e)
        {
        }
    }
}
