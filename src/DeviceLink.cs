/*
 * Shares one device connection among many callers by putting all access behind a single-slot
 * semaphore, opening the connection lazily and keeping it open between requests so later callers
 * reuse it. A caller takes a handle from GetHandle and passes it to a download method. That method
 * checks a timed cache, then goes through GetAndLockDevice and OpenAndLockDevice to wait for the
 * semaphore while polling the handle's abort flag, opens the stream and device object if needed,
 * runs the request, and releases through UnlockDevice. Info and current values are cached per
 * result type, and both caches are discarded whenever the device object changes. Wherever both the
 * semaphore and _sync are held, the semaphore is taken first.
 */
using System;
using System.Threading;

using System.Configuration;

namespace TView
{
    // This class abstracts device communications from the device-specific communications issues
    // The typical way that device communications is facilitated is:
    //
    // DeviceLink dl = GetDeviceLink(...);
    //
    // DeviceLinkHandle hdl = dl.GetHandle();
    // DeviceInfo di = dl.DownloadDeviceInfo(hdl);
    //
    // OR
    //
    // DeviceCurrent dc = dl.DownloadCurrent(hdl);
    //
    // OR
    //
    // DeviceSensorInfo dsi = dl.DownloadSensorInfo(hdl);
    // DeviceSensorData dsd = dl.DownloadData(hdl, di, dsi);
    //
    // DeviceLink will remember who it is actively communicating with for a given amount
    // of time, and if the next device to open happens to match the device in use, it'll
    // be super-efficient in repeating requests for a good period of time, since it never
    // actually closes the communications.
    //
    // However, if somebody else comes along and tries to communicate with this device, the device
    // will be closed and another device will be opened.
    //
    // Further, if the device has some error issues, it will be closed and reopened as well.
    public class DeviceLink : ConfigurationElement
    {
        public delegate void DeviceClosedDelegate(DeviceLink sender);
        public delegate void DeviceOpenedDelegate(DeviceLink sender);
        public delegate void DownloadCompleteDelegate(DeviceLink sender, DeviceDownloadInfo info, Exception e);

        /// <summary>
        /// Raised by CloseDevice only when a device object was open at close time; exceptions from
        /// handlers are swallowed.
        /// </summary>
        public event DeviceClosedDelegate DeviceClosedEvent;
        /// <summary>
        /// Raised under _sync each time OpenAndLockDevice creates a new device object; handler
        /// exceptions other than thread aborts are swallowed.
        /// </summary>
        public event DeviceOpenedDelegate DeviceOpenedEvent;
        /// <summary>
        /// Forwarded from the current DeviceCom with this link as sender; events from a device
        /// object that has since been replaced are dropped.
        /// </summary>
        public event DownloadCompleteDelegate DownloadComplete;
        public event DownloadCompleteDelegate DownloadBlockComplete;

        #region Fields

        /// <summary>
        /// Port given at construction, used to build a stream when none was supplied; it is
        /// separate from the DevicePort property, which reads the open stream.
        /// </summary>
        DevicePort _device_port;
        DeviceData _device_data;
        /// <summary>
        /// Current device object, null until the first open and again after CloseDevice; assign it
        /// only through the Device property so event subscriptions and caches stay in step.
        /// </summary>
        DeviceCom _device_com;
        /// <summary>
        /// Stream supplied by the creator or taken over in MergeLinks; when non-null it is reused
        /// for every open instead of a factory stream.
        /// </summary>
        TViewStream _stream;
        /// <summary>
        /// One permit, so only one handle holds the device at a time; unlike a lock statement it
        /// allows the timed wait OpenAndLockDevice uses to poll for aborts.
        /// </summary>
        Semaphore _device_lock;
        /// <summary>
        /// Guards _device_com, _device_closed and _stream, and serializes raising the forwarded
        /// download events.
        /// </summary>
        object _sync;
        /// <summary>
        /// Set by CloseDevice; once true, OpenAndLockDevice refuses to open the device again.
        /// </summary>
        bool _device_closed;
        object _info_cache_lock;
        /// <summary>
        /// Keyed by result type; holds the DeviceInfo and DeviceSensorInfoList results.
        /// </summary>
        Cache<Type, DeviceDownloadInfo> _info_cache;
        object _current_cache_lock;
        /// <summary>
        /// Holds the last DeviceCurrent under its own timeout setting and its own lock, so it
        /// expires independently of the info cache.
        /// </summary>
        Cache<Type, DeviceCurrent> _current_cache;

        #endregion

        #region Constructors

        /// <summary>
        /// Opens the device once right away with a full lock and unlock cycle, so the device is
        /// identified and DeviceData filled before the link is registered. Any failure is logged
        /// and swallowed, so construction still returns, but a link whose open failed is never
        /// added to DeviceLinkDatabase.
        /// </summary>
        public DeviceLink(DevicePort device_port, TViewStream stream = null)
        {
            bool locked = false;
            DeviceLinkHandle handle = null;
            try
            {
                // Registers CloseDevice to run at program exit; CloseDevice removes the
                // registration again after a successful close.
                TViewExit.AddCallback(CloseDevice);

                _device_port = device_port;
                _device_data = null;
                _device_com = null;

                _stream = stream;

                _device_lock = new Semaphore(1, 1);

                _sync = new object();

                _info_cache_lock = new object();
                _info_cache = new Cache<Type, DeviceDownloadInfo>(TView.Properties.Settings.Default.InfoCacheTimeout);
                _current_cache_lock = new object();
                _current_cache = new Cache<Type, DeviceCurrent>(TView.Properties.Settings.Default.CurrentTimeout);
                DeviceClosedEvent = null;
                DeviceOpenedEvent = null;
                DownloadComplete = null;

                _device_closed = false;

                // The handle is local and exists only to drive this first open.
                handle = GetHandle();
                GetAndLockDevice(handle);
                // locked records that the semaphore is held, so the finally block releases it if a
                // later step throws before the normal unlock.
                locked = true;

                UnlockDevice(handle);
                locked = false;

                DeviceLinkDatabase.Instance.Add(this);
            }
            catch (Exception e)
            {
                Debug.log(e.Message + Environment.NewLine + e.StackTrace);
            }
            finally
            {
                if (locked)
                {
                    try
                    {
                        UnlockDevice(handle);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Makes this link take over the stream of link_to_kill. Its own stream is closed and
        /// dropped first. If the other link has no stream, this link ends up with none, and an open
        /// device is pointed at a fresh factory stream for the other link's port. The device object
        /// and its caches are kept; only its stream changes.
        /// </summary>
        public void MergeLinks(DeviceLink link_to_kill)
        {
            // Holding the semaphore keeps any download from using the device while its stream is
            // swapped; the catch path and the normal path each release it once.
            _device_lock.WaitOne();

            lock (_sync)
            {
                try
                {
                    if (_stream != null)
                    {
                        try
                        {
                            _stream.Close();
                        }
                        catch (Exception e)
                        {
                            Debug.log("Error while closing stream: " + e.Message + Environment.NewLine + e.StackTrace);
                        }
                        _stream = null;
                    }

                    if (link_to_kill._stream != null)
                        _stream = link_to_kill._stream;

                    if (Device != null)
                    {
                        if (_stream != null)
                            Device.Stream = _stream;
                        else
                            Device.Stream = TViewStreamFactory.GetTViewStream(link_to_kill._device_port);
                    }
                }
                catch (Exception)
                {
                    _device_lock.Release();
                    throw;
                }
            }

            _device_lock.Release();
        }

        #endregion

        #region Properties

        public DeviceData DeviceData
        {
            get { return _device_data; }
            set { _device_data = value; }
        }

        /// <summary>
        /// Reports the port of the stream the open device uses rather than _device_port, and null
        /// while no device is open.
        /// </summary>
        public DevicePort DevicePort
        {
            get
            {
                if ((Device == null) || (Device.Stream == null))
                    return null;
                return Device.Stream.DevicePort;
            }
        }

        /// <summary>
        /// Null until the first open has set DeviceData.
        /// </summary>
        DeviceComDebugForm DebugForm { get { if (_device_data == null) return null; else return _device_data.DebugForm; } }

        /// <summary>
        /// True when the link uses a supplied or merged stream rather than one it builds from its
        /// own port.
        /// </summary>
        public bool Unsolicited { get { return _stream != null; } }

        #endregion

        #region Methods

        /// <summary>
        /// A link is equal only to itself. ConfigurationElement compares properties, and a link
        /// has none, so without this every link would equal every other.
        /// </summary>
        public override bool Equals(object compareTo)
        {
            return ReferenceEquals(this, compareTo);
        }

        /// <summary>
        /// Identity hash, consistent with the reference-based Equals, so links behave correctly as
        /// dictionary keys.
        /// </summary>
        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        /// <summary>
        /// Each call returns a new handle carrying one caller's abort flag and state; the handle is
        /// also the lock object for that state.
        /// </summary>
        public DeviceLinkHandle GetHandle()
        {
            return new DeviceLinkHandle(this);
        }

        /// <summary>
        /// Sets the abort flag and, unless asked to return at once, polls until the handle is
        /// INACTIVE. In this class only OpenAndLockDevice reads the flag, so the flag stops a
        /// caller that is waiting for the device or about to use it.
        /// </summary>
        public void AbortDownload(DeviceLinkHandle handle, bool return_immediate)
        {
            int s = 0;
            int done = 0;
            // Polls ten times per lock-wait period; for example, a setting of 500 gives 50 ms
            // sleeps. With a setting below 10, timeout is 0, neither time limit is ever reached,
            // and the loop ends only when the handle goes inactive.
            int timeout = TView.Properties.Settings.Default.DeviceLinkLockWaitMilliseconds / 10;

            handle.Abort = true;

            if (return_immediate)
                return;

            while (true)
            {
                lock (handle)
                {
                    if (handle.CurrentState == DeviceLinkHandle.State.INACTIVE)
                        return;
                }
                Thread.Sleep(timeout);

                s++;
                // s counts sleeps, so elapsed time is s * timeout; with 50 ms sleeps the loop
                // gives up at s = 1201, since 1201 * 50 = 60050 ms.
                if (s * timeout > 60000)
                {   // At 60 seconds, just give up.
                    Debug.log("Waited for 60 seconds for download on " + _device_port.Address + " to abort.  Giving up.");
                    return;
                }
                // done holds the elapsed time at the last log, giving roughly one log per second;
                // with 50 ms sleeps the first log comes at s = 21 (1050 ms) and the next at s = 42
                // (2100 - 1050 = 1050 > 1000).
                if (s * timeout - done > 1000)
                {
                    Debug.log("Waited for 1 second for download on " + _device_port.Address + " to abort");
                    done = s * timeout;
                }
            }
        }

        /// <summary>
        /// Any assignment, including null, discards both caches so cached results never outlive the
        /// connection they came from. It then moves the download subscriptions from the old device
        /// object to the new one. Every assignment in this class happens under _sync.
        /// </summary>
        DeviceCom Device
        {
            get { return _device_com; }
            set
            {
                lock (_info_cache_lock)
                {
                    _info_cache = new Cache<Type, DeviceDownloadInfo>(TView.Properties.Settings.Default.InfoCacheTimeout);
                }
                lock (_current_cache_lock)
                {
                    _current_cache = new Cache<Type, DeviceCurrent>(TView.Properties.Settings.Default.CurrentTimeout);
                }

                if (_device_com != null)
                {
                    _device_com.DownloadComplete -= _device_DownloadComplete;
                    _device_com.DownloadBlockComplete -= _device_DownloadBlockComplete;
                }
                _device_com = value;
                if (_device_com != null)
                {
                    _device_com.DownloadComplete += _device_DownloadComplete;
                    _device_com.DownloadBlockComplete += _device_DownloadBlockComplete;
                    if (DebugForm != null)
                        DebugForm.SetDeviceCom(_device_com);
                }
            }
        }

        /// <summary>
        /// The sender check drops late events from a device object that was replaced; running under
        /// _sync keeps this from interleaving with a Device swap.
        /// </summary>
        void _device_DownloadComplete(DeviceCom sender, DeviceDownloadInfo info, Exception e)
        {
            lock (_sync)
            {
                if (sender != Device)
                    return;
                if (DownloadComplete != null)
                    DownloadComplete(this, info, e);
            }
        }

        /// <summary>
        /// Same forwarding and stale-sender filtering as _device_DownloadComplete, for per-block
        /// progress.
        /// </summary>
        void _device_DownloadBlockComplete(DeviceCom sender, DeviceDownloadInfo info, Exception e)
        {
            lock (_sync)
            {
                if (sender != Device)
                    return;
                if (DownloadBlockComplete != null)
                    DownloadBlockComplete(this, info, e);
            }
        }

        /// <summary>
        /// Marks the handle WAITING, checks for an abort, and waits for the semaphore in timed
        /// slices, polling the abort flag. Once it has the semaphore it marks the handle ACTIVE,
        /// checks again, then under _sync opens the stream and device object if none is open. On
        /// success it returns holding the semaphore; on any failure it releases the semaphore if it
        /// took it, and rethrows with the handle left INACTIVE.
        /// </summary>
        void OpenAndLockDevice(DeviceLinkHandle handle)
        {
            bool device_lock_acquired = false;
            try
            {
                lock (handle)
                {
                    handle.CurrentState = DeviceLinkHandle.State.WAITING;
                    if (handle.Abort)
                        throw new Exception("Download aborted");
                }

                // The timed wait means an abort raised while another caller holds the device is
                // noticed within one wait period.
                while (!_device_lock.WaitOne(TView.Properties.Settings.Default.DeviceLinkLockWaitMilliseconds))
                {
                    lock (handle)
                    {
                        if (handle.Abort)
                        {
                            handle.CurrentState = DeviceLinkHandle.State.INACTIVE;
                            throw new Exception("Download aborted");
                        }
                    }
                }
                device_lock_acquired = true;

                lock (handle)
                {
                    handle.CurrentState = DeviceLinkHandle.State.ACTIVE;
                }

                // An abort that arrives just after the semaphore is acquired is caught here, and
                // the catch block releases the semaphore.
                if (handle.Abort)
                    throw new Exception("Download aborted");

                lock (_sync)
                {
                    if (_device_closed)
                        throw new Exception("Attempted to open a closed device");

                    // Reusing an existing device object is what keeps the connection open between
                    // requests.
                    if (Device == null)     // if the device isn't open (or has been aborted);
                    {
                        TViewStream stream;
                        if (_stream != null)
                            stream = _stream;
                        else
                            stream = TViewStreamFactory.GetTViewStream(_device_port);

                        Device = DeviceComFactory.GetDeviceCom(stream);
                        // Looks up stored device data by the identity the device reported on open,
                        // and registers new data with this link's port if none exists.
                        DeviceData = DeviceDatabase.Instance.Get(Device.DeviceInfo, true);
                        if (DeviceData == null)
                            DeviceData = DeviceDatabase.Instance.Add(Device.DeviceInfo, _device_port);
                        if (DebugForm != null)
                            DebugForm.SetStream(stream);
                        // A failing subscriber must not fail the open, so handler errors are
                        // ignored while thread aborts are passed on.
                        try
                        {
                            if (DeviceOpenedEvent != null)
                                DeviceOpenedEvent(this);
                        }
                        catch (ThreadAbortException)
                        {
                            throw;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A failure before acquisition returns the handle from WAITING to INACTIVE. After
                // acquisition, UnlockDevice sets INACTIVE and frees the semaphore.
                lock (handle)
                {
                    if (handle.CurrentState == DeviceLinkHandle.State.WAITING)
                        handle.CurrentState = DeviceLinkHandle.State.INACTIVE;
                    else if (device_lock_acquired)
                        handle.CurrentState = DeviceLinkHandle.State.ACTIVE;
                }
                if (device_lock_acquired)
                    UnlockDevice(handle);
                throw;
            }
        }

        /// <summary>
        /// Waits without a timeout, so it blocks until any running request finishes. A second call
        /// throws, while the finally block still releases the semaphore. The exit callback is
        /// removed only after a successful close, because a throw in the try skips that step.
        /// </summary>
        public void CloseDevice()
        {
            _device_lock.WaitOne();

            lock (_sync)
            {
                try
                {
                    if (_device_closed)
                        throw new Exception("Attempted to close a closed device");

                    _device_closed = true;

                    if (DebugForm != null)
                        DebugForm.SetStream(null);

                    // if there's a device, close it.
                    // If not, the device must have been aborted.  But either way, try and kill it anyway
                    if (Device != null)
                    {
                        // kill the device
                        Device = null;

                        // notify any clients that the device has been closed
                        try
                        {
                            if (DeviceClosedEvent != null)
                                DeviceClosedEvent(this);
                        }
                        catch
                        {
                        }
                    }
                    // A connection that the device opened outlives Close; its receive thread
                    // would keep the program alive after exit.
                    if (_stream is TViewIPPortStream)
                        ((TViewIPPortStream)_stream).Disconnect();
                }
                finally
                {
                    _device_lock.Release();
                }

                try
                {
                    TViewExit.RemoveCallback(CloseDevice);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns with the semaphore held, and the caller must call UnlockDevice exactly once. If
        /// the open succeeded but no device object exists, the semaphore is released and a timeout
        /// error is thrown.
        /// </summary>
        DeviceCom GetAndLockDevice(DeviceLinkHandle handle)
        {
            OpenAndLockDevice(handle);

            try
            {
                DeviceCom device;

                lock (_sync)
                {
                    device = Device;

                    if (device == null)
                    {
                        throw new Exception("Timeout occurred while attemping to open " + DeviceName + ".");
                    }
                }

                return device;
            }
            catch (Exception)
            {
                UnlockDevice(handle);
                throw;
            }
        }

        /// <summary>
        /// Call only while holding the semaphore; with a maximum count of 1, an extra Release
        /// throws SemaphoreFullException. Holding the handle lock keeps the state change and the
        /// release together for AbortDownload's polling.
        /// </summary>
        void UnlockDevice(DeviceLinkHandle handle)
        {
            lock (handle)
            {
                handle.CurrentState = DeviceLinkHandle.State.INACTIVE;
                _device_lock.Release();
            }
        }
        #endregion

        #region Device specific methods

        /// <summary>
        /// Double-checked cache: the first lookup avoids waiting for the device, and the second,
        /// made after acquiring the semaphore, returns a result another caller stored while this
        /// one waited.
        /// </summary>
        public DeviceInfo DownloadDeviceInfo(DeviceLinkHandle handle)
        {
            Debug.status("Downloading device info from " + DeviceName + ".");

            try
            {
                DeviceDownloadInfo info;

                lock (_info_cache_lock)
                {
                    if (_info_cache.TryGetValue(typeof(DeviceInfo), out info))
                    {
                        Debug.log("Device info cache hit on from " + DeviceName + ".");
                        return (DeviceInfo)info;
                    }
                }

                DeviceCom device = GetAndLockDevice(handle);
                bool unlocked = false;

                try
                {
                    lock (_info_cache_lock)
                    {
                        if (_info_cache.TryGetValue(typeof(DeviceInfo), out info))
                        {
                            UnlockDevice(handle);
                            unlocked = true;
                            Debug.log("Device info cache hit after lock from " + DeviceName + ".");
                            return (DeviceInfo)info;
                        }
                    }
                }
                catch (Exception)
                {
                    if (!unlocked)
                        UnlockDevice(handle);
                    throw;
                }

                DeviceInfo device_info = null;
                try
                {
                    try
                    {
                        // The freshly downloaded type and serial are compared with the info
                        // captured when the device object was opened, which shows whether a
                        // different unit is now on the port.
                        device_info = device.DownloadDeviceInfo(-1);
                        if (!DeviceTypeCompatible.Test(device.DeviceInfo.DeviceType, device_info.DeviceType) || device.DeviceInfo.SerialNumber != device_info.SerialNumber)
                        {
                            // If somebody has physically replaced a T4 with a PulseTrack, it's pretty pointless to keep this link object around.
                            // So, we throw an exception, which should guide the user to recognize the device number to select the appropriate new device
                            try
                            {
                                // On a mismatch the lock is released and the link removed before
                                // throwing; setting unlocked stops the finally block from
                                // releasing a second time, and the result is not cached.
                                UnlockDevice(handle);
                                unlocked = true;
                                DeviceLinkDatabase.Instance.Remove(DeviceData);
                            }
                            catch (Exception e)
                            {
                                Debug.log("Caught exception while trying to remove device link due to changed device: " + e.Message + Environment.NewLine + e.StackTrace);
                            }
                            throw new Exception("The device has changed on " + DevicePort.Address + "." + Environment.NewLine +
                                                "It was a " + device.DeviceInfo.DeviceType + " serial " + device.DeviceInfo.SerialNumber + ", but now it's " + device_info.DeviceType +
                                                " serial " + device_info.SerialNumber);
                        }
                        // Cached only after the identity check passes, so a mismatched download
                        // never serves later callers.
                        lock (_info_cache_lock)
                        {
                            _info_cache.Add(typeof(DeviceInfo), device_info);
                        }
                        Debug.status("Device info download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    if (!unlocked)
                        UnlockDevice(handle);
                }

                return device_info;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading device info from " + DeviceName + " .  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Uses the same double-checked cache as DownloadDeviceInfo but makes no identity check.
        /// </summary>
        public DeviceSensorInfoList DownloadSensorInfo(DeviceLinkHandle handle)
        {
            Debug.status("Downloading sensor info from " + DeviceName + ".");

            try
            {
                DeviceDownloadInfo info;

                lock (_info_cache_lock)
                {
                    if (_info_cache.TryGetValue(typeof(DeviceSensorInfoList), out info))
                    {
                        Debug.log("Sensor info cache hit from " + DeviceName + ".");
                        return (DeviceSensorInfoList)info;
                    }
                }

                DeviceCom device = GetAndLockDevice(handle);
                bool unlocked = false;

                try
                {
                    lock (_info_cache_lock)
                    {
                        if (_info_cache.TryGetValue(typeof(DeviceSensorInfoList), out info))
                        {
                            UnlockDevice(handle);
                            unlocked = true;
                            Debug.log("Sensor info cache hit after lock from " + DeviceName + ".");
                            return (DeviceSensorInfoList)info;
                        }
                    }
                }
                catch (Exception)
                {
                    if (!unlocked)
                        UnlockDevice(handle);
                    throw;
                }

                DeviceSensorInfoList sensor_info = null;
                try
                {
                    try
                    {
                        sensor_info = device.DownloadSensorInfo();
                        lock (_info_cache_lock)
                        {
                            _info_cache.Add(typeof(DeviceSensorInfoList), sensor_info);
                        }
                        Debug.status("Sensor info download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    // Unconditional, because the early cache-hit return leaves the method before
                    // this try, so the semaphore is released only once on each path.
                    UnlockDevice(handle);
                }

                return sensor_info;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading sensor info from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Not cached; every call goes to the device while holding the semaphore.
        /// </summary>
        public DeviceDebugInfo DownloadDebugInfo(DeviceLinkHandle handle)
        {
            Debug.status("Downloading debug info from " + DeviceName + ".");

            try
            {
                DeviceCom device = GetAndLockDevice(handle);

                DeviceDebugInfo debug_info = null;
                try
                {
                    try
                    {
                        debug_info = device.DownloadDebugInfo();
                        Debug.status("Debug info download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }

                return debug_info;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading debug info from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Not cached; every call goes to the device while holding the semaphore.
        /// </summary>
        public DeviceAlarmInfo DownloadAlarmInfo(DeviceLinkHandle handle)
        {
            Debug.status("Downloading alarm info from " + DeviceName + ".");

            try
            {
                DeviceCom device = GetAndLockDevice(handle);

                DeviceAlarmInfo alarm_info = null;
                try
                {
                    try
                    {
                        alarm_info = device.DownloadAlarmInfo();
                        Debug.status("Alarm info download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }

                return alarm_info;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading alarm info from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Uses the separate current-value cache and lock with the same double-checked pattern, so
        /// current values expire on their own timeout.
        /// </summary>
        public DeviceCurrent DownloadCurrent(DeviceLinkHandle handle)
        {
            Debug.status("Downloading current values from " + DeviceName + ".");

            try
            {
                DeviceCurrent info;

                lock (_current_cache_lock)
                {
                    if (_current_cache.TryGetValue(typeof(DeviceCurrent), out info))
                    {
                        Debug.log("Current value cache hit from " + DeviceName + ".");
                        return info;
                    }
                }

                DeviceCom device = GetAndLockDevice(handle);
                bool unlocked = false;

                try
                {
                    lock (_current_cache_lock)
                    {
                        if (_current_cache.TryGetValue(typeof(DeviceCurrent), out info))
                        {
                            UnlockDevice(handle);
                            unlocked = true;
                            Debug.log("Current value cache hit after lock from " + DeviceName + ".");
                            return info;
                        }
                    }
                }
                catch (Exception)
                {
                    if (!unlocked)
                        UnlockDevice(handle);
                    throw;
                }

                DeviceCurrent current = null;
                try
                {
                    try
                    {
                        current = device.DownloadCurrent();
                        lock (_current_cache_lock)
                        {
                            _current_cache.Add(typeof(DeviceCurrent), current);
                        }
                        Debug.status("Current value download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }

                return current;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading current value info from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// port is zero-based here, so the status message shows port + 1. The callback and the info
        /// objects are passed unchanged to the device, and the sample data is never cached.
        /// </summary>
        public DeviceSensorData DownloadData(DeviceLinkHandle handle, DeviceDownloadCallbackDelegate block_callback, int port, DateTime start,
                                       int num_samples, DeviceInfo device_info, DeviceSensorInfoList sensor_info)
        {
            Debug.status("Downloading data from " + DeviceName + " sensor " + (port + 1).ToString() + " starting " + start.ToString("yyyy/MM/dd HH:mm:ss") + " for " + num_samples.ToString() + " samples");

            try
            {
                DeviceCom device = GetAndLockDevice(handle);

                DeviceSensorData data = null;
                try
                {
                    try
                    {
                        data = device.DownloadData(block_callback, port, start, num_samples, device_info, sensor_info);
                        Debug.status("Sample data download from " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }

                return data;
            }
            catch (Exception)
            {
                Debug.status("Error while downloading sample data from " + DeviceName + ".  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Holds the semaphore for the reboot request; the device object is not discarded
        /// afterwards, and any later reset is left to other code paths.
        /// </summary>
        public void RebootToBootloader(DeviceLinkHandle handle)
        {
            Debug.status("Rebooting " + DeviceName + " into bootloader mode.");

            try
            {
                DeviceCom device = GetAndLockDevice(handle);

                try
                {
                    try
                    {
                        device.RebootToBootloader();
                        Debug.status("Reboot of " + DeviceName + " successful.");
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                finally
                {
                    UnlockDevice(handle);
                }
            }
            catch (Exception)
            {
                Debug.status("Error while rebooting " + DeviceName + " to bootloader.  See the device diagnostics for more details.");
                throw;
            }
        }

        /// <summary>
        /// Empty until the first open sets DeviceData, so status messages before that show no name.
        /// </summary>
        string DeviceName { get { if (DeviceData == null) return ""; else return DeviceDatabase.Instance.DeviceName(DeviceData.ID); } }
        #endregion
    }
}
