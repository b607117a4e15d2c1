using System.Collections.Generic;

namespace TView
{
    class TV2SensorNames
    {
        /// <summary>
        /// Outer key is the device, inner key is the sensor port, and the value is the sensor name
        /// shown for that port.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> deviceSensorNames;
        private static TV2SensorNames instance;
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Private so that instances come only through Instance.
        /// </summary>
        private TV2SensorNames()
        {
            deviceSensorNames = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Singleton pattern, TView2 version
        /// </summary>
        public static TV2SensorNames Instance
        {
            get
            {
                lock(syncRoot)
                {
                    if (null == instance)
                    {
                        instance  = new TV2SensorNames();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Update sensor name
        /// </summary>
        /// <param name="device">Device name</param>
        /// <param name="port">Sensor port</param>
        /// <param name="name">Sensor name</param>
        public void updateNames(string device, string port, string name)
        {
            Dictionary<string, string> sensorNames;
            
            lock(syncRoot){
                // units name exist
                if (deviceSensorNames.TryGetValue(device, out sensorNames))
                {
                    // port name exist
                    string dupCheck;
                    // An existing port entry is overwritten, so the last name given for a device
                    // and port wins.
                    if (sensorNames.TryGetValue(port, out dupCheck))
                    {
                        // update
                        sensorNames[port] = name;
                    }
                    else
                    {
                        // add
                        sensorNames.Add(port, name);
                    }
                }
                else
                {
                    // add device name and sensor name
                    sensorNames = new Dictionary<string, string>();
                    // A device entry is created only together with its first port, so no device
                    // ever maps to an empty inner map.
                    sensorNames.Add(port, name);
                    deviceSensorNames.Add(device, sensorNames);
                }
            }
        }

        /// <summary>
        /// Get the device name for the given device ID and sensor channel.
        /// If the device and/or port doesn't exist, return null
        /// </summary>
        /// <param name="device">Device ID</param>
        /// <param name="port">Sensor channel</param>
        /// <returns>Name of the device. null if not found</returns>
        public string getDeviceName(string device, string port)
        {
            Dictionary<string, string> sensorNames;
            string result = null;
            string name;
            // Both lookups must succeed. An unknown device or an unknown port gives the same null
            // result, so callers cannot tell which one was missing.
            if (deviceSensorNames.TryGetValue(device, out sensorNames) &&
                sensorNames.TryGetValue(port, out name))
            {
                result = name;
            }
            return result;
        }
    }
}
