using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading;
using System.Collections;

namespace TView
{
	/// <summary>
	/// TViewStreamIPPort implements sending and recieving data over IP.
	/// </summary>
	public class TViewIPPortStream : TViewStream
	{
		/// <summary>
		/// A synchronisation lock guarding the socket and the receive thread.
		/// </summary>
		private object _sync;
		/// <summary>
		/// Flag for terminiting thread.
		/// </summary>
		private bool _abort;
		/// <summary>
		/// Thread that receives data from device.
		/// </summary>
		private Thread _thread;
        /// <summary>
        /// If true, open a tcp server port to accept connections initiated by the device.
        /// </summary>
        private bool _server;
        /// <summary>
        /// The socket connected to the device.
        /// </summary>
        private Socket _socket;
        /// <summary>
        /// If true don't attempt to establish a new connection.
        /// </summary>
        private bool _always_open;
        /// <summary>
        /// A buffer to store received data within.
        /// </summary>
        ArrayList _receive_buffer;

        /// <summary>
        /// Understand how to talk to a network attached instrument.  If the socket is null, the connection
        /// to the device is opened later by calling OpenSocket().  If the socket is not null, this means that the
        /// device has already connected to the server and the socket is connected and passed to this class.
        /// </summary>
        /// <param name="device_port">
        /// A <see cref="DevicePort"/>
        /// </param>
        /// <param name="socket">
        /// A <see cref="Socket"/> socket of device when the device already initiated a connection.  Or null if
        /// the device hasn't initiated a connection.
        /// </param>
		public TViewIPPortStream(DevicePort device_port, Socket socket) : base(device_port)
		{
            // The constructor sets every field before StartThread, because the receive thread
            // reads _sync, _abort and _socket as soon as it starts.
            _sync = new object();
            _abort = false;
            _thread = null;
            _server = false;
			_receive_buffer = new ArrayList();
            if (socket != null)
            {
                // When the device has already connected, this class takes the socket as given.
                // _always_open then makes Open, Close, OpenSocket and CloseSocket leave it alone.
                _socket = socket;
                _always_open = true;
                // Starting the thread here means data from a device that connected first is
                // buffered even before Open is called.
                StartThread();
            }
            else 
            {
                _socket = null;
                _always_open = false;
            }
		}

		public override void Open() 
		{
            // We must always call open, but if the socket really is already
            // open, we don't have to do anything.
            if (!_always_open)
            {
                lock (_sync)
                {
                    // The stream counts as open only when all of these hold: a connected socket, a
                    // live receive thread and no pending abort. If any one fails, everything is
                    // torn down and rebuilt.
                    if (_socket != null && _socket.Connected && _thread != null && _thread.IsAlive && !_abort)
                        return;
                }
                // Close joins the old thread before StartThread makes a new one, so two receive
                // threads never share _receive_buffer.
                Close();
                StartThread();
            }
        }

		public override void Close()
		{
            if (!_always_open)
            {
                CloseSocket();
                JoinThread();
            }
            // Buffered bytes are dropped even for a socket that stays open, so data left over from
            // one exchange never leaks into the next.
            lock (this)
            {
                _receive_buffer.Clear();
            }
		}

        /// <summary>
        /// Ends a connection that the device opened, which Close leaves open, together with its
        /// receive thread.
        /// </summary>
        public void Disconnect()
        {
            _always_open = false;
            Close();
        }

        /// <summary>
        /// Send data over the network.
        /// </summary>
        /// <param name="data">
        /// A byte array that holds some data to write to device.
        /// </param>
        /// <param name="size">
        /// Number of bytes of data to write.
        /// </param>
        override public void Send(byte[] data, int size)
		{
            lock (_sync)
            {
                // Sending under _sync keeps CloseSocket from nulling or closing _socket mid-send.
                // If OpenSocket has not run yet, _socket is null and this throws.
                _socket.Send(data, size, SocketFlags.None);
            }
            // Listeners are told of the send only after Socket.Send returns, so a failed send
            // raises no event.
            RaiseDataSent(this, data, size);
		}

        /// <summary>
        /// Attempt to establish a TCP/IP socket to the device client port.  If an exception occurs,
        /// clean it up (e.g., close the socket) and rethrow the exception.  The callee must be
        /// prepared to handle the exception.
        /// </summary>
        public void OpenSocket()
        {
            if (!_always_open)
            {
                lock (_sync)
                {
                    // An already connected socket is reused, so OpenSocket can be called many
                    // times in a row.
                    if (_socket != null && _socket.Connected)
                        return;
                }
                CloseSocket();
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IAsyncResult res = socket.BeginConnect(device_port.Address, Properties.Settings.Default.DeviceIPv4ClientPort, null, null);
                // BeginConnect has no timeout of its own. The wait is capped at DeviceIPTimeout
                // seconds, and the Connected check below decides success.
                res.AsyncWaitHandle.WaitOne(Properties.Settings.Default.DeviceIPTimeout * 1000, true);
                if (!socket.Connected)
                {
                    try
                    {
                        // The unconnected socket is closed before throwing so that it is not
                        // leaked. Any error from that close is swallowed, so the timeout exception
                        // is the one the caller sees.
                        socket.Close();
                    }
                    catch (Exception)
                    {
                    }
                    throw new Exception("Connection timeout to " + device_port.Address.ToString() + ":" + Properties.Settings.Default.DeviceIPv4ClientPort.ToString());
                }
                lock (_sync)
                {
                    // The new socket is published only after it has connected, so the receive
                    // thread never reads from a half-open socket.
                    _socket = socket;
                    // Wake up the thread if it is waiting on the placeholder _socket == null
                    Monitor.PulseAll(_sync);
                }
            }
        }

        /// <summary>
        /// Close the client socket to the device.
        /// </summary>
        public void CloseSocket()
        {
            if (!_always_open) 
            {
                lock (_sync)
                {
                    try
                    {
                        if (_socket != null)
                            _socket.Close();
                    }
                    catch (Exception ex)
                    {
                        // A failure while closing is only logged. The finally block still clears
                        // _socket and wakes the receive thread, so the state stays consistent.
                        Debug.log("Exception while closing socket: " + ex.Message + Environment.NewLine + ex.StackTrace);
                        // I don't know why this would happen.  Just ignore it.
                    }
                    finally
                    {
                        // Setting _socket to null sends the receive thread back to waiting for the
                        // next OpenSocket instead of reading from a closed socket.
                        _socket = null;
                        // Wake up the thread if it is waiting on the placeholder _socket == null
                        Monitor.PulseAll(_sync);
                    }
                }
            }
        }

        /// <summary>
        /// Start a new thread that waits for the a socket to be established and then issues blocking reads.
        /// </summary>
        private void StartThread()
        {
            // Only one receive thread may exist at a time, so a running one is joined first.
            if (_thread != null)
            {
                // The thread is already running.  Kill it first.
                JoinThread();
            }
            lock (_sync)
            {
                // _abort must be reset before the thread starts, or the new thread's loop would
                // exit at once.
                _abort = false;
                _thread = new Thread(new ThreadStart(ReceiveFromSocket));
                _thread.Start();
            }
        }

        /// <summary>
        /// If true the thread is ready for the socket to be opened.
        /// </summary>
        public bool ReadyForOpenSocket
        {
            get 
            {
                // The thread has to be alive to receive PulseAll from OpenSocket. Opening a socket
                // with no thread waiting would buffer nothing.
                if (_thread != null && _thread.IsAlive)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Terminate the thread that waits for and receives data.
        /// </summary>
        private void JoinThread()
        {
            // The flag is set before the socket is closed. That way the woken thread sees the
            // abort and leaves its loop instead of waiting for another socket.
            _abort = true;
            // The thread might be blocked reading data from the device.  Cause
            // it to wake up and terminate by closing the port.
            CloseSocket();
            // And wait for it to die.
            try
            {
                // The wait is bounded at 3000 ms, so a thread stuck in a blocking receive cannot
                // hang Close forever.
                if (_thread != null && _thread.IsAlive)
                    _thread.Join(3000);
            }
            catch (Exception ex)
            {
                Debug.log("Caught exception while joining thread: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
            // And if it still hasn't terminated, kill it.
            try
            {
                if (_thread != null && _thread.IsAlive)
                    _thread.Abort();
            }
            catch (Exception ex)
            {
                Debug.log("Caught exception while aborting thread: " + ex.Message + Environment.NewLine + ex.StackTrace);
                // Sometimes the Join() is blocked by a call to Close() (I don't know why)
                // and then the thread has already died by itself.  In this case we just
                // want to ignore this exception.
            }
            // Clearing the reference lets the next StartThread skip the join.
            _thread = null;
        }

        /// <summary>
        /// Forget a socket the peer has shut down or broken, so the receive thread waits for a new one.
        /// </summary>
        private void DropSocket(Socket socket)
        {
            lock (_sync)
            {
                if (_socket == socket)
                    _socket = null;
            }
            try
            {
                if (socket != null)
                    socket.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does the actual work of waiting for the socket to connect and receiving data from the socket.  This is
        /// done in a dedicated thread because the socket receive() is a blocking operation, meaning that until the
        /// data actually arrives the routine is busy-waiting and thus we can't properly respond to other events.
        /// With this design, we first wait for the client to request a socket to be open.  Then while that socket
        /// remains open, we wait for incoming data.  When the socket is closed, go back into a state where we wait
        /// for a socket.
        /// 
        /// This call also supports an abort variable so that the client can exit this loop.
        /// </summary>
        private void ReceiveFromSocket()
        {
            // Each Receive call reads at most 4096 bytes, and each batch is appended whole to
            // _receive_buffer.
            byte[] buffer = new byte [4096];
            
            while (!_abort)
            {
                // Use a local copy since _socket can be reset to null by CloseSocket while we are waiting
                // for data, thus terminating receive().
                Socket socket = null;

                try
                {
                    // First wait until the socket has been opened
                    lock (_sync)
                    {
                        // The socket is copied to a local variable under the lock. After that, a
                        // concurrent CloseSocket can only make Receive throw; it can never cause a
                        // null dereference here.
                        socket = _socket;
                        while (socket == null && !_abort)
                        {
                            // Monitor.Wait releases _sync, so OpenSocket and CloseSocket can take
                            // the lock and pulse while this thread sleeps.
                            Monitor.Wait(_sync);
                            // Monitor.Wait releases the lock _sync so another thread can reset _socket to non-null
                            // and call Monitor.PulseAll(_sync)
                            socket = _socket;
                        }
                    }

                    // Then receive data as long as the socket is open
                    if (socket != null && !_abort)
                    {
                        // Receive blocks until data arrives or the socket is closed. A return of 0
                        // means the peer shut down, and the socket is then dropped so the loop
                        // waits for a new one.
                        int bytes_received = socket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
                        if (bytes_received > 0)
                        {
                            // Each batch goes to the text view first, then the byte queue, then
                            // the completion event. Handlers therefore find the bytes already
                            // readable.
                            AddReceiveText(buffer, 0, bytes_received);
                            // Add each incoming character into the queue
                            lock (this)
                            {
                                for (int i = 0; i < bytes_received; i++)
                                    _receive_buffer.Add(buffer[i]);
                            }
                            RaiseDataReceivedComplete(this, buffer, 0, bytes_received);
                        }
                        else
                        {
                            DropSocket(socket);
                            _always_open = false;
                        }
                    }
                }
                // Any exceptions are probably from closing the socket while the other thread is waiting to read it.
                // This loop iteration is done.
                catch (ObjectDisposedException)
                {
                    // If the device is closed during a write operation or similar then we end up here.
                    _always_open = false;
                }
                catch (SocketException ex)
                {
                    // If the device is closed during a read operation then we end up here.
                    if (ex.ErrorCode != 10004 &&
                        ex.ErrorCode != 10038 &&
                        ex.ErrorCode != 10058 &&
                        ex.ErrorCode != 10057)
                        Debug.log("Error while reading data from socket: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    // After any failure the socket no longer counts as permanently open, so a
                    // later Open or OpenSocket is allowed to replace it.
                    DropSocket(socket);
                    _always_open = false;
                }
                // Any other exception is an error.
                catch (Exception ex)
                {
                    Debug.log("Error while reading data from socket: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    _always_open = false;
                }
            }
		}

        /// <summary>
        /// How many bytes are waiting in the buffer to be received?
        /// </summary>
        /// <returns>
        /// >= 0
        /// </returns>
        public override int NumReceivable()
        {
            // The queue is guarded by "this", not _sync. The receive thread also takes "this"
            // when adding to it.
            lock (this)
            {
                return _receive_buffer.Count;
            }
        }

        public override void Receive(byte[] data, int size)
        {
            // Callers must ask for at most NumReceivable bytes. A partial read is never returned.
            if (size > NumReceivable())
                throw new Exception("Receive called with size " + System.Convert.ToString(size) + " with " + System.Convert.ToString(NumReceivable()) + " receivable");
            // Peek followed by Consume removes exactly the bytes that were copied out, oldest
            // first.
            Peek(data, size);
            Consume(size);
        }

        /// <summary>
        /// Recieve data from the buffer.
        /// </summary>
        /// <param name="size">
        /// Number of bytes to Receive.
        /// </param>
        /// <returns>
        /// Data received.
        /// </returns>
        /// <exception cref="Exception">
        /// If size is larger than the number of available bytes.
        /// </exception>
        public override string Receive(int size)
        {
            if (size > NumReceivable())
                throw new Exception("Receive called with size " + System.Convert.ToString(size) + " with " + System.Convert.ToString(NumReceivable()) + " receivable");
			byte[] data = new byte[size];
            Peek(data, size);
            Consume(size);
            // Each byte is decoded as ASCII, so bytes above 127 are replaced rather than kept.
            return ASCIIEncoding.ASCII.GetString(data, 0, size);
        }

        public override void Peek(byte[] data, int size)
        {
            if (size > NumReceivable())
                throw new Exception("Peek called with size " + System.Convert.ToString(size) + " with " + System.Convert.ToString(NumReceivable()) + " receivable");
            lock (this)
            {
                for (int i = 0; i < size; i++)
                    data[i] = (byte)_receive_buffer[i];
            }
        }

        public override void Consume(int size)
        {
            if (size > NumReceivable())
                throw new Exception("Consume called with size " + System.Convert.ToString(size) + " with " + System.Convert.ToString(NumReceivable()) + " receivable");
            lock (this)
            {
                // RemoveRange(0, size) drops the oldest bytes, which are the same ones Peek just
                // returned.
                _receive_buffer.RemoveRange(0, size);
            }
        }
    }
}
