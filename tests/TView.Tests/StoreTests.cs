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
        public static T ReadStore<T>(string suffix, string section) where T : ConfigurationSection
        {
            // The program's stores sit beside its own per-user config, where its log files go too.
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = Path.Combine(LogFile.GetDirectory(), "user" + suffix + ".config");
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            config.GetSection(section);
            config.Save(ConfigurationSaveMode.Modified);
            config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            return (T)config.GetSection(section);
        }

        [Fact]
        public void ScanListReadsBackAfterARestart()
        {
            DevicePortRangesToScanDatabase.Instance.Clear();
            DevicePortRangesToScanDatabase.Instance.Add(new DeviceSerialPortRange("COM1", "COM4"));
            DevicePortRangesToScanDatabase.Instance.Add(new DeviceIPPortRange("127.0.0.1"));

            // A restart: the singleton is loaded again from its file.
            typeof(DevicePortRangesToScanDatabase).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            List<DevicePortRange> ranges = new List<DevicePortRange>();
            foreach (DevicePortRange range in DevicePortRangesToScanDatabase.Instance)
                ranges.Add(range);

            Assert.Equal(2, ranges.Count);
            DeviceSerialPortRange serial = Assert.IsType<DeviceSerialPortRange>(ranges[0]);
            Assert.Equal("COM4", serial.EndAddress);
            Assert.True(serial.ContainsAddress(new DeviceSerialPort("COM3")));
            Assert.False(serial.ContainsAddress(new DeviceSerialPort("COM5")));
            Assert.IsType<DeviceIPPortRange>(ranges[1]);
            Assert.True(DevicePortRangesToScanDatabase.Instance.ContainsAddress(new DeviceIPv4Port("127.0.0.1")));

            // Emptied, the list stays empty after a restart.
            DevicePortRangesToScanDatabase.Instance.Clear();
            typeof(DevicePortRangesToScanDatabase).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Empty(DevicePortRangesToScanDatabase.Instance);
        }

        [Fact]
        public void NamedDeviceIsStoredWithItsName()
        {
            int id = DeviceStandIn.Link("127.0.0.1");
            DeviceData device = DeviceDatabase.Instance.Get(id);
            string name = "Lab logger " + Guid.NewGuid().ToString("N").Substring(0, 6);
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
            Assert.Equal("123456", found.SerialNumber);
        }

        [Fact]
        public void DeletingADeviceRemovesOnlyItsOwnLink()
        {
            using (new DeviceStandIn.Second())
            {
                int first = DeviceStandIn.Link("127.0.0.1");
                int second = DeviceStandIn.Link("127.0.0.3");
                DeviceDatabase.Instance.Remove(second);
                Assert.Null(DeviceLinkDatabase.Instance.Get(second));
                Assert.NotNull(DeviceLinkDatabase.Instance.Get(first));
            }
        }
    }
}
