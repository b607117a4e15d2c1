/*
 * Holds the pressure unit that the program currently uses, in one lazily created shared instance,
 * and offers static conversions between water columns and hectopascals. Callers get the instance
 * through Instance, which uses double-checked locking on syncRoot. Setting notifies SettingChanged
 * subscribers with the new unit, but only when the value actually changes. Subscribers are
 * combined into one delegate field that is updated with a compare-and-swap loop, without a lock.
 */
using System;

namespace TView
{
    internal class Pressure
    {
        private Units _units;
        private static volatile Pressure instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Combined subscriber delegate. It is null while nobody is subscribed and is written only
        /// by the event accessors.
        /// </summary>
        private SettingChangedDelegate bl;

        public delegate void SettingChangedDelegate(Pressure sender, Units new_setting);

        public enum Units
        {
            WATERCOLUMNS = 0,
            HECTOPASCALS = 1,
        }

        public static double WaterColumnsToHectoPascals(double input)
        {
            // For example, 10 becomes 24.91.
            return input * 2.491;
        }

        public static double HectoPascalsToWaterColumns(double input)
        {
            // This is the inverse of the conversion above, so 24.91 gives back 10.
            return input / 2.491;
        }

        private Pressure()
        {
            _units = Units.WATERCOLUMNS;
            bl = null;
        }

        public static Pressure Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // The second check matters for threads that waited on the lock: they must
                        // not create another instance once the first has been created.
                        if (instance == null)
                            instance = new Pressure();
                    }
                }
                return instance;
            }
        }

        public Units Setting
        {
            get
            {
                return _units;
            }
            set
            {
                // Assigning the current unit again raises no notification.
                if (_units != value)
                {
                    _units = value;
                    if (bl != null)
                        bl(this, _units);
                }
            }
        }

        public event SettingChangedDelegate SettingChanged
        {
            add
            {
                SettingChangedDelegate oldHandler;
                SettingChangedDelegate newHandler;
                // If another thread replaced bl between the read and the exchange, the loop
                // retries, so concurrent subscriptions are not lost.
                do
                {
                    oldHandler = bl;
                    newHandler = (SettingChangedDelegate)Delegate.Combine(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref bl, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                SettingChangedDelegate oldHandler;
                SettingChangedDelegate newHandler;
                do
                {
                    oldHandler = bl;
                    // Removing the last handler yields null, which returns bl to its empty state.
                    newHandler = (SettingChangedDelegate)Delegate.Remove(oldHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref bl, newHandler, oldHandler) != oldHandler);
            }
        }
    }
}
