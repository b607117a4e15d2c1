/*
 * Stores one device's ID, name, type, serial number, firmware version and port as a configuration
 * element, and owns a debug window for that device. Each property setter writes its value and then
 * saves the device database, but only when saving isn't suppressed and this object is the instance
 * the database holds under its ID. The debug window is built on first access to DebugForm, on the
 * main thread, and it registers a shutdown callback. KillDebugForm closes the window and removes
 * that callback. The _sync lock guards the window field and the callback together.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TView
{
    public class DeviceData : ConfigurationElement
    {
        private delegate void SetDebugFormVisibleDelegate(bool value);

        /// <summary>
        /// Set by the populating constructor so that its property assignments don't reach
        /// SaveIfNeeded before the object is filled in.
        /// </summary>
        private bool _no_save;
        private DeviceComDebugForm _debug_form;
        private Object _sync;
        /// <summary>
        /// The exact delegate instance handed to TViewExit is kept so that Cleanup can remove that
        /// same instance later.
        /// </summary>
        private TViewExit.ShutdownCallbackDelegate _shutdown_callback;

        /// <summary>
        /// Runs either as the shutdown callback or when called directly, and does nothing if no
        /// window exists. Cleanup takes _sync again on the same thread, which a C# lock allows.
        /// </summary>
        public void KillDebugForm()
        {
            lock (_sync)
            {
                if (this._debug_form == null) return;
                this._debug_form.CloseForm(); // Don't delete outside debug form's thread
                this._debug_form = null;
                Cleanup();
            }
        }
        /// <summary>
        /// Creates the debug window on the main thread, where it also runs once the user opens it;
        /// until then it has no window handle. Under Mono every thread with a message loop reads
        /// the X server's events for every window, so a loop of its own per device raced the
        /// program's other windows.
        /// </summary>
        private void CreateDebugForm()
        {
            // This check runs before taking the lock and is repeated under the lock, because
            // another thread may create the window in between.
            if (TViewExit.ShuttingDown || this._debug_form != null) return;
            if (Program.MainThread != null && Program.MainThread.InvokeRequired)
            {
                // Invoke blocks until the main thread has run this method, so the DebugForm getter
                // that called it then finds the window in place.
                Program.MainThread.Invoke(new MethodInvoker(CreateDebugForm));
                return;
            }
            lock (this._sync)
            {
                if (this._debug_form != null) return;
                this.DebugForm = new DeviceComDebugForm();
                // Handle shutdown
                this._shutdown_callback = new TViewExit.ShutdownCallbackDelegate(KillDebugForm);
                TViewExit.AddCallback(this._shutdown_callback);
            }
        }
        private void Cleanup()
        {
            lock (_sync)
            {
                if (_shutdown_callback != null)
                {
                    TViewExit.RemoveCallback(_shutdown_callback);
                    _shutdown_callback = null;
                }
            }
        }

        /// <summary>
        /// Every read ensures the window exists, so callers never create it themselves. The getter
        /// returns null if shutdown had already begun before any window was made.
        /// </summary>
        public DeviceComDebugForm DebugForm
        {
            get
            {
                this.CreateDebugForm();
                return this._debug_form;
            }
            private set
            {
                this._debug_form = value;
            }
        }

        public void AppendAllDebugText(string filename)
        {
            // Writes a header line naming the device, then has the window append its own text to
            // the same file.
            File.AppendAllText(filename, Environment.NewLine + "DEVICE: " + this.Name + Environment.NewLine);
            this.DebugForm.AppendAllText(filename);
        }

        private void SetDebugFormVisible(bool value)
        {
            if (this.DebugForm.InvokeRequired)
            {
                SetDebugFormVisibleDelegate del = new SetDebugFormVisibleDelegate(SetDebugFormVisible);
                // BeginInvoke queues the call and returns without waiting, so off the window's
                // thread the change takes effect later.
                this.DebugForm.BeginInvoke(del, new object[] { value });
            }
            else
            {
                this.DebugForm.FormVisible = value;
                if (value)
                {
                    this.DebugForm.Activate();
                    // A minimized window is restored before it is brought to the front, so showing
                    // it actually puts it on screen.
                    if (this.DebugForm.WindowState == FormWindowState.Minimized) this.DebugForm.WindowState = FormWindowState.Normal;
                    this.DebugForm.BringToFront();
                }
            }
        }
        public bool DebugFormVisible
        {
            get
            {
                return this.DebugForm.FormVisible;
            }
            set
            {
                this.SetDebugFormVisible(value);
            }
        }

        private void SaveIfNeeded()
        {
            if (this._no_save) return;
            if (!DeviceDatabase.IsInitialized) return;
            // This compares object references, so a separate DeviceData carrying the same ID never
            // triggers a save. After an ID change, the lookup uses the new ID.
            if (DeviceDatabase.Instance.Get(this.ID) == this)
                DeviceDatabase.Instance.SaveConfiguration();
        }

        [ConfigurationProperty("ID", IsRequired=true)]
        public int ID
        {
            get { return (int)this["ID"]; }
            set
            {
                this["ID"] = value;
                SaveIfNeeded();
            }
        }
        [ConfigurationProperty("Name", IsRequired = true)]
        public string Name
        {
            get { return (string)this["Name"]; }
            set
            {
                // The flag is true only for a first naming: null to "Pump" calls NameDevice, while
                // "Pump" to "Tank" does not.
                bool rename = this.Name == null && value != null;    // Flag renamings
                this["Name"] = value;
                SaveIfNeeded();
                // The new name is stored and saved before the database is told about it.
                if (rename) DeviceDatabase.Instance.NameDevice(this);
            }
        }
        [ConfigurationProperty("Type", IsRequired = true)]
        public DeviceType Type
        {
            get { return (DeviceType)this["Type"]; }
            set
            {
                this["Type"] = value;
                SaveIfNeeded();
            }
        }
        [ConfigurationProperty("SerialNumber", IsRequired = true)]
        public string SerialNumber
        {
            get { return (string)this["SerialNumber"]; }
            set
            {
                this["SerialNumber"] = value;
                SaveIfNeeded();
            }
        }
        [ConfigurationProperty("FirmwareVersion", IsRequired = false)]
        public string FirmwareVersion
        {
            get { return (string)this["FirmwareVersion"]; }
            set
            {
                this["FirmwareVersion"] = value;
                SaveIfNeeded();
            }
        }

        [ConfigurationProperty("DevicePort", IsRequired = false)]
        public DevicePort DevicePort
        {
            get { return (DevicePort)this["DevicePort"]; }
            set
            {
                this["DevicePort"] = value;
                SaveIfNeeded();
            }
        }

        /// <summary>
        /// The parameterless constructor leaves saving enabled and every configuration value unset.
        /// </summary>
        public DeviceData()
        {
            this._no_save = false;
            this._debug_form = null;
            this._sync = new Object();
            this._shutdown_callback = null;
        }
        public DeviceData(int id, DeviceInfo device_info)
        {
            this._no_save = true;
            
            this.ID = id;
            // Assigning null leaves the rename flag false, so construction never calls NameDevice.
            this.Name = null;
            this.Type = device_info.DeviceType;
            this.SerialNumber = device_info.SerialNumber;
            this.FirmwareVersion = device_info.FirmwareVersion;
            this.DevicePort = null;

            // Saving is enabled again only after every field has been assigned.
            this._no_save = false;

            this._debug_form = null;
            this._sync = new Object();
            this._shutdown_callback = null;
        }
    }
}
