/*
 * Runs the background work that keeps device links in step with the configured port ranges and
 * with incoming TCP connections. The singleton's constructor registers Shutdown with TViewExit,
 * subscribes to DevicePortRangesUpdated and starts two threads. The poll thread drops links whose
 * port is gone or lies outside every range. It then queues one thread-pool scan per range whose
 * wait has passed and whose previous scan is done, tracking each in a DevicePortRangeStatus kept
 * in range order. The IPv4 thread turns each accepted TCP connection into a DeviceLink over its
 * socket. Shutdown sets _abort, closes the listener and joins both threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TView
{
    public class DevicePortScan
    {
        /// <summary>
        /// Lock for the double-checked creation in Instantiate.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// All access of instance must go through the property "Instance" in order to
        /// instantiate <i>instance</i>, if it has not been instantiated.
        /// </summary>
        private static volatile DevicePortScan instance;
        /// <summary>
        /// Set only by Shutdown; every loop in this class checks it to stop.
        /// </summary>
        private bool _abort;
        private System.Threading.Thread _poll_thread;
        /// <summary>
        /// Per-range scheduling state shared by the poll thread, one scan and the update handler;
        /// locking the status object guards its flags.
        /// </summary>
        private class DevicePortRangeStatus
        {
            public DevicePortRange Range;
            /// <summary>
            /// True when no scan of the range is running; it starts true so the first poll may
            /// schedule one.
            /// </summary>
            public bool Done;
            /// <summary>
            /// Start time of the latest scan; year 1 makes the first poll find the wait long over.
            /// </summary>
            public System.DateTime LastCheck;
            /// <summary>
            /// Set when the ranges change or the poll thread is aborted; a running scan stops at
            /// its next port.
            /// </summary>
            public bool Abort;

            public DevicePortRangeStatus(DevicePortRange range)
            {
                Range = range;
                Done = true;
                LastCheck = new DateTime(1, 1, 1);
                Abort = false;
            }
        }
        /// <summary>
        /// One entry per range, matched by position in the database's enumeration; replaced as a
        /// whole when the ranges change.
        /// </summary>
        private List<DevicePortRangeStatus> _status;
        private System.Threading.Thread _ipv4_thread;
        private System.Net.Sockets.Socket _ipv4_listen_socket;

        public static void Instantiate()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new DevicePortScan();
                }
            }
        }

        public static bool IsInitialized
        {
            get { return !(instance == null); }
        }

        public static DevicePortScan Instance
        {
            get
            {
                Instantiate();
                return instance;
            }
        }

        /// <summary>
        /// Reading DevicePortRangesToScanDatabase.Instance here loads the range database before
        /// either thread starts.
        /// </summary>
        private DevicePortScan()
        {
            _abort = false;
            _poll_thread = null;
            _status = new List<DevicePortRangeStatus>();
            _ipv4_thread = null;
            _ipv4_listen_socket = null;
            TViewExit.AddCallback(new TViewExit.ShutdownCallbackDelegate(Shutdown));
            DevicePortRangesToScanDatabase.Instance.DevicePortRangesUpdated += new DevicePortRangesToScanDatabase.DevicePortRangesUpdatedDelegate(Instance_DevicePortRangesUpdated);

            foreach (DevicePortRange range in DevicePortRangesToScanDatabase.Instance)
                _status.Add(new DevicePortRangeStatus(range));

            _poll_thread = new Thread(new ThreadStart(StartPollThread));
            _poll_thread.Start();

            _ipv4_thread = new Thread(new ThreadStart(StartIPv4Thread));
            _ipv4_thread.Start();
        }

        /// <summary>
        /// Marks every existing status aborted so running scans stop at their next port, then
        /// builds a fresh list from the current ranges. The new entries start Done with an old
        /// LastCheck, so the next poll scans each range at once.
        /// </summary>
        void Instance_DevicePortRangesUpdated(DevicePortRangesToScanDatabase sender)
        {
            lock (_status)
            {
                foreach (DevicePortRangeStatus status in _status)
                {
                    lock (status)
                        status.Abort = true;
                }
                _status = new List<DevicePortRangeStatus>();
                foreach (DevicePortRange range in DevicePortRangesToScanDatabase.Instance)
                    _status.Add(new DevicePortRangeStatus(range));
            }
        }

        /// <summary>
        /// Makes one pass over the range's ports, since the while body always ends in break. For
        /// each port that has no link in DeviceLinkDatabase, it constructs a DeviceLink with a null
        /// stream. A failure on one port is logged and the next port is tried.
        /// </summary>
        private void ScanRangeThread(object param)
        {
            DevicePortRangeStatus status_custom_param = (DevicePortRangeStatus)param;
            try
            {
                while (!_abort)
                {
                    lock (status_custom_param)
                    {
                        if (status_custom_param.Abort)
                            break;
                    }
                    try
                    {
                        foreach (DevicePort device_port in status_custom_param.Range)
                        {
                            lock (status_custom_param)
                            {
                                if (status_custom_param.Abort || _abort)
                                    break;
                            }

                            try
                            {
                                DeviceLinkHandle device_link = DeviceLinkDatabase.Instance.Get(device_port);
                                if (device_link == null)
                                {
                                    DeviceLink linker = new DeviceLink(device_port, null);
                                }
                            }
                            catch (System.Threading.ThreadAbortException ex)
                            {
                                Console.Write(ex.ToString());
                                return;
                            }
                            catch (Exception ex)
                            {
                                Console.Write(ex.ToString());
                            }
                        }
                    }
                    catch (System.Threading.ThreadAbortException ex)
                    {
                        Console.Write(ex.ToString());
                        break;
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                    }
                    break;
                }
            }
            finally
            {
                // Runs on every exit, including an abort, so the poll thread can schedule this
                // range again.
                lock (status_custom_param)
                {
                    status_custom_param.Done = true;
                }
            }
        }

        private void StartPollThread()
        {
            while (!_abort)
            {
                try
                {
                    // Count is re-read each time because Remove shrinks the list. The element
                    // after a removed one moves into the current index and is not checked until
                    // the next pass.
                    for (int i = 0; i < DeviceLinkDatabase.Instance.DeviceLinks.Count; i++)
                    {
                        DeviceLink device_link = DeviceLinkDatabase.Instance.DeviceLinks[i];
                        DevicePort device_port = device_link.DevicePort;
                        if (device_port == null)
                        {
                            DeviceLinkDatabase.Instance.Remove(device_link.DeviceData);
                            continue;
                        }
                        // Links flagged Unsolicited are kept even when no range covers their port.
                        if (!device_link.Unsolicited && !DevicePortRangesToScanDatabase.Instance.ContainsAddress(device_port))
                        {
                            DeviceLinkDatabase.Instance.Remove(device_link.DeviceData);
                        }
                    }

                    int status_index = 0;
                    // Upper bound for the sleep at the end of the pass, lowered to the smallest
                    // remaining wait among ranges checked too recently. For example, a range with
                    // SecondsToWait 10 checked 8.5 s ago leaves 1.5, so the thread sleeps 1500 ms;
                    // with no such range it sleeps 3000 ms. Because the sleep never exceeds 3 s,
                    // _abort is noticed within about that time.
                    double listSeconds = 3;
                    foreach (DevicePortRange device_port_range in DevicePortRangesToScanDatabase.Instance)
                    {
                        bool doit = true;
                        DevicePortRangeStatus status_custom_param = null;
                        lock (_status)
                        {
                            // Adds statuses while there are fewer entries than ranges, so
                            // status_index is always a valid index.
                            while (!(_status.Count > status_index))
                                _status.Add(new DevicePortRangeStatus(device_port_range));
                            status_custom_param = _status[status_index];
                        }
                        lock (status_custom_param)    
                        {
                            TimeSpan timeSinceCheck = DateTime.Now.Subtract(status_custom_param.LastCheck);
                            // A negative elapsed time, as after the clock moves back, does not
                            // count as waiting, so the range is scanned.
                            if ((timeSinceCheck.TotalSeconds >= 0) && (timeSinceCheck.TotalSeconds < device_port_range.SecondsToWait))
                            {
                                double listSecondsDelta = device_port_range.SecondsToWait - timeSinceCheck.TotalSeconds;
                                if (listSecondsDelta < listSeconds)
                                    listSeconds = listSecondsDelta;
                                doit = false;
                            }
                            // A range whose scan is still running is not started again.
                            if (!status_custom_param.Done)
                                doit = false;
                            if (doit)
                            {
                                // Done and LastCheck are set before queueing and under the same
                                // lock, so the next pass sees the range as busy even if the pool
                                // has not started the work yet.
                                status_custom_param.Done = false;
                                status_custom_param.LastCheck = DateTime.Now;
                                ThreadPool.QueueUserWorkItem(new WaitCallback(ScanRangeThread), status_custom_param);
                            }
                        }
                        status_index++;
                    }
                    // Adding 0.5 before the cast rounds to the nearest millisecond.
                    if (listSeconds > 0)
                        System.Threading.Thread.Sleep((int)(listSeconds * 1000 + 0.5));
                }
                catch (System.Threading.ThreadAbortException)
                {
                    // On abort, every scan is told to stop before the thread exits.
                    try
                    {
                        lock (_status)
                        {
                            foreach (DevicePortRangeStatus status in _status)
                            {
                                status.Abort = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Console.Write(ex.ToString());
                }
            }
            // Cleared so that Shutdown skips joining a thread that has already ended.
            _poll_thread = null;
        }

        private void IPv4Accepted(IAsyncResult ar)
        {
        }

        /// <summary>
        /// Keeps a TCP listener on the first address resolved for this host, at the port given by
        /// Properties.Settings.Default.DeviceIPv4ServerPort. Any exception outside the
        /// per-connection handling is logged, including the one Accept throws when Shutdown closes
        /// the socket. The outer loop then starts over with a new socket while _abort is false.
        /// </summary>
        private void StartIPv4Thread()
        {
            while (!_abort)
            {
                try
                {
                    _ipv4_listen_socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                        System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                    // Shutdown may have run while the socket was being created, so this closes it
                    // instead of binding.
                    if (_abort)
                    {
                        if (_ipv4_listen_socket != null)
                        {
                            try
                            {
                                _ipv4_listen_socket.Close(0);
                                _ipv4_listen_socket = null;
                            }
                            catch
                            {
                            }
                        }
                        break;
                    }

                    System.Net.IPHostEntry ipHostEntry = System.Net.Dns.Resolve(System.Net.Dns.GetHostName());
                    System.Net.IPAddress ipAddress = ipHostEntry.AddressList[0];
                    System.Net.IPEndPoint ipEndPoint = new System.Net.IPEndPoint(ipAddress, Properties.Settings.Default.DeviceIPv4ServerPort);

                    _ipv4_listen_socket.Bind(ipEndPoint);
                    // Up to 8 pending connections wait in the backlog.
                    _ipv4_listen_socket.Listen(8);

                    while (!_abort)
                    {
                        // Blocks until a client connects or the socket is closed.
                        System.Net.Sockets.Socket sock = _ipv4_listen_socket.Accept();
                        Debug.log("Accepted new TCP/IPv4 connection");
                        try
                        {
                            System.Net.IPEndPoint ipEndPoint2 = sock.RemoteEndPoint as System.Net.IPEndPoint;
                            DeviceIPv4Port devicePort = new DeviceIPv4Port(ipEndPoint2.Address.ToString());
                            Debug.log("Remote TCP/IPv4 address " + ipEndPoint2.Address.ToString());
                            // Any existing link for the same remote address is removed before the
                            // new link over the accepted socket is created.
                            DeviceLinkHandle deviceLinkHandle = DeviceLinkDatabase.Instance.Get(devicePort);
                            if (deviceLinkHandle != null)
                                DeviceLinkDatabase.Instance.Remove(deviceLinkHandle.DeviceData);
                            DeviceLink deviceLink = new DeviceLink(devicePort, new TViewIPPortStream(devicePort, sock));
                        }
                        catch (System.Threading.ThreadAbortException ex)
                        {
                            Console.Write(ex.ToString());
                            return;
                        }
                        catch (Exception ex)
                        {
                            Console.Write(ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.log("Caught exception when listening: " + ex.Message + Environment.NewLine + ex.StackTrace);
                }
            }
            _ipv4_thread = null;
        }
        /// <summary>
        /// Called through TViewExit. Closing the listen socket first unblocks Accept; each thread
        /// then gets 3000 ms to see _abort, which matches the poll thread's longest sleep.
        /// </summary>
        private void Shutdown()
        {
            _abort = true;
            try
            {
                if (_ipv4_listen_socket != null)
                    _ipv4_listen_socket.Close(0);
                _ipv4_listen_socket = null;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message + System.Environment.NewLine + ex.StackTrace);
            }

            try
            {
                if (_poll_thread != null)
                {
                    try
                    {
                        // Join returns false after the timeout without throwing, so Abort below
                        // runs only when Join itself throws.
                        _poll_thread.Join(3000);
                    }
                    catch
                    {
                        try
                        {
                            _poll_thread.Abort();
                        }
                        catch
                        {
                        }
                    }
                    _poll_thread = null;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message + System.Environment.NewLine + ex.StackTrace);
            }

            try
            {
                if (_ipv4_thread != null)
                {
                    try
                    {
                        _ipv4_thread.Join(3000);
                    }
                    catch
                    {
                        try
                        {
                            _ipv4_thread.Abort();
                        }
                        catch
                        {
                        }
                    }
                    _ipv4_thread = null;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message + System.Environment.NewLine + ex.StackTrace);
            }
        }
    }
}
