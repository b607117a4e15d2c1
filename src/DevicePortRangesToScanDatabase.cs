/*
 * Keeps the process-wide list of device port ranges to scan, stored in a per-user config file and
 * loaded from it on first access through Instance. Instantiate loads the file through
 * GetRoamingConfiguration. If that leaves no instance, it backs the file up, posts an error
 * message through MessageQueue and falls back to a list holding only
 * DeviceSerialPortRange.AllSerialPorts. Add, Remove and Clear change the list under a mutex,
 * rewrite the whole file with SaveRoamingConfiguration and then raise DevicePortRangesUpdated.
 * Readers enumerate the object itself, which takes the mutex once per element, so no caller holds
 * it while handling a range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Management;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace TView
{
    public class DevicePortRangesToScanDatabase : ConfigurationElement, IEnumerable
    {
        /// <summary>
        /// Guards DevicePortRangesToScan. The owning thread may take a Mutex again, and each
        /// WaitOne needs its own ReleaseMutex.
        /// </summary>
        private System.Threading.Mutex _device_port_ranges_mutex;
        private static object syncRoot = new Object();
        private static int count = 0;
        private object _pulse_object;
        /// <summary>
        /// Backing field of the DevicePortRangesUpdated event; it is changed only by the
        /// compare-and-swap loops in the event's accessors.
        /// </summary>
        private DevicePortRangesUpdatedDelegate _delegate;
        public delegate void DevicePortRangesUpdatedDelegate(DevicePortRangesToScanDatabase sender);

        /// <summary>
        /// Private, so the only instances are the one built by GetRoamingConfiguration and the
        /// fallback in Instantiate.
        /// </summary>
        private DevicePortRangesToScanDatabase()
        {
            _pulse_object = new object();
            _device_port_ranges_mutex = new System.Threading.Mutex(false);
            _delegate = null;
        }

        public static void Instantiate()
        {
            // The outer null check skips the lock once the instance exists. The inner check stops
            // a thread that waited on the lock from loading the file a second time.
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        // Sets instance on success and leaves it null on any exception, which is
                        // what IsInitialized tests next.
                        GetConfiguration();
                        if (!IsInitialized)
                        {
                            // A null backup name comes from a failed copy or from all backup names
                            // being in use; it only drops the second line of the message.
                            string backFN = BackupConfiguration();
                            string msg = "Device port ranges file corrupt.  Ignoring.";
                            if (backFN != null)
                                msg += "\nBackup of config file saved to " + backFN;
                            MessageQueue.AddMessage(new Message(null, msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand));
                            // Filled directly rather than through Add, so there is no mutex wait
                            // and no event; no other thread can see this object until it is
                            // assigned below.
                            DevicePortRangesToScanDatabase fallback = new DevicePortRangesToScanDatabase();
                            fallback.DevicePortRangesToScan.Add(DeviceSerialPortRange.AllSerialPorts);
                            // Rewrites the config file from this one-range list.
                            fallback.SaveConfiguration();
                            instance = fallback;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// volatile, so a thread that passes the unlocked check in Instantiate sees the assigned
        /// object.
        /// </summary>
        private static volatile DevicePortRangesToScanDatabase instance;

        public static bool IsInitialized
        {
            // True once a load or the fallback has assigned instance; inside Instantiate it
            // reports whether GetConfiguration succeeded.
            get { return !(instance == null); }
        }

        public static DevicePortRangesToScanDatabase Instance
        {
            get
            {
                // Every read goes through Instantiate, so the first caller pays for loading the
                // file and later callers do only a null check.
                Instantiate();
                return instance;
            }
        }

        public void Add(DevicePortRange device_port_range)
        {
            // Only the list change is under the mutex. The save then enumerates this object,
            // taking the mutex per element, and handlers run only after the file has been written.
            _device_port_ranges_mutex.WaitOne();
            DevicePortRangesToScan.Add(device_port_range);
            _device_port_ranges_mutex.ReleaseMutex();
            SaveConfiguration();
            if (_delegate != null)
                _delegate(this);
        }

        /// <summary>
        /// Returns a thread safe enumerator of the device port ranges
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator()
        {
            // The count is re-read under the mutex at every step, and the mutex is released before
            // each yield, so the caller never holds it between elements. Other threads may change
            // the list in between. A removal before the current index shifts the next element into
            // the slot just read, so that element is skipped; a shrink ends the loop early.
            for (int i = 0; ; i++)
            {
                _device_port_ranges_mutex.WaitOne();
                // On this exit path the mutex from this WaitOne is still held; it is released
                // after the loop.
                if (i >= DevicePortRangesToScan.Count)
                    break;
                DevicePortRange device_port_range = DevicePortRangesToScan[i];
                _device_port_ranges_mutex.ReleaseMutex();
                yield return device_port_range;
            }
            _device_port_ranges_mutex.ReleaseMutex();
        }

        /// <summary>
        /// Removes only the first element that Equals the argument. The file is rewritten and the
        /// event raised even when nothing matched.
        /// </summary>
        public void Remove(DevicePortRange device_port_range)
        {
            _device_port_ranges_mutex.WaitOne();
            for (int i = 0; i < DevicePortRangesToScan.Count; i++)
            {
                if (DevicePortRangesToScan[i].Equals(device_port_range))
                {
                    DevicePortRangesToScan.RemoveAt(i);
                    break;
                }
            }
            _device_port_ranges_mutex.ReleaseMutex();
            SaveConfiguration();
            if (_delegate != null)
                _delegate(this);
        }

        public void Clear()
        {
            _device_port_ranges_mutex.WaitOne();
            DevicePortRangesToScan.Clear();
            _device_port_ranges_mutex.ReleaseMutex();
            SaveConfiguration();
            if (_delegate != null)
                _delegate(this);
        }

        /// <summary>
        /// Walks the shared Instance rather than this object. It returns true at the first range
        /// whose ContainsAddress accepts the port, and false when none does, including when the
        /// list is empty.
        /// </summary>
        public bool ContainsAddress(DevicePort device_port)
        {
            foreach (DevicePortRange device_port_range in Instance)
            {
                if (device_port_range.ContainsAddress(device_port))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Updates _delegate without a lock. Each accessor reads the current delegate, builds the
        /// combined one and swaps it in with CompareExchange only if _delegate still holds the
        /// value read. If another thread changed it in between, CompareExchange returns that newer
        /// value and the loop retries with it, so no concurrent subscription is lost.
        /// </summary>
        public event DevicePortRangesUpdatedDelegate DevicePortRangesUpdated
        {
            add
            {
                DevicePortRangesUpdatedDelegate _new_delegate = _delegate;
                DevicePortRangesUpdatedDelegate _assumed_delegate;
                do
                {
                    _assumed_delegate = _new_delegate;
                    DevicePortRangesUpdatedDelegate _new_value = (DevicePortRangesUpdatedDelegate)Delegate.Combine(_assumed_delegate, value);
                    _new_delegate = System.Threading.Interlocked.CompareExchange<DevicePortRangesUpdatedDelegate>(ref _delegate, _new_value, _assumed_delegate);
                } while ((object)_new_delegate != (object)_assumed_delegate);
            }
            // Same retry loop with Delegate.Remove. Removing a handler that was never added leaves
            // the value unchanged, and the first swap succeeds.
            remove
            {
                DevicePortRangesUpdatedDelegate _new_delegate = _delegate;
                DevicePortRangesUpdatedDelegate _assumed_delegate;
                do
                {
                    _assumed_delegate = _new_delegate;
                    DevicePortRangesUpdatedDelegate _new_value = (DevicePortRangesUpdatedDelegate)Delegate.Remove(_assumed_delegate, value);
                    _new_delegate = System.Threading.Interlocked.CompareExchange<DevicePortRangesUpdatedDelegate>(ref _delegate, _new_value, _assumed_delegate);
                } while ((object)_new_delegate !=
(object)_assumed_delegate);
            }
        }

        /// <summary>
        /// Held in the base ConfigurationElement's property bag under this key.
        /// </summary>
        [ConfigurationProperty("device_port_ranges_to_scan", IsRequired = true)]
        public DevicePortRangesToScanElementCollection DevicePortRangesToScan
        {
            get
            {
                return (DevicePortRangesToScanElementCollection)this["device_port_ranges_to_scan"];
            }
            
            // Only GetRoamingConfiguration assigns this. The old collection is emptied and the new
            // one stored, both under the mutex, and then the file is rewritten.
            private set
            {
                _device_port_ranges_mutex.WaitOne();
                DevicePortRangesToScanElementCollection elements = (DevicePortRangesToScanElementCollection)this["device_port_ranges_to_scan"];
                if (elements != null)
                {
                    elements.Clear();
                }
                this["device_port_ranges_to_scan"] = value;
                _device_port_ranges_mutex.ReleaseMutex();
                SaveConfiguration();
            }
        }

            private static string BackupConfiguration()
            {
                return BackupRoamingConfiguration();
            }

            private static void GetConfiguration()
            {
                GetRoamingConfiguration();
            }

            public void SaveConfiguration()
            {
                SaveRoamingConfiguration();
            }

            /// <summary>
            /// Tries filename.bak first, then filename0.bak up to filename99.bak, taking the first
            /// name not on disk. For example, with x.config.bak and x.config0.bak present it copies
            /// to x.config1.bak. Returns null when all 101 names exist or when the copy throws, for
            /// instance because the file itself is missing.
            /// </summary>
            private static string BackupRoamingConfiguration()
            {
                string filename = GetRoamingConfigFilename();
                string backup_path = filename + ".bak";
                try
                {
                    if (File.Exists(backup_path))
                    {
                        for (int i = 0; i < 100; i++)
                        {
                            backup_path = filename + i.ToString() + ".bak";
                            if (!File.Exists(backup_path))
                                break;
                        }
                    }
                    if (!File.Exists(backup_path))
                        File.Copy(filename, backup_path);
                    else
                        return null;
                }
                catch
                {
                    return null;
                }
                return backup_path;
            }

            /// <summary>
            /// Same naming scheme as BackupRoamingConfiguration, applied to the name
            /// GetAppConfigFilename returns.
            /// </summary>
            private static string BackupAppConfiguration()
            {
                string filename = GetAppConfigFilename();
                string backup_path = filename + ".bak";
                try
                {
                    if (File.Exists(backup_path))
                    {
                        for (int i = 0; i < 100; i++)
                        {
                            backup_path = filename + i.ToString() + ".bak";
                            if (!File.Exists(backup_path))
                                break;
                        }
                    }
                    if (!File.Exists(backup_path))
                        File.Copy(filename, backup_path);
                    else
                        return null;
                }
                catch
                {
                    return null;
                }
                return backup_path;
            }

            /// <summary>
            /// Takes the path the runtime reports for this executable's per-user roaming-and-local
            /// configuration and inserts _device_port_ranges_to_scan before its extension. For
            /// example, user.config becomes user_device_port_ranges_to_scan.config; a path without
            /// an extension gets the suffix appended.
            /// </summary>
            private static string GetRoamingConfigFilename()
            {
                System.Configuration.Configuration roamingConfig = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal);
                count++;
                string path = roamingConfig.FilePath;
                if (System.IO.Path.HasExtension(path))
                {
                    string extension = System.IO.Path.GetExtension(path);
                    path = path.Substring(0, path.Length - extension.Length) + "_device_port_ranges_to_scan" + extension;
                }
                else
                    path += "_device_port_ranges_to_scan";
                return path;
            }

            private static string GetPreviousRoamingConfigFilename(string fn, out System.Version thisVersion, out System.Version prevVersion)
            {
                string versionDir = System.IO.Directory.GetParent(fn).FullName;
                thisVersion = new System.Version(System.IO.Directory.GetParent(fn).Name);
                prevVersion = null;
                string prevDir = null;
                foreach (System.IO.DirectoryInfo dir in System.IO.Directory.GetParent(versionDir).GetDirectories())
                {
                    if (dir.FullName == versionDir)
                        continue;
                    System.Version v;
                    try
                    {
                        v = new System.Version(dir.Name);
                    }
                    catch
                    {
                        continue;
                    }
                    if (v >= thisVersion)
                        continue;
                    if ((prevVersion == null) || (prevVersion < v))
                    {
                        prevVersion = v;
                        prevDir = dir.FullName;
                    }
                }
                if (prevDir == null)
                    return null;
                // prevDir is already a full path, so the inner Path.Combine returns it unchanged
                // and only fn's file name is appended.
                return System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Directory.GetParent(versionDir).FullName, prevDir), System.IO.Path.GetFileName(fn));
            }

            private static string GetAppConfigFilename()
            {
                string[] args = Environment.GetCommandLineArgs();
                string exe_path = System.IO.Path.Combine(Environment.CurrentDirectory, args[0]);
                try
                {
                    Configuration appConfig = ConfigurationManager.OpenExeConfiguration(exe_path);
                    string path = appConfig.FilePath;
                    if (System.IO.Path.HasExtension(path))
                    {
                        string extension = System.IO.Path.GetExtension(path);
                        path = path.Substring(0, path.Length - extension.Length) + "_device_port_ranges_to_scan." + extension;
                    }
                    else
                        path += "_device_port_ranges_to_scan";
                }
                catch (System.Exception ex)
                {
                    Console.Write("Config caught exception " + ex.ToString());
                }
                return null;
            }

            /// <summary>
            /// Loads the DevicePortRangesToScanDatabase section from the roaming file into a new
            /// instance. A missing section triggers a copy of the previous version's file and one
            /// more pass. If that pass still finds no section, the second File.Copy throws because
            /// the file now exists; the exception is logged and a default section is created, so
            /// the loop runs at most twice. Any exception caught at the end leaves instance null,
            /// which is the signal Instantiate checks.
            /// </summary>
            private static void GetRoamingConfiguration()
            {
                // Cleared first, so a failure anywhere below leaves IsInitialized false.
                instance = null;
                string section_name = "DevicePortRangesToScanDatabase";
                System.Configuration.Configuration roamingConfig;
                DevicePortRangesToScanDatabaseConfigurationSection deviceLinkDBConfig = null;
                DevicePortRangesToScanDatabase loaded = null;
                string filename = GetRoamingConfigFilename();
                try
                {
                    // filename is never reassigned, so the loop ends only at the break below or on
                    // an exception; the continue after copying an older file reopens the
                    // configuration from that copy.
                    while (filename != null)
                    {
                        System.Configuration.ExeConfigurationFileMap configFile = new System.Configuration.ExeConfigurationFileMap();
                        configFile.ExeConfigFilename = filename;
                        roamingConfig = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFile, System.Configuration.ConfigurationUserLevel.None);
                        Debug.log("Configuration file is: " + roamingConfig.FilePath);
                        deviceLinkDBConfig = (DevicePortRangesToScanDatabaseConfigurationSection)roamingConfig.GetSection(section_name);
                        // Saved only when the section was read, so a missing file stays absent
                        // for the copy of an older version's file below.
                        if (deviceLinkDBConfig != null)
                            roamingConfig.Save(System.Configuration.ConfigurationSaveMode.Modified);
                        // Makes ConfigurationManager re-read this section name on its next access.
                        System.Configuration.ConfigurationManager.RefreshSection(section_name);
                        if (deviceLinkDBConfig == null)
                        {
                            try
                            {
                                System.Version thisVersion;
                                System.Version prevVersion;
                                string backFile = GetPreviousRoamingConfigFilename(filename, out thisVersion, out prevVersion);
                                if (backFile != null)
                                {
                                    // The current version's directory may not exist yet, so it is
                                    // created before the copy.
                                    string dir = Path.GetDirectoryName(filename);
                                    if (!System.IO.Directory.Exists(dir))
                                        System.IO.Directory.CreateDirectory(dir);
                                    File.Copy(backFile, filename);
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.log("Unable to open backup config file.  Exception: " + ex.Message);
                                Debug.log(ex.StackTrace);
                                deviceLinkDBConfig = null;
                            }
                        }
                        if (deviceLinkDBConfig == null)
                        {
                            deviceLinkDBConfig = new DevicePortRangesToScanDatabaseConfigurationSection();
                            // Lets the section be defined and overridden at the per-user level;
                            // Type is written into the section declaration so the file can be read
                            // back as this section class.
                            deviceLinkDBConfig.SectionInformation.AllowExeDefinition = System.Configuration.ConfigurationAllowExeDefinition.MachineToLocalUser;
                            deviceLinkDBConfig.SectionInformation.AllowOverride = true;
                            deviceLinkDBConfig.SectionInformation.Type = "TView.DevicePortRangesToScanDatabaseConfigurationSection, TView 6.0";
                            deviceLinkDBConfig.DevicePortRangesToScanDatabaseElement = new DevicePortRangesToScanElementCollection();
                            // A newly created section starts with all serial ports as its only
                            // range.
                            deviceLinkDBConfig.DevicePortRangesToScanDatabaseElement.Add(DeviceSerialPortRange.AllSerialPorts);
                            roamingConfig.Sections.Add(section_name, deviceLinkDBConfig);
                            roamingConfig.Save(System.Configuration.ConfigurationSaveMode.Modified);
                            System.Configuration.ConfigurationManager.RefreshSection(section_name);
                        }
                        loaded = new DevicePortRangesToScanDatabase();
                        // This setter also saves, so the file is written once more before instance
                        // is set.
                        loaded.DevicePortRangesToScan = deviceLinkDBConfig.DevicePortRangesToScanDatabaseElement;
                        if (loaded._delegate != null)
                            loaded._delegate(loaded);
                        break;
                    }
                    // Each element read from the file is replaced by the object
                    // DevicePortRangeFactory.GetDevicePortRange returns for it, before the
                    // instance is published.
                    for (int i = 0; i < loaded.DevicePortRangesToScan.Count; i++)
                        loaded.DevicePortRangesToScan[i] = DevicePortRangeFactory.GetDevicePortRange(loaded.DevicePortRangesToScan[i]);
                    instance = loaded;

                }
                catch (System.Configuration.ConfigurationErrorsException ex)
                {
                    // Both handlers only log. Because instance is still null, Instantiate then
                    // backs up the file and uses the default list.
                    Debug.status("Unable to read device port ranges to scan config file");
                    Debug.log("Exception error: " + ex.Message);
                    Debug.log(ex.StackTrace);
                }
                catch (Exception ex)
                {
                    Debug.status("Unable to read device port ranges to scan config file");
                    Debug.log("Exception error: " + ex.Message);
                    Debug.log(ex.StackTrace);
                }
            }

            /// <summary>
            /// Rewrites the roaming file from the current list. If the section fails to load, the
            /// file is deleted and an empty configuration is opened in its place. Otherwise the
            /// existing section is emptied and refilled, or a new section is added. Errors are
            /// logged and not rethrown, so Add, Remove and Clear keep their in-memory change even
            /// when the file was not written.
            /// </summary>
            private void SaveRoamingConfiguration()
            {
                string section_name = "DevicePortRangesToScanDatabase";
                DevicePortRangesToScanDatabaseConfigurationSection deviceLinkDBConfig = null;
                try
                {
                    System.Configuration.ExeConfigurationFileMap configFile = new System.Configuration.ExeConfigurationFileMap();
                    configFile.ExeConfigFilename = GetRoamingConfigFilename();
                    System.Configuration.Configuration roamingConfig = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFile, System.Configuration.ConfigurationUserLevel.None);
                    try
                    {
                        deviceLinkDBConfig = (DevicePortRangesToScanDatabaseConfigurationSection)roamingConfig.GetSection(section_name);
                    }
                    catch
                    {
                        // An unreadable file is discarded here; in Instantiate's fallback path,
                        // the backup copy was already made before this save.
                        System.IO.File.Delete(configFile.ExeConfigFilename);
                        deviceLinkDBConfig = null;
                        roamingConfig = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFile, System.Configuration.ConfigurationUserLevel.None);
                    }
                    roamingConfig.Save(System.Configuration.ConfigurationSaveMode.Modified);
                    System.Configuration.ConfigurationManager.RefreshSection(section_name);
                    if (deviceLinkDBConfig == null)
                    {
                        deviceLinkDBConfig = new DevicePortRangesToScanDatabaseConfigurationSection();
                        deviceLinkDBConfig.SectionInformation.AllowExeDefinition = System.Configuration.ConfigurationAllowExeDefinition.MachineToLocalUser;
                        deviceLinkDBConfig.SectionInformation.AllowOverride = true;
                        deviceLinkDBConfig.SectionInformation.Type = "TView.DevicePortRangesToScanDatabaseConfigurationSection, TView 6.0";
                        // Enumerating this takes the mutex once per element, so the list is copied
                        // one range at a time.
                        foreach (DevicePortRange device_port_range in this)
                        {
                            deviceLinkDBConfig.DevicePortRangesToScanDatabaseElement.Add(device_port_range);
                        }
                        roamingConfig.Sections.Add(section_name, deviceLinkDBConfig);
                    }
                    else
                    {
                        // The existing section is reused: its list is emptied and refilled in the
                        // current order.
                        deviceLinkDBConfig.DevicePortRangesToScanDatabaseElement.Clear();
                        foreach (DevicePortRange device_port_range in this)
                        {
                            deviceLinkDBConfig.DevicePortRangesToScanDatabaseElement.Add(device_port_range);
                        }
                    }
                    // Forced, since Mono skips saving a file whose only list is now empty.
                    roamingConfig.Save(System.Configuration.ConfigurationSaveMode.Modified, true);
                    System.Configuration.ConfigurationManager.RefreshSection(section_name);
                    Debug.log("Configuration file is: " + roamingConfig.FilePath);
                }
                catch (System.Configuration.ConfigurationErrorsException ex)
                {
                    Debug.status("Unable to save device port ranges to scan config file");
                    Debug.log("Exception error: " + ex.Message);
                    Debug.log(ex.StackTrace);
                }
                catch (Exception ex)
                {
                    Debug.status("Unable to save device port ranges to scan config file");
                    Debug.log("Exception error: " + ex.Message);
                    Debug.log(ex.StackTrace);
                }
            }
    }
}
