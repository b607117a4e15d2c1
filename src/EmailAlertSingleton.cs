/*
 * Keeps one shared email alert settings object and mirrors it to a per-user file beside the
 * roaming application config, named with an "_alert" suffix. Instance creates it lazily under
 * syncRoot through GetConfiguration. That call reads the "EmailAlert" section; failing that, it
 * copies the same file from the newest older version directory and retries, or else adds an empty
 * section. Each property setter stores the value in the EmailAlert base, then calls
 * SaveConfiguration, which writes the static instance back to the file unless no_save is set. The
 * SMTP password is held in the base only as an encrypted string.
 */
using System;

using System.Configuration;

using System.Security.Permissions;
using System.Security;

using System.IO;


namespace TView
{
    //
    //  EmailAlertSingleton will load and save configuration as well
    //
    public class EmailAlertSingleton : EmailAlert
    {
        /// <summary>
        /// volatile so the unlocked null check in Instance sees a reference published by another
        /// thread only after it is fully assigned.
        /// </summary>
        private static volatile EmailAlertSingleton instance;
        /// <summary>
        /// Guards every read-modify of instance here; C# locks are reentrant, so
        /// GetRoamingConfiguration can lock again while Instance already holds it.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// When true, SaveConfiguration does nothing; it is raised only around the parameterless
        /// constructor's password assignment.
        /// </summary>
        bool no_save = false;

        //
        //  A number of public data members are inherited from EmailAlert
        //
        public new bool AlertsEnabled
        {
            // These members hide the EmailAlert ones with new rather than override them, so a
            // write through an EmailAlert-typed reference reaches the base directly and skips the
            // save; the same holds for each property below.
            get
            {
                return (base.AlertsEnabled);
            }
            set
            {
                // The base is updated before saving so that the file written by
                // SaveRoamingConfiguration already holds the new value; the setters below keep
                // this order.
                base.AlertsEnabled = value;
                SaveConfiguration();
            }
        }
        public new bool UseSmtpServer
        {
            get
            {
                return (base.UseSmtpServer);
            }
            set
            {
                base.UseSmtpServer = value;
                SaveConfiguration();
            }
        }
        public new string SmtpServer
        {
            get
            {
                return (base.SmtpServer);
            }
            set
            {
                base.SmtpServer = value;
                SaveConfiguration();
            }
        }
        public new int SmtpPort
        {
            get
            {
                return (base.SmtpPort);
            }
            set
            {
                base.SmtpPort = value;
                SaveConfiguration();
            }
        }
        public new bool SmtpUseDefaultCredentials
        {
            get
            {
                return (base.SmtpUseDefaultCredentials);
            }
            set
            {
                base.SmtpUseDefaultCredentials = value;
                SaveConfiguration();
            }
        }
        public new string SmtpUsername
        {
            get
            {
                return (base.SmtpUsername);
            }
            set
            {
                base.SmtpUsername = value;
                SaveConfiguration();
            }
        }
        public new SecureString SmtpPassword
        {
            get
            {
                // Decrypts the stored string into a SecureString on every read; nothing decrypted
                // is cached.
                return( StringEncrypt.DecryptString( _SmtpPassword ) );
            }
            set
            {
                // Only the encrypted string is kept, and assigning it through the private
                // _SmtpPassword below is what triggers the save.
                _SmtpPassword = StringEncrypt.EncryptString(value);
            }
        }
        /// <summary>
        /// Private shadow of the base field that both stores the encrypted password and persists
        /// it.
        /// </summary>
        private new string _SmtpPassword
        {
            get
            {
                return (base._SmtpPassword);
            }
            set
            {
                base._SmtpPassword = value;
                SaveConfiguration();
            }
        }
        public new bool SmtpUseSSL
        {
            get
            {
                return (base.SmtpUseSSL);
            }
            set
            {
                base.SmtpUseSSL = value;
                SaveConfiguration();
            }

        }
        public new string ReplyToAddress
        {
            get
            {
                return (base.ReplyToAddress);
            }
            set
            {
                base.ReplyToAddress = value;
                SaveConfiguration();
            }
        }
        public new string Subject
        {
            get
            {
                return (base.Subject);
            }
            set
            {
                base.Subject = value;
                SaveConfiguration();
            }
        }
        public new string Body
        {
            get
            {
                return (base.Body);
            }
            set
            {
                base.Body = value;
                SaveConfiguration();
            }
        }

        public new string SendTo
        {
            get
            {
                return (base.SendTo);
            }
            set
            {
                base.SendTo = value;
                SaveConfiguration();
            }
        }
                        

        private EmailAlertSingleton ()
        {
            // Without no_save, assigning the empty password would run SaveConfiguration from
            // inside the constructor; clearing it afterwards lets later changes persist.
            no_save = true;
            SmtpPassword = StringEncrypt.ToSecureString("");
            no_save = false;
        }

        /// <summary>
        /// Loaded values go straight to the base constructor, and no save happens here.
        /// </summary>
        private EmailAlertSingleton( EmailAlertConfiguration email_alert_configuration) : base (email_alert_configuration)
        {
        }

        public static bool IsInitialized
        {
            // Unlike Instance, this only checks the field and never starts loading.
            get { return !(instance == null); }
        }

        public static EmailAlertSingleton Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Second check under the lock stops two threads that both saw null from
                        // loading the file twice.
                        if (instance == null)
                            GetConfiguration();
                    }
                }

                // Still null when loading failed, because GetRoamingConfiguration swallows its
                // exceptions; the next access then retries the load.
                return instance;
            }
        }

        /// <summary>
        /// The cast selects the inherited instance Send instead of this static method of the same
        /// signature. If Instance is null, the call throws NullReferenceException.
        /// </summary>
        public static void Send(string message)
        {
            ((EmailAlert)Instance).Send(message);
        }

        //
        //  Backup existing configuration
        //
        public static string BackupConfiguration()
        {
            // Returns the backup file path, or null when no backup was made.
            return BackupRoamingConfiguration();
        }
        //
        //  Read configuration
        //
        public static void GetConfiguration()
        {
            // Rebuilds instance from disk, replacing any existing object, so callers holding the
            // old reference keep stale values.
            GetRoamingConfiguration();
        }
 
        //
        //  Resave local config - may have been changed by GUI
        //

        public void SaveConfiguration()
        {
            // Saves even when called on an object other than instance, but
            // SaveRoamingConfiguration always writes instance's values.
            if ( !no_save )
                SaveRoamingConfiguration();
        }

        //
        //  Roaming configuration is created per-user
        //
        static private string BackupRoamingConfiguration()
        {
            // Backups are never overwritten. Example: if "x_alert.config.bak" and
            // "x_alert.config0.bak" exist, the copy goes to "x_alert.config1.bak".
            string fn = GetRoamingConfigFilename();
            string bakfn = fn + ".bak";
            try
            {
                if (File.Exists(bakfn))
                {
                    for (int n = 0; n < 100; n++)
                    {
                        bakfn = fn + n.ToString() + ".bak";
                        if (!File.Exists(bakfn))
                        {
                            break;
                        }
                    }
                }
                // True when all 100 numbered names are taken, since the loop then ends on an
                // existing "99" name, which yields null.
                if (!File.Exists(bakfn))
                    File.Copy(fn, bakfn);
                else
                    return (null);
            }
            catch 
            {
                // A copy failure, for example when no settings file exists yet, also yields null.
                return (null);
            }
            return bakfn;
        }

        static private string GetRoamingConfigFilename()
        {
            Configuration config_roaming = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            string fn = config_roaming.FilePath;
            if (Path.HasExtension(fn))
            {
                string ext = Path.GetExtension(fn);
                // Inserts the suffix before the extension: "user.config" becomes
                // "user_alert.config"; a name without an extension just gets "_alert" appended.
                fn = fn.Substring(0, fn.Length - ext.Length) + "_alert" + ext;
            }
            else
                fn = fn + "_alert";
            return fn;
        }

        static string GetPreviousRoamingConfigFilename(string fn, out Version thisVersion, out Version prevVersion)
        {
            string ConsoleConfigDir = Directory.GetParent(fn).FullName;
            // The containing directory name must parse as a Version; otherwise this throws and the
            // caller's catch falls back to an empty section.
            thisVersion = new Version(Directory.GetParent(fn).Name);
            prevVersion = null;
            string candidate = null;

            foreach (DirectoryInfo sd in Directory.GetParent(ConsoleConfigDir).GetDirectories())
            {
                if (sd.FullName == ConsoleConfigDir)
                    continue;   //don't want to match this version
                Version v;
                try
                {
                    v = new Version(sd.Name); //won't always be a version number
                }
                catch
                {
                    continue;
                }
                if (v >= thisVersion)
                    continue;
                if (prevVersion == null || prevVersion < v)
                {
                    prevVersion = v;
                    candidate = sd.FullName;
                }
            }
            if (candidate == null)
                return (null);
            // candidate is already a full path, so Path.Combine returns it unchanged and the file
            // name is appended. The file itself may not exist, and then the caller's File.Copy
            // throws.
            return Path.Combine(Path.Combine(Directory.GetParent(ConsoleConfigDir).FullName, candidate), Path.GetFileName(fn));
        }

        //
        //  Get configuration from roaming configuration file, if possible.  If not, upgrade configuration.
        //
        static private void GetRoamingConfiguration()
        {
            lock (syncRoot)
            {
                // Cleared first so any failure below leaves Instance returning null instead of the
                // old settings.
                instance = null;
            }

            string thisConfigSectionName = "EmailAlert";

            EmailAlertConfigurationSection configuration_section = null;

            string fn = GetRoamingConfigFilename();
            try
            {
                // Usually one pass. After a copy from an older version it runs once more. If that
                // pass still finds no section, File.Copy throws because the file now exists, and
                // the catch falls through to the empty section, so the loop ends.
                while (fn != null)
                {
                    ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
                    configFile.ExeConfigFilename = fn;
                    Configuration configuration_roaming = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);

                    Debug.log("Configuration file is: " + configuration_roaming.FilePath);

                    configuration_section = (EmailAlertConfigurationSection)configuration_roaming.GetSection(thisConfigSectionName);
                    // Saved only when a section was read, so a missing file stays absent for the
                    // copy of an older version's file below.
                    if (configuration_section != null)
                        configuration_roaming.Save(ConfigurationSaveMode.Modified);
                    // Drops the cached section so later reads through ConfigurationManager see the
                    // file's current contents.
                    ConfigurationManager.RefreshSection(thisConfigSectionName);

                    if (configuration_section == null)
                    {
                        try
                        {
                            Version thisVersion;
                            Version prevVersion;
                            string prevfn = GetPreviousRoamingConfigFilename(fn, out thisVersion, out prevVersion);
                            if (prevfn != null)
                            {
                                //Create directory if necessary
                                string newDir = Path.GetDirectoryName(fn);
                                if (!Directory.Exists(newDir))
                                    Directory.CreateDirectory(newDir);

                                File.Copy(prevfn, fn);
                                //Replace type if previous version is 1.0.0.0 - others should
                                //not need updating.
                                if (prevVersion.Major == 1 && prevVersion.MajorRevision == 0
                                    && prevVersion.Minor == 0 && prevVersion.MinorRevision == 0)
                                    ConfigUpdate.ReplaceInFile(fn, "TView.EmailAlertConfigurationSection, TView 6.0, Version=1.0.0.0, Culture=neutral, PublicKeyToken=cb0e10b7555c4b75", "TView.EmailAlertConfigurationSection, TView 6.0");
                                continue;   //Back up to top of loop and retry
                            }
                        }
                        catch (Exception prevex)
                        {
                            Debug.log("Unable to open backup config file.  Exception: " + prevex.Message);
                            Debug.log(prevex.StackTrace);
                            configuration_section = null;
                        }
                        if (configuration_section == null)
                        {
                            configuration_section = new EmailAlertConfigurationSection();
                            // Allows the section in per-user files, which the roaming file is.
                            configuration_section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                            configuration_section.SectionInformation.AllowOverride = true;
                            configuration_section.SectionInformation.Type = "TView.EmailAlertConfigurationSection, TView 6.0";
                            configuration_roaming.Sections.Add(thisConfigSectionName, configuration_section);
                            // Writes the new empty section so the next load finds it instead of
                            // searching older versions again.
                            configuration_roaming.Save(ConfigurationSaveMode.Modified);
                            ConfigurationManager.RefreshSection(thisConfigSectionName);
                        }
                    }

                    lock (syncRoot)
                    {
                        // The only place instance is assigned; the lock pairs with the check in
                        // Instance.
                        instance = new EmailAlertSingleton(configuration_section.EmailAlertConfiguration);
                    }
                    // Leaves the loop once a section was read, copied or created.
                    break;
                }
            }
            catch (ConfigurationErrorsException e)
            {
                Debug.status("Unable to read email alert config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
            catch (Exception e)
            {
                Debug.status("Unable to read email alert config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }

        //
        // Save roaming configuration file so settings are per user.
        //
        private void SaveRoamingConfiguration()
        {
            string thisConfigSectionName = "EmailAlert";

            EmailAlertConfigurationSection configuration_section = null;
            try
            {          
                ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
                configFile.ExeConfigFilename = GetRoamingConfigFilename();
                Configuration configuration_roaming = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);

                try
                {
                    // A file that cannot be parsed throws here; it is deleted and reopened empty,
                    // so the save below replaces it and its earlier settings are lost.
                    configuration_section = (EmailAlertConfigurationSection)configuration_roaming.GetSection(thisConfigSectionName);
                }
                catch
                {
                    File.Delete(configFile.ExeConfigFilename);
                    configuration_section = null;
                    configuration_roaming = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
                }
                // This first save writes back the file as it was opened, before the section is
                // filled in.
                configuration_roaming.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(thisConfigSectionName);

                if (configuration_section == null)
                {
                    configuration_section = new EmailAlertConfigurationSection();
                    configuration_section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                    configuration_section.SectionInformation.AllowOverride = true; 
                    configuration_section.SectionInformation.Type= "TView.EmailAlertConfigurationSection, TView 6.0";
                    // The static instance is serialized, not this object, so saving from a
                    // different object still writes the singleton's values.
                    configuration_section.EmailAlertConfiguration = instance;
                    configuration_roaming.Sections.Add(thisConfigSectionName, configuration_section);

                }
                else
                {
                    configuration_section.EmailAlertConfiguration = instance;
                }
                // Persists the section now holding the current settings.
                configuration_roaming.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(thisConfigSectionName);


                Debug.log("Configuration file is: " + configuration_roaming.FilePath);

            }
            catch (ConfigurationErrorsException e)
            {
                Debug.status("Unable to save email alert config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
            catch (Exception e)
            {
                Debug.status("Unable to save email alert config file");
                Debug.log("Exception error: " + e.Message);
                Debug.log(e.StackTrace);
            }
        }


    }
}
