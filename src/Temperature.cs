using System;

namespace TView
{
    /// <summary>
    /// This class models the current setting for F or C temperature display units
    /// for TView.
    /// </summary>
    public class Temperature
    {
        /// <summary>
        /// The two temperature units we support displaying.
        /// </summary>
        public enum Units { FAHRENHEIGHT, CELSIUS};
        /// <summary>
        /// Our singleton object.
        /// </summary>
        private static volatile Temperature instance = null;
        /// <summary>
        /// A mutex.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// Settings like F or C are singletons per application, so we maintain a 
        /// single current temperature setting in this object.
        /// </summary>
        private Units _units;
        
        /// <summary>
        /// Private constructor of the singleton; the setting defaults to Celsius.
        /// </summary>
        private Temperature()
        {
            // Until Setting is changed, the application shows Celsius.
            _units = Units.CELSIUS;
            SettingChanged = null;
        }

        /// <summary>
        /// A utility conversion function, F to C.
        /// </summary>
        /// <param name="input">
        /// A <see cref="System.Double"/> indicating a temperature in Fahrenheit.
        /// </param>
        /// <returns>
        /// A <see cref="System.Double"/> the input in Celsius units.
        /// </returns>
        public static double FahrenheitToCelsius(double input)
        {
            // For example, 212 F gives (212 - 32) * 5 / 9 = 100 C.
            return (input - 32.0) * 5.0 / 9.0;
        }

        /// <summary>
        /// A utility conversion function, C to F.
        /// </summary>
        public static double CelsiusToFahrenheit(double input)
        {
            // For example, 100 C gives 100 * 9 / 5 + 32 = 212 F.
            return input * 9.0 / 5.0 + 32.0;
        }

        /// <summary>
        /// Public accessor to the singleton object used by the application.
        /// </summary>
        public static Temperature Instance
        {
            get
            {
                // This is double-checked locking. The volatile field makes the unlocked first
                // check see a fully built instance, and the lock ensures only one instance is ever
                // made.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new Temperature();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Get or set the current display setting for temperature.  Changing it
        /// notifies subscribers of SettingChanged.
        /// </summary>
        public Units Setting
        {
            get
            {
                return _units;
            }
            set
            {
                // Assigning the current value again raises no event, so listeners redraw only on a
                // real change.
                if (_units != value)
                {
                    _units = value;
                    // The event runs on the thread that sets the value. UI subscribers must
                    // marshal to their own thread if they need to.
                    if (SettingChanged != null)
                        SettingChanged(this, _units);
                }
            }
        }

        /// <summary>
        /// This delegate & event facilitates broadcasting changes to the units
        /// setting to already-displayed UI controls so they can redraw themselves.
        /// </summary>
        public event SettingChangedDelegate SettingChanged;
        public delegate void SettingChangedDelegate(Temperature sender, Units new_setting);
    }
}
