/*
 * Keeps the list of live device links behind a lazily created singleton, with a mutex guarding
 * reads and changes of that list. Get finds a link by device data ID or by port and returns a
 * handle from it. Add either merges a new link into the existing one for the same ID or appends
 * it, then copies the port onto the matching DeviceData. Remove closes and drops the links for a
 * DeviceData. The constructor hooks DeviceDatabase removals so that a removed device also loses
 * its link.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;

namespace TView
{
    /**************************************************************************
    *                DEVICE LINK DATABASE
    **************************************************************************/
    public class DeviceLinkDatabase
    {
        // Singleton pattern
        private static object syncRoot = new Object();     // Used for locking during initialization
        private static volatile DeviceLinkDatabase instance = null;

        private DeviceLinkDatabase()
        {
            _mutex = new Mutex();

            _links = new List<DeviceLink>();

            // From here on, every device removed from DeviceDatabase triggers
            // Instance_DeviceRemoved for this singleton.
            DeviceDatabase.Instance.DeviceRemoved += new DeviceDatabase.DeviceRemovedEventHandler(Instance_DeviceRemoved);
        }

        // Kill the link if the device has been removed from the ddatabase properly
        private void Instance_DeviceRemoved(DeviceDatabase sender, int device_data_id)
        {
            // If this device has a link available, kill it
            DeviceLinkHandle l = Get(device_data_id);
            // Get takes and releases the mutex on its own, so the lock is taken again here. The
            // link is removed from the list before CloseDevice runs, and both steps happen under
            // the mutex.
            if (l != null)
            {
                DeviceLink dl = l.DeviceLink;
                // Don't kill while iterating!  Always lock!
                _mutex.WaitOne();
                try
                {
                    DeviceLinks.Remove(dl);
                    dl.CloseDevice();
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Double-checked locking. The outer test skips the lock once the instance exists. The
        /// inner test stops two threads that both saw null from each creating an instance. The
        /// field is volatile so other threads see the finished object.
        /// </summary>
        public static void Instantiate()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new DeviceLinkDatabase();
                    }
                }
            }
        }

        public static bool IsInitialized
        {
            get { return instance != null; }
        }

        //singleton pattern implementation
        //This property returns a singleton instance of the database settings
        public static DeviceLinkDatabase Instance
        {
            get
            {
                Instantiate();

                return instance;
            }
        }

        int _next_id;

        private Mutex _mutex;
        private List<DeviceLink> _links;

        /// <summary>
        /// Returns a handle for the first link whose DeviceData.ID matches. It returns null for a
        /// negative ID or when nothing matches. The mutex is released by hand on each exit, and on
        /// an exception it is released before rethrowing.
        /// </summary>
        public DeviceLinkHandle Get(int device_data_id)
        {
            if (device_data_id < 0)
                return null;

            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < DeviceLinks.Count; i++)
                {
                    DeviceLink d = DeviceLinks[i];
                    if (d.DeviceData.ID == device_data_id)
                    {
                        // The lock is dropped before GetHandle runs, so GetHandle is called
                        // without holding the mutex.
                        _mutex.ReleaseMutex();
                        return d.GetHandle();
                    }
                }
            }
            catch (Exception)
            {
                _mutex.ReleaseMutex();
                throw;
            }
            _mutex.ReleaseMutex();
            return null;
        }

        public DeviceLinkHandle Get(DevicePort device_port)
        {
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < DeviceLinks.Count; i++)
                {
                    DeviceLink dl = DeviceLinks[i];
                    // Ports are compared with ==. The first matching link wins.
                    if (dl.DevicePort == device_port)
                    {
                        _mutex.ReleaseMutex();
                        return dl.GetHandle();
                    }
                }
            }
            catch (Exception)
            {
                _mutex.ReleaseMutex();
                throw;
            }
            _mutex.ReleaseMutex();
            return null;
        }

        /// <summary>
        /// When a link with the same device data ID already exists, the new link is merged into it
        /// with MergeLinks and is not added to the list. Otherwise it is appended. In both cases
        /// the DeviceData in DeviceDatabase is then pointed at the new link's port and the change
        /// is logged. Nothing is updated or logged if DeviceDatabase has no entry for the ID.
        /// </summary>
        public void Add(DeviceLink device_link)
        {
            string device_name = "";
            DeviceData device_data;
            DeviceLinkHandle dlh = Get(device_link.DeviceData.ID);
            if (dlh != null)
            {
                // Merge this device link with the existing one
                DeviceLink d = dlh.DeviceLink;
                // The address is read before MergeLinks so the log can show both the old port and
                // the new one.
                string old_port_addr = d.DevicePort.Address;
                d.MergeLinks(device_link);

                device_data = DeviceDatabase.Instance.Get(device_link.DeviceData.ID);
                if (device_data != null)
                {
                    device_data.DevicePort = device_link.DevicePort;

                    if (device_data.Name != null)
                        device_name = device_data.Name;

                    Debug.log("Modifying link to device " + device_name + " serial number " + device_data.SerialNumber + " from port " + old_port_addr + " to " + device_link.DevicePort.Address);
                }
            }
            else
            {
                // The mutex covers only the append. The DeviceDatabase update below runs outside
                // it.
                _mutex.WaitOne();
                try
                {
                    DeviceLinks.Add(device_link);
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }

                device_data = DeviceDatabase.Instance.Get(device_link.DeviceData.ID);
                if (device_data != null)
                {
                    device_data.DevicePort = device_link.DevicePort;

                    if (device_data.Name != null)
                        device_name = device_data.Name;

                    Debug.log("Adding link to device " + device_name + " serial number " + device_data.SerialNumber + " from port " + device_link.DevicePort.Address);
                }
            }
        }
        /// <summary>
        /// Closes and drops every link whose DeviceData compares == to the argument. Failures from
        /// CloseDevice or RemoveAt are swallowed so the loop goes on through the rest of the list.
        /// The mutex is released in finally.
        /// </summary>
        public void Remove(DeviceData device_data)
        {
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < DeviceLinks.Count; i++)
                    if (DeviceLinks[i].DeviceData == device_data)
                    {
                        string device_name = "";
                        if (device_data.Name != null)
                            device_name = device_data.Name;

                        DevicePort port = DeviceLinks[i].DevicePort;
                        string port_name = "(null)";
                        if (port != null)
                            port_name = port.Address;

                        Debug.log("Removing link to device " + device_name + " serial number " + device_data.SerialNumber + " from port " + port_name);

                        try
                        {
                            DeviceLinks[i].CloseDevice();
                        }
                        catch
                        {
                        }

                        try
                        {
                            // The post-decrement makes the loop's i++ come back to the same index,
                            // which now holds the next link. For example, removing at i = 2 sets i
                            // to 1, and the next pass checks index 2 again.
                            DeviceLinks.RemoveAt(i--);
                        }
                        catch
                        {
                        }   
                    }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }

            // If this is an unnamed device, no one else is going to delete it from the device
            // databse.  We need to do that here, outside the lock: the removal tells the main
            // window, which may be waiting for the lock.
            if (device_data.Name == null)
                DeviceDatabase.Instance.Remove(device_data.ID);

        }

        /// <summary>
        /// Hands out the guarded list itself, so callers see the same list that the mutex protects.
        /// </summary>
        public List<DeviceLink> DeviceLinks
        {
            get { return _links; }
        }
    }
}
