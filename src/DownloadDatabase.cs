/*
 * Keeps the automatic-download schedules as a configuration element, saved next to the per-user
 * config file under a name with "_ddb" inserted before the extension. Each schedule is paired with
 * a CurrentReadingThread at the same index in Threads. Instance loads it once through Instantiate
 * and GetRoamingConfiguration, which can migrate the file from an older version directory, or
 * falls back to an empty saved database after a backup. Add, Get, Remove, Modify and Close work
 * under _schedule_mutex and keep Schedules and Threads aligned, with a null thread where one
 * couldn't be built. Add, Remove and Modify save afterwards, and removing a device from
 * DeviceDatabase drops that device's schedules.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection.Emit;
using System.Xml.Serialization;
using System.Threading;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// Class that contains the download schedules that will be executed when this computer is logged in and running.
    /// </summary>
    public class DownloadDatabase : ConfigurationElement
    {
        /// <summary>
        /// Volatile for the same double-checked locking as DeviceDatabase's instance.
        /// </summary>
        private static volatile DownloadDatabase instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Incremented on each GetRoamingConfigFilename call. The local named count in
        /// GetRoamingConfiguration and GetAppConfiguration is a different variable.
        /// </summary>
        private static int count = 0;
        /// <summary>
        /// ID the next added schedule receives. At load it is set to one past the highest stored
        /// ID; on the recovery path it stays 0.
        /// </summary>
        private int _count;

        /// <summary>
        /// Parallel to Schedules: Threads[i] runs Schedules[i], or is null when GetNewThread threw.
        /// Every removal from one list must remove the same index from the other.
        /// </summary>
        private List<CurrentReadingThread> Threads;
        /// <summary>
        /// Guards Schedules and Threads together.
        /// </summary>
        private Mutex _schedule_mutex;

        /// <summary>
        /// Monitor object pulsed when the user information changes.
        /// </summary>
        private Object _pulse_object;

        /// <summary>
        /// Reading DeviceDatabase.Instance here loads the device database if it hasn't been loaded
        /// yet, then subscribes to its device removals. The constructor also registers Shutdown
        /// with TViewExit and subscribes to UserInfo changes. Threads stays null until the
        /// Schedules setter or the recovery path fills it.
        /// </summary>
        private DownloadDatabase()
        {
            TViewExit.AddCallback(Shutdown);
            _pulse_object = new Object();
            ScheduleRemoving = null;
            ScheduleRemoved = null;
            ScheduleAdded = null;
            _count = 0;
            _schedule_mutex = new Mutex(false);
            DeviceDatabase.Instance.DeviceRemoving += new DeviceDatabase.DeviceRemovedEventHandler(DeviceRemoving);
            UserInfo.Instance.Changed += new UserInfo.ChangedDelegate(Instance_Changed);
            Threads = null;
        }

        /// <summary>
        /// Exit callback: runs Close and writes any exception to the console instead of letting it
        /// propagate.
        /// </summary>
        void Shutdown()
        {
            try
            {
                Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + System.Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// Same double-checked pattern as DeviceDatabase.Instantiate. A failed load leaves instance
        /// null, so the file is backed up, an error message is queued, and an empty database is
        /// made the instance and saved.
        /// </summary>
        public static void Instantiate()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        
                        // The application should not crash on start because this
                        // configuration file is corrupt or misconfigured.  
                        GetConfiguration();
                        if (!IsInitialized)
                        {
                            string fn = BackupConfiguration();
                            string msg = "Device download config file corrupt.  Ignoring.";
                            if (fn != null) msg += "\nBackup of config file saved to " + fn;
                            MessageQueue.AddMessage(new Message(null,
                                msg,
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand));
                            // The constructor leaves Threads null and this path never assigns
                            // Schedules, so Threads is set to an empty list here.
                            DownloadDatabase db = new DownloadDatabase();
                            db.Threads = new List<CurrentReadingThread>();
                            instance = db;
                            instance.SaveConfiguration();
                        }
                    }
                }
            }
        }

        public static bool IsInitialized
        {
            get
            {
                return instance != null;
            }
        }

        public static DownloadDatabase Instance
        {
            get
            {
                Instantiate();
                return instance;
            }
        }

        /// <summary>
        /// An event to signal when the user information has changed.
        /// </summary>
        /// <param name="sender"></param>
        void Instance_Changed(object sender)
        {
            // Wakes one thread, if any, waiting in Monitor.Wait on _pulse_object. Pulse must be
            // called while holding that object's lock, hence the lock block.
            lock (_pulse_object)
            {
                Monitor.Pulse(_pulse_object);
            }
        }

        public delegate void ScheduleRemovingEventHandler(DownloadDatabase sender, int dsid);
        public delegate void ScheduleRemovedEventHandler(DownloadDatabase sender, int dsid);
        public delegate void ScheduleAddedEventHandler(DownloadDatabase sender, int dsid);

        public event ScheduleRemovedEventHandler ScheduleRemoving;
        public event ScheduleRemovedEventHandler ScheduleRemoved;
        public event ScheduleAddedEventHandler ScheduleAdded;

        /// <summary>
        /// Runs as DeviceDatabase's DeviceRemoving handler, so it executes on the removing thread
        /// while DeviceDatabase still holds its own mutex. Every schedule for the device is dropped
        /// and its thread aborted, and i-- rechecks the index the next entry moved into. Schedules
        /// for devices 3, 3 and 5 with device 3 removed leave only the one for 5. The save runs
        /// after the mutex is released, even when nothing matched, and no schedule events are
        /// raised.
        /// </summary>
        void DeviceRemoving(DeviceDatabase sender, int device_data_id)
        {
            _schedule_mutex.WaitOne();
            for (int i = 0; i < Schedules.Count; i++)
            {
                if (Schedules[i].DeviceDataID == device_data_id)
                {
                    Schedules.RemoveAt(i);
                    if (Threads[i] != null) Threads[i].AbortDownloading();
                    Threads.RemoveAt(i);
                    i--;
                }
            }
            _schedule_mutex.ReleaseMutex();
            SaveConfiguration();
        }
        
        /// <summary>
        /// Add a download schedule to the list to check periodically to start downloading.  Each device that will be downloaded
        /// will be run in a separate thread.
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>
        public int Add(DownloadSchedule ds)
        {
            // The ID is taken from _count before the mutex, and the method returns _count++, which
            // is that same value. With _count 5 the schedule gets ID 5, 5 is returned, and _count
            // becomes 6. A schedule whose thread can't be built is still kept, with null at its
            // Threads index.
            ds.ID = _count;
            _schedule_mutex.WaitOne();
            Schedules.Add(ds);
            CurrentReadingThread thr;
            try
            {
                thr = this.GetNewThread(ds);
                Threads.Add(thr);
            }
            catch
            {
                Threads.Add(null);
            }
            _schedule_mutex.ReleaseMutex();
            SaveConfiguration();
            // Raised after the save and outside the mutex.
            if (ScheduleAdded != null) ScheduleAdded(this, ds.ID);
            return _count++;
        }

        /// <summary>
        /// Returns the stored schedule object for dsid, or null; the mutex is held only for the
        /// scan.
        /// </summary>
        public DownloadSchedule Get(int dsid)
        {
            DownloadSchedule ret = null;
            _schedule_mutex.WaitOne();
            for (int i = 0; i < Schedules.Count; i++)
            {
                if (dsid == Schedules[i].ID)
                {
                    ret = Schedules[i];
                    break;
                }
            }
            _schedule_mutex.ReleaseMutex();
            return ret;
        }

        /// <summary>
        /// Removes a download schedule from the list that downloads automatically after a
        /// scheduled amount of time after the device changed state. Each download schedule
        /// will result in at least one thread initiating and execute downloads.
        /// </summary>
        /// <param name="dsid">This is the ID of the download schedule, returned when <see cref="Add"/> was called.</param>
        public void Remove(int dsid)
        {
            // ScheduleRemoving fires before the lookup and ScheduleRemoved after the save, so both
            // are raised even for an unknown dsid. Every schedule with that ID is removed together
            // with its thread.
            if (ScheduleRemoving != null) ScheduleRemoving(this, dsid);
            _schedule_mutex.WaitOne();
            for (int i = 0; i < Schedules.Count; i++)
            {
                if (dsid == Schedules[i].ID)
                {
                    Schedules.RemoveAt(i);
                    if (Threads[i] != null) Threads[i].AbortDownloading();
                    Threads.RemoveAt(i);
                    i--;
                }
            }
            _schedule_mutex.ReleaseMutex();
            SaveConfiguration();
            if (ScheduleRemoved != null) ScheduleRemoved(this, dsid);
        }

        public void Modify(DownloadSchedule ds)
        {
            // Replaces the schedule whose ID matches ds.ID and passes the new schedule to its
            // thread. For an unknown ID, the exception is thrown after the mutex is released and
            // nothing is saved.
            _schedule_mutex.WaitOne();
            bool found = false;
            for (int i = 0; i < Schedules.Count; i++)
            {
                if (Schedules[i].ID == ds.ID)
                {
                    found = true;
                    // The edited schedule replaces the stored one and is saved below. Threads[i]
                    // may be null when its thread failed to start.
                    Schedules[i] = ds;
                    if (Threads[i] != null) Threads[i].SetupSchedule(ds);
                    break;
                }
            }
            _schedule_mutex.ReleaseMutex();
            if (!found) throw new Exception("Tried to modify a schedule that didn't exist");
            SaveConfiguration();
        }

        /// <summary>
        /// This method will remove all schedules and kill threads actively downloading.
        /// </summary>
        public void Close()
        {
            // i-- follows each RemoveAt, so i is 0 at every loop test and each pass takes the
            // first entry until Schedules is empty. Threads are aborted, not rebuilt. Nothing is
            // saved, so the schedules in the file stay as they were.
            _schedule_mutex.WaitOne();
            for (int i = 0; i < Schedules.Count; i++)
            {
                Schedules.RemoveAt(i);
                if (Threads[i] != null) Threads[i].AbortDownloading();
                Threads.RemoveAt(i);
                i--;
            }
            _schedule_mutex.ReleaseMutex();
        }

        /// <summary>
        /// Names the chart after the device through DeviceName, which gives "" for an unknown
        /// device, and sizes it from the auto-download chart settings. The thread receives the
        /// schedule through SetupSchedule. Any exception is logged and rethrown, so Add and the
        /// Schedules setter record null in Threads.
        /// </summary>
        private CurrentReadingThread GetNewThread(DownloadSchedule schedule)
        {
            try
            {
                string DeviceName = DeviceDatabase.Instance.DeviceName(schedule.DeviceDataID);
                ChartData cd = new ChartData(DeviceName, 0, 0,
                    global::TView.Properties.Settings.Default.AutoDownloadChartWidth, 
                    global::TView.Properties.Settings.Default.AutoDownloadChartHeight,
                    false, ZedGraph.LegendPos.Bottom, System.Drawing.Color.White);
                CurrentReadingThread thr = new CurrentReadingThread(schedule.DeviceDataID, cd);
                thr.SetupSchedule(schedule);
                return thr;
            }
            catch (Exception e)
            {
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Stored in the element's property bag under "schedules"; this collection is what the save
        /// methods copy into the file.
        /// </summary>
        [ConfigurationProperty("schedules", IsRequired = true)]
        public DownloadScheduleElementCollection Schedules
        {
            get
            {
                return (DownloadScheduleElementCollection)this["schedules"];
            }
            private set
            {
                // Called by the loaders. It aborts and drops every existing thread, clears the old
                // collection and stores value. Then, with the mutex released, it saves and builds
                // one thread per schedule in value, with null where GetNewThread throws.
                // OldSchedules is reassigned to value first, so the foreach walks the new
                // collection.
                _schedule_mutex.WaitOne();
                DownloadScheduleElementCollection OldSchedules = (DownloadScheduleElementCollection)this["schedules"];
                if (Threads != null)
                {
                    while (Threads.Count > 0)
                    {
                        if (Threads[0] != null) Threads[0].AbortDownloading();
                        Threads.RemoveAt(0);
                    }
                }
                if (OldSchedules != null)
                {
                    OldSchedules.Clear();
                }
                OldSchedules = value;
                this["schedules"] = value;
                _schedule_mutex.ReleaseMutex();
                SaveConfiguration();
                Threads = new List<CurrentReadingThread>();
                CurrentReadingThread thr;
                foreach (DownloadSchedule ds in OldSchedules)
                {
                    try
                    {
                        thr = this.GetNewThread(ds);
                        Threads.Add(thr);
                    }
                    catch
                    {
                        Threads.Add(null);
                    }
                }
            }
        }

        static string BackupConfiguration()
        {
            return BackupRoamingConfiguration();
        }

        static void GetConfiguration()
        {
            GetRoamingConfiguration();
        }

        /// <summary>
        /// Writes the current schedules to the _ddb file. Errors are logged inside
        /// SaveRoamingConfiguration and never reach the caller.
        /// </summary>
        public void SaveConfiguration()
        {
            SaveRoamingConfiguration();
        }

        // Locate available name for backup
        static string BackupRoamingConfiguration()
        {
            // Copies the _ddb file to name.bak, or to the first free of name0.bak through
            // name99.bak. With user_ddb.config.bak present, the copy goes to user_ddb.config0.bak.
            // It returns null when every name is taken or the copy throws.
            string fn = GetRoamingConfigFilename();
            string ret = fn + ".bak";
            try
            {
                if (File.Exists(ret))
                {
                    for (int i = 0; i < 100; i++)
                    {
                        ret = fn + i.ToString() + ".bak";
                        if (!File.Exists(ret))
                        {
                            break;
                        }
                    }
                }
                if (!File.Exists(ret))
                    File.Copy(fn, ret);
                else
                    return null;    // couldn't find an available name
            }
            catch
            {
                return null;    // couldn't move it for some reason
            }
            return ret;
        }

        static string BackupAppConfiguration()
        {
            string fn = GetAppConfigFilename();
            string ret = fn + ".bak";
            try
            {
                if (File.Exists(ret))
                {
                    for (int i = 0; i < 100; i++)
                    {
                        ret = fn + i.ToString() + ".bak";
                        if (!File.Exists(ret))
                        {
                            break;
                        }
                    }
                }
                if (!File.Exists(ret))
                    File.Copy(fn, ret);
                else
                    return null;    // couldn't find an available name
            }
            catch
            {
                return null;    // couldn't move it for some reason
            }
            return ret;
        }

        /// <summary>
        /// Inserts "_ddb" before the extension in the same directory: user.config becomes
        /// user_ddb.config, and a name without extension just gains the suffix. The directory stays
        /// the same, so the version-directory search works on this name too.
        /// </summary>
        static string GetRoamingConfigFilename()
        {
            System.Configuration.Configuration configFile = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            ++count;
            string fn = configFile.FilePath;
            if (Path.HasExtension(fn))
            {
                string ext = Path.GetExtension(fn);
                fn = fn.Substring(0, fn.Length - ext.Length) + "_ddb" + ext;
            }
            else
                fn += "_ddb";
            return fn;
        }

        static string GetPreviousRoamingConfigFilename(string fn, out Version thisVersion, out Version prevVersion)
        {
            string dir = Directory.GetParent(fn).FullName;
            thisVersion = new Version(Directory.GetParent(fn).Name);
            prevVersion = null;
            string SoughtDir = null;
            foreach(DirectoryInfo d in Directory.GetParent(dir).GetDirectories())
            {
                if(d.FullName == dir)
                    continue;   // don't include this one
                Version ver;
                try
                {
                    ver = new Version(d.Name);
                }
                catch
                {
                    continue;       // unsupported version
                }
                if (ver >= thisVersion) continue;  // greater than or equal to this one.
                if (prevVersion == null || prevVersion < ver)
                {
                    prevVersion = ver;
                    SoughtDir = d.FullName;
                }
            }
            if (SoughtDir == null) return null;
            return Path.Combine(Path.Combine(Directory.GetParent(dir).FullName, SoughtDir), Path.GetFileName(fn));
        }

        static string GetAppConfigFilename()
        {
            // get the executable file name
            string exeName = Environment.GetCommandLineArgs()[0];

            // map the full exe file name to the configuration file
            string configPath = Path.Combine(Environment.CurrentDirectory, exeName);

            try
            {
                System.Configuration.Configuration cfg =
                    System.Configuration.ConfigurationManager.OpenExeConfiguration(configPath);

                string fn = cfg.FilePath;
                if (Path.HasExtension(fn))
                {
                    string ext = Path.GetExtension(fn);
                    fn = fn.Substring(0, fn.Length - ext.Length) + "_ddb." + ext;

                }
                else
                    fn += "_ddb";
            }
            catch (Exception e)
            {
                Console.Write("Config caught exception " + e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Mirrors DeviceDatabase's loader for the _ddb file. It opens the file and migrates from
        /// the newest older version directory when the section is missing, or else creates an empty
        /// section. It then builds the database and sets _count from the stored IDs. The loop
        /// repeats only after a successful copy. A second copy to the existing file throws, which
        /// leads to an empty section.
        /// </summary>
        static void GetRoamingConfiguration()
        {
            // Cleared so that a failure before the assignment below leaves IsInitialized false for
            // Instantiate's recovery path.
            instance = null;

            int count = 1;
            string userConfigSectionName = "DownloadDatabase";
            DownloadDatabaseConfigurationSection userSettings = null;

            string fn = GetRoamingConfigFilename();

            try
            {
                while (fn != null)
                {
                    

                    var configMap = new ExeConfigurationFileMap();
                    configMap.ExeConfigFilename = fn;
                    // A missing file opens as an empty configuration whose GetSection returns
                    // null, which leads into the migration branch.
                    System.Configuration.Configuration configFile = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);

                    Debug.log("Configuration file is: " + configFile.FilePath);

                    userSettings = (DownloadDatabaseConfigurationSection)configFile.GetSection(userConfigSectionName);

                    // This will overwrite the old file. Skipped when the section is missing, so
                    // no file stands in the way of an older version's copy below.
                    if (userSettings != null)
                        configFile.Save(ConfigurationSaveMode.Modified);

                    // Force a reload of a changed section.
                    System.Configuration.ConfigurationManager.RefreshSection(userConfigSectionName);

                    if (userSettings == null)
                    {
                        // THIS IS THE FIRST CHECK.  IF THE CONFIG FILE DOES
                        // NOT EXIST, OR IF SOME ODD INTERRUPTION MOVES AWAY 
                        // THE CONFIG FILE, WE NEED TO CHECK THE VERSIONS SUBDIRECTORY
                        // FOR OTHER VERSIONS BEFORE CREATING AN EMPTY CONFIG.  IF A
                        // PREVIOUS VERSION DOWNLOADED ITEMS, CHANCES ARE THEY WANT TO 
                        // CARRY THEM OVER.
                        // ALSO, THIS IS THE FIRST RUN OF THIS VERSION, BUT NOT NECESSARILY THE
                        // FIRST RUN OF AN EXECUTABLE.
                        try
                        {
                            // See if there is an older version available.
                            System.Version thisVersion, prevVersion;
                            // Throws when the current folder's name isn't a version; the catch
                            // below then leads to an empty section.
                            string prev = GetPreviousRoamingConfigFilename(fn, out thisVersion, out prevVersion);
                            if(prev != null)
                            {
                                // Try to copy it over.
                                string newDir = Path.GetDirectoryName(fn);
                                if (!Directory.Exists(newDir))
                                    Directory.CreateDirectory(newDir);
                                File.Copy(prev, fn);
                                // For version 1.0.0.0, perform a text replace on the new file
                                // to change the type string.
                                if (prevVersion.Major == 1
                                    && prevVersion.MajorRevision == 0
                                    && prevVersion.Minor == 0
                                    && prevVersion.MinorRevision == 0)
                                {
                                    // Version's MajorRevision and MinorRevision are the 16-bit
                                    // halves of Revision, so the test above matches Major 1, Minor
                                    // 0, Revision 0 with any Build. In that case the fully
                                    // qualified type name in the copied file is cut down to the
                                    // class and assembly name used now.
                                    ConfigUpdate.ReplaceInFile(fn,
                                        "TView.DownloadDatabaseConfigurationSection, TView 6.0, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cb0e10b7555c4b75",
                                        "TView.DownloadDatabaseConfigurationSection, TView 6.0");
                                }
                                continue;  // try again
                            }
                        }
                        catch (Exception e)
                        {
                            // It doesn't exist, or something like that.  Continue.
                            Debug.log("Unable to open backup config file.  Exception: " + e.Message);
                            Debug.log(e.StackTrace);
                            userSettings = null;
                        }

                        if (userSettings == null)
                        {
                            // The new section is given its handler type string and allowed in
                            // per-user files, then added and saved empty, so the database starts
                            // with count 1.
                            userSettings = new DownloadDatabaseConfigurationSection();
                            userSettings.SectionInformation.AllowExeDefinition =
                                ConfigurationAllowExeDefinition.MachineToLocalUser;
                            userSettings.SectionInformation.AllowOverride = true;

                            userSettings.SectionInformation.Type =
                                "TView.DownloadDatabaseConfigurationSection, TView 6.0";
                            configFile.Sections.Add(userConfigSectionName, userSettings);

                            configFile.Save(ConfigurationSaveMode.Modified);

                            // Force a reload of a changed section.
                            System.Configuration.ConfigurationManager.RefreshSection(userConfigSectionName);
                        }
                    }
                    else
                    {
                        // Stored IDs 0 and 4 give count 5; with no schedules count stays 1.
                        for (int i = 0; i < userSettings.DownloadDatabaseElement.Count; i++)
                            if (userSettings.DownloadDatabaseElement[i].ID >= count)
                                count = userSettings.DownloadDatabaseElement[i].ID + 1;
                    }

                    // Constructing the object subscribes it to device removals and exit. The
                    // Schedules setter then saves the file and builds one thread per stored
                    // schedule, before _count is set and instance assigned.
                    DownloadDatabase db = new DownloadDatabase();
                    db.Schedules = userSettings.DownloadDatabaseElement;
                    db._count = count;
                    instance = db;
                    break;
                }
            }
            catch (ConfigurationErrorsException e)
            {
                // Errors are only logged; instance stays null if the failure came before the
                // assignment, and Instantiate takes its recovery path.
                Debug.status("Unable to read download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
            catch (Exception e)
            {
                Debug.status("Unable to read download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }

        /// <summary>
        /// Opens the _ddb file fresh each time. If the existing section can't be read, the file is
        /// deleted and reopened empty, and a new section is built from Schedules. Otherwise the
        /// stored section is cleared and refilled, so removed schedules leave the file too.
        /// Failures are only logged and the method returns normally.
        /// </summary>
        private void SaveRoamingConfiguration()
        {
            string userConfigSectionName = "DownloadDatabase";
            DownloadDatabaseConfigurationSection userSettings = null;

            try
            {
                string fn = GetRoamingConfigFilename();

                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = fn;
                System.Configuration.Configuration configFile = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                try
                {
                    userSettings = (DownloadDatabaseConfigurationSection)configFile.GetSection(userConfigSectionName);
                }
                catch
                {
                    File.Delete(map.ExeConfigFilename);
                    userSettings = null;
                    configFile = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                System.Configuration.ConfigurationManager.RefreshSection(userConfigSectionName);

                if (userSettings == null)
                {
                    // Create an empty section handler.
                    userSettings = new DownloadDatabaseConfigurationSection();
                    userSettings.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                    userSettings.SectionInformation.AllowOverride = true;

                    userSettings.SectionInformation.Type = "TView.DownloadDatabaseConfigurationSection, TView 6.0";

                    _schedule_mutex.WaitOne();
                    for (int i = 0; i < Schedules.Count; i++)
                        userSettings.DownloadDatabaseElement.Add(Schedules[i]);
                    _schedule_mutex.ReleaseMutex();

                    configFile.Sections.Add(userConfigSectionName, userSettings);
                }
                else
                {
                    userSettings.DownloadDatabaseElement.Clear();
                    for (int i = 0; i < Schedules.Count; i++)
                        userSettings.DownloadDatabaseElement.Add(Schedules[i]);

                }
                // Forced, since Mono skips saving a file whose only list is now empty.
                configFile.Save(ConfigurationSaveMode.Modified, true);

                // Force a reload of a changed section.
                System.Configuration.ConfigurationManager.RefreshSection(userConfigSectionName);

                Debug.log("Configuration file is: " + configFile.FilePath);
            }
            catch (ConfigurationErrorsException e)
            {
                Debug.status("Unable to save download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
            catch (Exception e)
            {
                Debug.status("Unable to save download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }

        /// <summary>
        /// Loads from the executable's own config file instead of the per-user one. It adds an
        /// empty DownloadDatabase section when missing, reads the section back, and gives a new
        /// instance its schedules and a _count one past the highest stored ID. Only
        /// ConfigurationErrorsException is caught here, so other exceptions reach the caller.
        /// </summary>
        static void GetAppConfiguration()
        {
            instance = null;

            // Get the executable file name.
            string exeName = Environment.GetCommandLineArgs()[0];

            // Map the full exe file name to the configuration file.
            string configPath = Path.Combine(Environment.CurrentDirectory, exeName);

            try
            {
                System.Configuration.Configuration userConfiguration = System.Configuration.ConfigurationManager.OpenExeConfiguration(configPath);
                string userConfigSectionName = "DownloadDatabase";

                // if null, add a new one to this config file.
                DownloadDatabaseConfigurationSection userSettings = new DownloadDatabaseConfigurationSection();
                if (userConfiguration.Sections[userConfigSectionName] == null)
                {
                    userConfiguration.Sections.Add(userConfigSectionName, userSettings);
                    // Save the configuration file.
                    userConfiguration.Save(ConfigurationSaveMode.Modified);

                    // Force a reload of a changed section.
                    System.Configuration.ConfigurationManager.RefreshSection(userConfigSectionName);
                }
                userSettings = (DownloadDatabaseConfigurationSection)userConfiguration.GetSection(userConfigSectionName);

                // instance is assigned before the schedules are loaded into it.
                instance = new DownloadDatabase();
                int count = 1;
                for (int i = 0; i < userSettings.DownloadDatabaseElement.Count; i++)
                    if (userSettings.DownloadDatabaseElement[i].ID >= count)
                        count = userSettings.DownloadDatabaseElement[i].ID+1;
                instance.Schedules = userSettings.DownloadDatabaseElement;
                instance._count = count;
            }
            catch (ConfigurationErrorsException e)
            {
                Debug.status("Unable to read download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }

        /// <summary>
        /// Writes Schedules into the executable's own config file, adding the section first when it
        /// is absent. It then clears and refills the section so the file holds exactly the current
        /// list. The final log line runs even after a caught error; an exception from opening the
        /// file is not caught.
        /// </summary>
        private void SaveAppConfiguration()
        {
            // Get the executable file name.
            string exeName = Environment.GetCommandLineArgs()[0];

            // Map the full exe file name to the configuration file.
            string configPath = Path.Combine(Environment.CurrentDirectory, exeName);

            System.Configuration.Configuration userConfiguration = System.Configuration.ConfigurationManager.OpenExeConfiguration(configPath);
            try
            {
                string userConfigSectionName = "DownloadDatabase";

                // if null, add a new one to this config file.
                DownloadDatabaseConfigurationSection userSettings = new DownloadDatabaseConfigurationSection();
                if (userConfiguration.Sections[userConfigSectionName] == null)
                {
                    userConfiguration.Sections.Add(userConfigSectionName, userSettings);
                    // Save the configuration file.
                    userConfiguration.Save(ConfigurationSaveMode.Modified);

                    // Force a reload of a changed section.
                    System.Configuration.ConfigurationManager.RefreshSection(userConfigSectionName);
                }
                userSettings = (DownloadDatabaseConfigurationSection)userConfiguration.GetSection(userConfigSectionName);
                userSettings.DownloadDatabaseElement.Clear();
                _schedule_mutex.WaitOne();
                for (int i = 0; i < Schedules.Count; i++)
                    userSettings.DownloadDatabaseElement.Add(Schedules[i]);
                _schedule_mutex.ReleaseMutex();

                // Save the configuration file.
                userConfiguration.Save(ConfigurationSaveMode.Modified);

                // Force a reload of a changed section.
                System.Configuration.ConfigurationManager.RefreshSection(userConfigSectionName);
            }
            catch (ConfigurationErrorsException e)
            {
                Debug.status("Unable to save download database config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
            Debug.log("Configuration file is: " + userConfiguration.FilePath);
        }

        /// <summary>
        /// Saves a full copy of the executable's config as exeName plus ".2.config" and reopens
        /// that copy as the exe config. It adds a DownloadDatabase section if the copy lacks one
        /// and saves. instance was cleared first, so the final read of Instance runs Instantiate,
        /// which loads from the per-user _ddb file rather than from this copy.
        /// </summary>
        static void MapExeConfiguration()
        {
            instance = null;
            // Open configuration as exe.
            System.Configuration.Configuration _config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Display location of user configuration file.
            Console.WriteLine(_config.FilePath);
            if (_config == null)
            {
                Console.WriteLine("The configuration file does not exist.");
                Console.WriteLine("Use OpenExeConfiguration to create the file.");
            }

            // Get the executable file name.
            string exeName = Environment.GetCommandLineArgs()[0];
            string fn = exeName + ".2.config";
            _config.SaveAs(fn, ConfigurationSaveMode.Full);
            ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = fn;
            _config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

            string userConfigSectionName = "DownloadDatabase";

            // if null, add a new one to this config file.
            DownloadDatabaseConfigurationSection userSettings = (DownloadDatabaseConfigurationSection)_config.GetSection(userConfigSectionName);
            if (userSettings == null)
            {
                userSettings = new DownloadDatabaseConfigurationSection();
                _config.Sections.Add(userConfigSectionName, userSettings);
            }
            else
                userSettings = (DownloadDatabaseConfigurationSection)_config.GetSection(userConfigSectionName);

            // Save the configuration file.
            _config.Save(ConfigurationSaveMode.Modified);

            // Force a reload of a changed section.
            System.Configuration.ConfigurationManager.RefreshSection(userConfigSectionName);

            DownloadDatabase ret = Instance;
            Debug.log("Configuration file is: " + _config.FilePath);
        }
    }
}
