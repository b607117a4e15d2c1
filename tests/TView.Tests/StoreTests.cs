/*
 * Checks that the program's stores, the scan list and the device database, read back what was
 * saved, and that concurrent saves and device removals neither lose entries nor block. ReadStore
 * opens the same per-user config file the program writes, in its log directory. A restart is
 * simulated by nulling a singleton's private instance field, so the next Instance access loads
 * from the file again. Save failures are counted from the diagnostics text before and after, so
 * failures logged by earlier tests are not counted.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using Xunit;

namespace TView.Tests
{
    /// <summary>
    /// The stores survive a restart: what the program saved is read back from its file, after the
    /// save that every loader makes right after reading.
    /// </summary>
    public class StoreTests : IClassFixture<DeviceStandIn>
    {
        /// <summary>
        /// Reads the section, saves it and reads it again from a fresh Configuration, so a value
        /// that does not survive a save and reload shows up in the result.
        /// </summary>
        public static T ReadStore<T>(string suffix, string section) where T : ConfigurationSection
        {
            // The program's stores sit beside its own per-user config, where its log files go too.
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            // The suffix goes before the extension: "" gives user.config in the log directory.
            map.ExeConfigFilename = Path.Combine(LogFile.GetDirectory(), "user" + suffix + ".config");
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            // Loading the section first lets the Modified save write it back.
            config.GetSection(section);
            config.Save(ConfigurationSaveMode.Modified);
            // Reopening makes the returned section come from the file, not from the copy held in
            // memory.
            config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            return (T)config.GetSection(section);
        }

        [Fact]
        public void ScanListReadsBackAfterARestart()
        {
            // Clearing first makes the count below cover only the two ranges added here.
            DevicePortRangesToScanDatabase.Instance.Clear();
            DevicePortRangesToScanDatabase.Instance.Add(new DeviceSerialPortRange("COM1", "COM4"));
            DevicePortRangesToScanDatabase.Instance.Add(new DeviceIPPortRange("127.0.0.1"));

            // A restart: the singleton is loaded again from its file.
            typeof(DevicePortRangesToScanDatabase).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            List<DevicePortRange> ranges = new List<DevicePortRange>();
            foreach (DevicePortRange range in DevicePortRangesToScanDatabase.Instance)
                ranges.Add(range);

            // Order is kept through the restart: the serial range first, the IP range second.
            Assert.Equal(2, ranges.Count);
            DeviceSerialPortRange serial = Assert.IsType<DeviceSerialPortRange>(ranges[0]);
            Assert.Equal("COM4", serial.EndAddress);
            // COM3 lies inside COM1 to COM4 and COM5 beyond its end, so both bounds are checked
            // after reloading.
            Assert.True(serial.ContainsAddress(new DeviceSerialPort("COM3")));
            Assert.False(serial.ContainsAddress(new DeviceSerialPort("COM5")));
            Assert.IsType<DeviceIPPortRange>(ranges[1]);
            // A copy is of the same range type and holds the same range.
            Assert.True(serial.Equals(serial.DeepCopy()));
            Assert.True(ranges[1].Equals(ranges[1].DeepCopy()));
            Assert.True(DevicePortRangesToScanDatabase.Instance.ContainsAddress(new DeviceIPv4Port("127.0.0.1")));

            // Emptied, the list stays empty after a restart.
            DevicePortRangesToScanDatabase.Instance.Clear();
            typeof(DevicePortRangesToScanDatabase).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Reloaded after the Clear, so an empty list must also have been written to the file.
            Assert.Empty(DevicePortRangesToScanDatabase.Instance);
        }

        [Fact]
        public void NamedDeviceIsStoredWithItsName()
        {
            int id = DeviceStandIn.Link("127.0.0.1");
            DeviceData device = DeviceDatabase.Instance.Get(id);
            string name = "Lab logger " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The device database is shared across tests, so an existing name is kept and expected
            // instead of being overwritten.
            if (device.Name == null)
                device.Name = name;
            else
                name = device.Name;

            DeviceDataElementCollection stored = ReadStore<DeviceDatabaseConfigurationSection>("", "DeviceDatabase").DeviceDatabaseElement;
            DeviceData found = null;
            for (int i = 0; i < stored.Count; i++)
                if (stored[i].ID == id)
                    found = stored[i];
            Assert.NotNull(found);
            Assert.Equal(name, found.Name);
            // The serial number is the one the default DeviceStandIn passes to the device script.
            Assert.Equal("123456", found.SerialNumber);
        }

        /// <summary>
        /// Writes the diagnostics text to a temporary file and counts the save-failure message by
        /// splitting on it: two occurrences give three parts and a result of 2; no occurrence gives
        /// one part and 0.
        /// </summary>
        private static int SaveFailures()
        {
            string file = Path.GetTempFileName();
            TViewDiagnosticsWindow.AppendAllText(file);
            string[] parts = File.ReadAllText(file).Split(new string[] { "Unable to save device database config file" }, StringSplitOptions.None);
            File.Delete(file);
            return parts.Length - 1;
        }

        [Fact]
        public void DeviceListSurvivesSavesFromSeveralScanThreadsAtOnce()
        {
            int id = DeviceStandIn.Link("127.0.0.1");
            int failures = SaveFailures();
            // Eight threads saving five times each give 40 saves that overlap.
            System.Threading.Thread[] saves = new System.Threading.Thread[8];
            for (int i = 0; i < saves.Length; i++)
            {
                saves[i] = new System.Threading.Thread(() => { for (int k = 0; k < 5; k++) DeviceDatabase.Instance.SaveConfiguration(); });
                saves[i].Start();
            }
            foreach (System.Threading.Thread save in saves)
                save.Join();
            // Any new save failure from the overlapping threads raises the count above the
            // baseline.
            Assert.Equal(failures, SaveFailures());

            DeviceDataElementCollection stored = ReadStore<DeviceDatabaseConfigurationSection>("", "DeviceDatabase").DeviceDatabaseElement;
            // The file must hold exactly as many devices as memory, so no overlapping save dropped
            // or duplicated one.
            Assert.Equal(DeviceDatabase.Instance.Devices.Count, stored.Count);
            bool found = false;
            for (int i = 0; i < stored.Count; i++)
                found |= stored[i].ID == id;
            Assert.True(found);
        }

        [Fact]
        public void RemovingAnUnnamedDeviceLeavesTheLinksReadableForTheMainWindow()
        {
            using (new DeviceStandIn.Second())
            {
                int second = DeviceStandIn.Link("127.0.0.3");
                DeviceData data = DeviceDatabase.Instance.Get(second);
                // The test depends on the second device being unnamed.
                Assert.Null(data.Name);
                // The main window refills its device list on its own thread, which reads the links.
                bool answered = false;
                // The handler looks the device up from another thread, bounded to 10 s; if the
                // removal held a lock that the lookup needed, the Task would not finish in time
                // and answered stays false.
                DeviceDatabase.DeviceRemovedEventHandler removed = (sender, removed_id) =>
                    answered = System.Threading.Tasks.Task.Run(() => DeviceLinkDatabase.Instance.Get(removed_id)).Wait(10000);
                DeviceDatabase.Instance.DeviceRemoved += removed;
                try
                {
                    // As the scan does when the device's address leaves the scan list.
                    DeviceLinkDatabase.Instance.Remove(data);
                }
                finally
                {
                    DeviceDatabase.Instance.DeviceRemoved -= removed;
                }
                Assert.True(answered);
                Assert.Null(DeviceDatabase.Instance.Get(second));
            }
        }

        [Fact]
        public void DeletingADeviceRemovesOnlyItsOwnLink()
        {
            using (new DeviceStandIn.Second())
            {
                int first = DeviceStandIn.Link("127.0.0.1");
                int second = DeviceStandIn.Link("127.0.0.3");
                // Removing through the device database must take down the matching link and leave
                // the first device's link in place.
                DeviceDatabase.Instance.Remove(second);
                Assert.Null(DeviceLinkDatabase.Instance.Get(second));
                Assert.NotNull(DeviceLinkDatabase.Instance.Get(first));
            }
        }
    }
}
