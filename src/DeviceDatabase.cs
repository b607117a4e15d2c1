/*
 * Keeps the list of known devices as a configuration element stored in the DeviceDatabase section
 * of the per-user roaming-and-local config file, with one shared instance built on the first read
 * of Instance. Instantiate loads it through GetRoamingConfiguration, which can copy the file from
 * the newest older version directory. If loading fails, Instantiate backs the file up, queues an
 * error message, and saves an empty database. Add, Get, Remove and the Devices setter work under
 * _mutex. Add and Remove give IDs from NextID and write the whole list back through
 * SaveConfiguration, which makes writers take turns on syncRoot. Changes reach subscribers through
 * DeviceAdded, DeviceRemoving, DeviceRemoved and DeviceNamed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Threading;

namespace TView
{
    /// <summary>
    /// As a ConfigurationElement, its device list lives in the element's property bag under the key
    /// "devices". The private constructor means instances come only from GetRoamingConfiguration
    /// and the recovery path of Instantiate.
    /// </summary>
    public class DeviceDatabase : ConfigurationElement
    {
        ////////////////////////////////////
        // ELEMENT PROPERTIES
        ////////////////////////////////////

        [ConfigurationProperty("devices", IsRequired = true)]
        public DeviceDataElementCollection Devices
        {
            get
            {
                return (DeviceDataElementCollection)this["devices"];
            }
            private set
            {
                // The setter holds _mutex so no lookup walks the list while it is being swapped.
                // GetRoamingConfiguration calls it once, right after construction, because _mutex
                // only exists from the constructor on.
                _mutex.WaitOne();
                try
                {
                    this["devices"] = value;
                }
                finally
                {
                    _mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// ID the next added device receives. At load it is set to one past the highest stored ID:
        /// IDs 2 and 5 give 6, and an empty list gives 1.
        /// </summary>
        private int _next_id = 1;
        public int NextID { get { return _next_id; } set { _next_id = value; } }

        /// <summary>
        /// Creates _mutex before anything can touch Devices. NextID starts at 1 and is overwritten
        /// by the loader with the value scanned from the file.
        /// </summary>
        private DeviceDatabase()
            : base()
        {
            DeviceRemovingEventHandlers = null;
            DeviceRemovedEventHandlers = null;
            DeviceAddedEventHandlers = null;
            DeviceNamedEventHandlers = null;

            NextID = 1;

            _mutex = new Mutex();
        }
        private Mutex _mutex;
        /// <summary>
        /// Double-checked locking: the volatile instance lets later calls skip syncRoot, and the
        /// second test inside the lock stops two threads that raced past the first test from both
        /// loading. A failed load leaves instance null, so the recovery path copies the file aside,
        /// queues the message, and makes an empty database the instance before saving it.
        /// </summary>
        public static void Instantiate()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        GetConfiguration();
                        if (!IsInitialized)
                        {   // Couldn't read the file (corrupted?) so just overwrite it with an empty database.
                            string back_fn = BackupConfiguration();
                            string msg = "Device config file corrupt.  Ignoring.";
                            if (back_fn != null)
                                msg += "\nBackup of config file saved to " + back_fn;
                            MessageQueue.AddMessage(new Message(null, msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
                            instance = new DeviceDatabase();
                            instance.SaveConfiguration();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Instantiate reads this right after GetConfiguration to tell whether the load produced an
        /// instance.
        /// </summary>
        public static bool IsInitialized
        {
            get { return instance != null; }
        }

        //singleton pattern implementation
        //This property returns a singleton instance of the database settings
        public static DeviceDatabase Instance
        {
            get
            {
                // Every read passes through Instantiate, so the first access performs the load and
                // later ones cost only the null test.
                Instantiate();

                return instance;
            }
        }

        public delegate void DeviceRemovingEventHandler(DeviceDatabase sender, int device_data_id);
        public delegate void DeviceRemovedEventHandler(DeviceDatabase sender, int device_data_id);
        public delegate void DeviceAddedEventHandler(DeviceDatabase sender, int device_data_id);
        public delegate void DeviceNamedEventHandler(DeviceDatabase sender, int device_data_id);
        /// <summary>
        /// Handlers for DeviceRemoving and DeviceRemoved run inside Remove while _mutex is held, on
        /// the removing thread. DeviceAdded fires after Add has released the mutex. DeviceNamed
        /// fires from NameDevice without any lock.
        /// </summary>
        public event DeviceRemovedEventHandler DeviceRemoving { add { DeviceRemovingEventHandlers += value; } remove { DeviceRemovingEventHandlers -= value; } }
        private DeviceRemovedEventHandler DeviceRemovingEventHandlers;
        public event DeviceRemovedEventHandler DeviceRemoved { add { DeviceRemovedEventHandlers += value; } remove { DeviceRemovedEventHandlers -= value; } }
        private DeviceRemovedEventHandler DeviceRemovedEventHandlers;
        public event DeviceAddedEventHandler DeviceAdded { add { DeviceAddedEventHandlers += value; } remove { DeviceAddedEventHandlers -= value; } }
        private DeviceAddedEventHandler DeviceAddedEventHandlers;
        public event DeviceNamedEventHandler DeviceNamed { add { DeviceNamedEventHandlers += value; } remove { DeviceNamedEventHandlers -= value; } }
        private DeviceNamedEventHandler DeviceNamedEventHandlers;

        /// <summary>
        /// A device is a duplicate when its name matches an existing one, or when its type is
        /// compatible and its serial number is equal. The check runs before anything changes, so
        /// the exception leaves NextID and the list untouched. On success, with NextID 4 the device
        /// gets ID 4, NextID becomes 5, the list is saved, and DeviceAdded fires after the mutex is
        /// released.
        /// </summary>
        private int Add(DeviceData device)
        {
            _mutex.WaitOne();
            try
            {
                // Make sure there's no other device already present.
                for (int i = 0; i < Devices.Count; i++)
                {
                    if (Devices[i].Name == device.Name ||
                        (DeviceTypeCompatible.Test(Devices[i].Type, device.Type) && Devices[i].SerialNumber == device.SerialNumber))
                        throw new Exception("Cannot add this device because it already exists in the database.");
                }

                device.ID = NextID;
                NextID++;

                Devices.Add(device);

                SaveConfiguration();
            }
            finally
            {
                _mutex.ReleaseMutex();
            }

            // Notify that a new device was added
            if (DeviceAddedEventHandlers != null)
                DeviceAddedEventHandlers(this, device.ID);

            return device.ID;
        }
        /// <summary>
        /// Unlike the private overload, this one compares names not at all: only a compatible type
        /// plus an equal serial number counts as a duplicate. The entry is built with ID -1. It
        /// gets its real ID and port only after the check passes. The returned object is the same
        /// one stored in Devices.
        /// </summary>
        public DeviceData Add(DeviceInfo device_info, DevicePort device_port)
        {
            DeviceData new_device_data = null;

            _mutex.WaitOne();
            try
            {
                new_device_data = new DeviceData(-1, device_info);

                // Make sure there's no other device already present.
                for (int i = 0; i < Devices.Count; i++)
                {
                    if (DeviceTypeCompatible.Test(Devices[i].Type, device_info.DeviceType) &&
                            Devices[i].SerialNumber == device_info.SerialNumber)
                        throw new Exception("Cannot add this device because it already exists in the database.");
                }

                new_device_data.ID = NextID;
                new_device_data.DevicePort = device_port;
                NextID++;

                Devices.Add(new_device_data);

                SaveConfiguration();
            }
            finally
            {
                _mutex.ReleaseMutex();
            }

            // Notify that a new device was added
            if (DeviceAddedEventHandlers != null)
                DeviceAddedEventHandlers(this, new_device_data.ID);

            return new_device_data;
        }

        /// <summary>
        /// Linear scan by ID. It returns the stored object itself, or null for an unknown ID. The
        /// return inside try still runs the finally, so the mutex is released on both paths.
        /// </summary>
        public DeviceData Get(int device_data_id)
        {
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    DeviceData d = Devices[i];
                    if (d.ID == device_data_id)
                        return d;
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            return null;
        }
        /// <summary>
        /// Returns the first device whose Name equals device_name with ordinal string comparison,
        /// or null when none does.
        /// </summary>
        public DeviceData GetByDeviceName(string device_name)
        {
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    DeviceData d = Devices[i];
                    if (d.Name == device_name)
                        return d;
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
            return null;
        }
        /// <summary>
        /// Matches the first device whose stored type is compatible with device_info's and whose
        /// serial number is equal. With update_info set, the stored Type and FirmwareVersion take
        /// the values from device_info in memory only. Nothing is saved here, so the new values
        /// reach the file at the next SaveConfiguration.
        /// </summary>
        public DeviceData Get(DeviceInfo device_info, bool update_info = false)
        {
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    DeviceData d = Devices[i];
                    if (DeviceTypeCompatible.Test(d.Type, device_info.DeviceType) && d.SerialNumber == device_info.SerialNumber)
                    {
                        if (update_info) {
                            if (d.Type != device_info.DeviceType)
                                d.Type = device_info.DeviceType;

                            if (d.FirmwareVersion != device_info.FirmwareVersion)
                                d.FirmwareVersion = device_info.FirmwareVersion;
                        }

                        return d;
                    }
                }
            } finally {
                _mutex.ReleaseMutex();
            }
            return null;
        }
        /// <summary>
        /// Only checks that the name is non-empty and raises DeviceNamed. It takes no lock and
        /// saves nothing, so Name must already be set on the stored object.
        /// </summary>
        public void NameDevice(DeviceData device_data)
        {
            if (device_data.Name == null || device_data.Name.Length == 0)
                throw new Exception("Cannot promote unnamed device into named list");

            // Notify that a device was named
            if (DeviceNamedEventHandlers != null)
                DeviceNamedEventHandlers(this, device_data.ID);
        }
        
        /// <summary>
        /// Removes only the first device with the given ID. An unknown ID does nothing and raises
        /// no event. DeviceRemoving runs while the device is still listed, so handlers can still
        /// look it up, since a Mutex can be taken again by the thread that owns it. After that the
        /// debug form is closed, the entry removed and the file saved. DeviceRemoved fires before
        /// _mutex is released.
        /// </summary>
        public void Remove(int device_data_id)
        {
            _mutex.WaitOne();
            try
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    DeviceData d = Devices[i];
                    if (d.ID == device_data_id)
                    {
                        // Notify that the device is being removed
                        if (DeviceRemovingEventHandlers != null)
                            DeviceRemovingEventHandlers(this, device_data_id);

                        d.KillDebugForm();

                        Devices.RemoveAt(i);

                        SaveConfiguration();

                        // Notify that the device was removed
                        if (DeviceRemovedEventHandlers != null)
                            DeviceRemovedEventHandlers(this, device_data_id);

                        break;
                    }
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        ////////////////////////////////////
        // VALUE FORMATTERS
        ////////////////////////////////////
        public string DeviceName(int device_data_id)
        {
            // Gives an empty string rather than null for an unknown ID or an unnamed device, so
            // callers such as CurveName can concatenate the result directly.
            DeviceData d = Get(device_data_id);
            if (d == null || d.Name == null)
                return "";
            return d.Name;
        }
        /// <summary>
        /// For device "A", port 0 and a channel whose type name is N, the result is "A Sensor 1 N":
        /// port is zero-based and shown one-based.
        /// </summary>
        public string CurveName(int device_data_id, DeviceSensorInfo sensor_info, int port, int channel)
        {
            // This lock on the object is separate from _mutex; the lookup inside still takes
            // _mutex through Get.
            lock (this)
            {
                string channel_name = DeviceChannelTypeConvert.Name(sensor_info.Channels[channel].ChannelType);
                return DeviceName(device_data_id) + " Sensor " + (port + 1).ToString() + " " + channel_name;
            }
        }


        ////////////////////////////////////
        // CONFIG FILE IO
        ////////////////////////////////////

        // Singleton pattern
        private static object syncRoot = new Object();
        /// <summary>
        /// Marked volatile so a thread that sees it non-null outside the lock in Instantiate reads
        /// the current reference.
        /// </summary>
        private static volatile DeviceDatabase instance = null;

        private static string BackupConfiguration()
        {
            return BackupRoamingConfiguration();
        }

        private static void GetConfiguration()
        {
            GetRoamingConfiguration();
        }
        /// <summary>
        /// Scan threads save as they link devices. Mono writes the file in place, so two saves at
        /// once leave it empty; they take turns.
        /// </summary>
        public void SaveConfiguration()
        {
            // syncRoot is also the lock Instantiate holds while loading. Monitor locks are
            // reentrant, so the saves made during loading and recovery on that thread don't block
            // themselves.
            lock (syncRoot)
                SaveRoamingConfiguration();
        }

        /// <summary>
        /// Copies the config file to name.bak, or, when that exists, to the first free of name0.bak
        /// through name99.bak. For user.config with user.config.bak and user.config0.bak present,
        /// it writes user.config1.bak. It returns the name written, or null when all 101 names are
        /// taken or the copy throws, for instance when the source file is missing.
        /// </summary>
        private static string BackupRoamingConfiguration()
        {
            string fn = GetRoamingConfigFilename();
            string save_fn = fn + ".bak";
            try
            {
                if (File.Exists(save_fn))
                {
                    // Construct a numbered version
                    for (int iter = 0; iter < 100; iter++)
                    {
                        save_fn = fn + iter + ".bak";
                        if (!File.Exists(save_fn))
                            break;
                    }
                }

                // If this file exists, across all iterations, there's nothing we can do.  Abort the save.
                if (!File.Exists(save_fn))
                    File.Copy(fn, save_fn);
                else
                    return null;
            }
            catch
            {
                return null;
            }
            return save_fn;
        }

        /// <summary>
        /// Returns the path .NET assigns to this executable's per-user roaming-and-local config
        /// file; the device list is stored in that file.
        /// </summary>
        private static string GetRoamingConfigFilename()
        {
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            return cfg.FilePath;
        }


        private static string GetPreviousRoamingConfigFilename(string fn, out Version thisVersion, out Version prevVersion) {
            // Get available paths in LocalApp and APPDATA directories

            string path = Directory.GetParent(fn).FullName;
            thisVersion = new Version(Directory.GetParent(fn).Name);
            prevVersion = null;

            string local_path = null;
            foreach (DirectoryInfo dir in Directory.GetParent(path).GetDirectories())
            {
                if (dir.FullName == path)
                    // This is the 'current' version
                    continue;
                Version thisFileVersion;
                try {
                    thisFileVersion = new Version(dir.Name);
                } catch {
                    // Is this even a version?
                    continue;
                }

                if (thisFileVersion >= thisVersion)
                    // Don't replace current version or future versions ('current' file corrupted?)
                    continue;
                if (prevVersion == null || prevVersion < thisFileVersion)
                {
                    prevVersion = thisFileVersion;
                    local_path = dir.FullName;
                }
            }

            if (local_path == null)
                return null;

            // Path.Combine returns its second argument unchanged when that argument is already
            // absolute, as local_path is, so the result is local_path plus the file name.
            return Path.Combine(Path.Combine(Directory.GetParent(path).FullName, local_path), Path.GetFileName(fn));
        }

        /// <summary>
        /// Loads or creates the DeviceDatabase section and builds the instance from it. The loop
        /// repeats only after a copy from an older version. File.Copy won't overwrite, so a second
        /// pass that still finds no section fails its copy. The catch then leads to a new empty
        /// section, which ends the loop.
        /// </summary>
        private static void GetRoamingConfiguration()
        {
            // Cleared first so that, if anything throws before the assignment below, IsInitialized
            // stays false and Instantiate takes its recovery path.
            instance = null;                // Crappy, but I don't know how to create a singleton with one parameter

            // Stays 1 when the section is new or empty; otherwise it becomes one past the highest
            // stored ID.
            int next_id = 1;

            const string DatabaseConfigurationName = "DeviceDatabase";
            DeviceDatabaseConfigurationSection config = null;
            string config_fn = GetRoamingConfigFilename();
            try
            {
                while (config_fn != null)
                {
                    ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
                    configFile.ExeConfigFilename = config_fn;
                    // A missing file opens as an empty configuration whose GetSection returns
                    // null. That null leads into the migration branch.
                    Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                    Debug.log("Configuration file is: " + cfg.FilePath);

                    config = (DeviceDatabaseConfigurationSection)cfg.GetSection(DatabaseConfigurationName);

                    // A ridiculous hack to get the section to open correctly. Skipped when the
                    // section is missing, so no file stands in the way of an older version's copy.
                    if (config != null)
                        cfg.Save(ConfigurationSaveMode.Modified);
                    // Drops ConfigurationManager's cached copy of the section, so later reads see
                    // the file as just written.
                    ConfigurationManager.RefreshSection(DatabaseConfigurationName);

                    if (config == null)
                    {

                        // Check to see if the configuration file exists in this user's APPDATA roaming directory for an older version of the program
                        try {
                            Version thisVersion, prevVersion;
                            // Throws when the current directory's name isn't a version or the
                            // parent can't be listed. The catch below then falls through to
                            // creating an empty section.
                            string fn = GetPreviousRoamingConfigFilename(configFile.ExeConfigFilename, out thisVersion, out prevVersion);
                            if (fn != null)
                            {
                                // Copy the backup config file into the now existing local app config dir
                                string dir = Path.GetDirectoryName(configFile.ExeConfigFilename);
                                if (!Directory.Exists(dir))
                                    Directory.CreateDirectory(dir);
                                File.Copy(fn, configFile.ExeConfigFilename);

                                // Fix-up the config file type in the copied version to match the current version
                                if (prevVersion.Major == 1 && prevVersion.MajorRevision == 0 && prevVersion.Minor == 0 && prevVersion.MinorRevision == 0)
                                    ConfigUpdate.ReplaceInFile(configFile.ExeConfigFilename, @"TView.DeviceDatabaseConfigurationSection, TView 6.0, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cb0e10b7555c4b75", @"TView.DeviceDatabaseConfigurationSection, TView 6.0");

                                // Reattempt the open
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.log("Unable to open backup config file.  Exception: " + ex.Message);
                            Debug.log(ex.StackTrace);
                            // And attempt to create a new version
                            config = null;
                        }

                        if (config == null)
                        {
                            // A new section gets its handler type string and is marked as allowed
                            // in per-user files before it is added and saved. The database is then
                            // built from this empty section with next_id 1.
                            config = new DeviceDatabaseConfigurationSection();
                            config.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                            config.SectionInformation.AllowOverride = true;
                            config.SectionInformation.Type = @"TView.DeviceDatabaseConfigurationSection, TView 6.0";
                            cfg.Sections.Add(DatabaseConfigurationName, config);

                            cfg.Save(ConfigurationSaveMode.Modified);
                            ConfigurationManager.RefreshSection(DatabaseConfigurationName);
                        }
                    }
                    else
                    {
                        // Ensure configuration matches the database's internal values
                        for (int i = 0; i < config.DeviceDatabaseElement.Count; i++)
                            if (config.DeviceDatabaseElement[i].ID >= next_id)
                                next_id = config.DeviceDatabaseElement[i].ID + 1;
                    }

                    // The Devices setter uses the new object's _mutex, so it runs only after
                    // construction; NextID takes the scanned value.
                    DeviceDatabase db = new DeviceDatabase();
                    db.Devices = config.DeviceDatabaseElement;
                    db.NextID = next_id;
                    instance = db;
                    // Extremely extreme circumstances, but just check for, and delete, this
                    for (int i = 0; i < instance.Devices.Count; i++)
                        if (instance.Devices[i].Name.Length == 0)
                        {
                            // Remove shifts later entries down, so i-- makes the loop look at the
                            // same index again. Each removal also saves the file and raises both
                            // removal events.
                            instance.Remove(instance.Devices[i].ID);
                            i--;
                        }
                    // One successful build ends the loop.
                    break;
                }
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // Errors are only logged. instance stays null if the failure came before the
                // assignment, and Instantiate decides from that.
                Debug.status("Unable to read device database config file");
                Debug.log("Exception error: " + ex.Message);
                Debug.log(ex.StackTrace);
            }
            catch (Exception ex)
            {
                Debug.status("Unable to read device database config file");
                Debug.log("Exception error: " + ex.Message);
                Debug.log(ex.StackTrace);
            }
        }
        /// <summary>
        /// Writes the whole in-memory Devices list into the DeviceDatabase section, opening the
        /// file fresh each time. If reading the existing section throws, the file is deleted and
        /// reopened empty, and a new section is built from the list. Otherwise the stored section
        /// is cleared and refilled, so removed devices leave the file as well. Failures are only
        /// logged and the method returns normally.
        /// </summary>
        private void SaveRoamingConfiguration()
        {
            const string DatabaseConfigurationName = "DeviceDatabase";
            DeviceDatabaseConfigurationSection config = null;
            try
            {
                ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
                configFile.ExeConfigFilename = GetRoamingConfigFilename();
                Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                try
                {
                    // Crash-proofing against bad previous executions
                    config = (DeviceDatabaseConfigurationSection)cfg.GetSection(DatabaseConfigurationName);
                }
                catch
                {
                    File.Delete(configFile.ExeConfigFilename);
                    config = null;
                    cfg = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                }

                // A ridiculous hack to get the section to open correctly:
                cfg.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(DatabaseConfigurationName);

                if (config == null)
                {
                    config = new DeviceDatabaseConfigurationSection();
                    config.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                    config.SectionInformation.AllowOverride = true;
                    config.SectionInformation.Type = @"TView.DeviceDatabaseConfigurationSection, TView 6.0";
                    for (int i = 0; i < Devices.Count; i++)
                        config.DeviceDatabaseElement.Add(Devices[i]);
                    cfg.Sections.Add(DatabaseConfigurationName, config);
                }
                else
                {
                    config.DeviceDatabaseElement.Clear();
                    for (int i = 0; i < Devices.Count; i++)
                        config.DeviceDatabaseElement.Add(Devices[i]);
                }

                // Forced, since Mono skips saving a file whose only list is now empty.
                cfg.Save(ConfigurationSaveMode.Modified, true);
                ConfigurationManager.RefreshSection(DatabaseConfigurationName);

                Debug.log("Configuration file is: " + cfg.FilePath);
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                Debug.status("Unable to save device database config file");
                Debug.log("Exception error: " + ex.Message);
                Debug.log(ex.StackTrace);
            }
            catch (Exception ex)
            {
                Debug.status("Unable to save device database config file");
                Debug.log("Exception error: " + ex.Message);
                Debug.log(ex.StackTrace);
            }
        }
    }
}
