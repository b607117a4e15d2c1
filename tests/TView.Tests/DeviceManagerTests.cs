using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TView.Tests
{
    public class DeviceManagerTests : IDisposable
    {
        private DeviceStandIn device = new DeviceStandIn("127.0.0.4", 424242);

        public void Dispose()
        {
            device.Dispose();
        }

        private static object Get(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// The name typed in the manager window is stored, and DeviceNamed, which the main window's
        /// device list follows, is raised for the device.
        /// </summary>
        [Fact]
        public void DeviceNamedInTheManagerIsStoredAndAnnounced()
        {
            int id = DeviceStandIn.Link("127.0.0.4");
            DeviceData data = DeviceDatabase.Instance.Get(id);
            string name = "Freezer " + Guid.NewGuid().ToString("N").Substring(0, 4);
            int named = -1;
            DeviceDatabase.DeviceNamedEventHandler handler = (sender, device_data_id) => named = device_data_id;
            DeviceDatabase.Instance.DeviceNamed += handler;
            try
            {
                bool cancelled = DeviceStandIn.OnUiThread(() =>
                {
                    DeviceManagerWindow dm = new DeviceManagerWindow(data);
                    ((TextBox)Get(dm, "nameTextBox")).Text = name;
                    dm.GetType().GetMethod("okButton_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dm, new object[] { null, EventArgs.Empty });
                    return dm.wasCancelled();
                });
                Assert.False(cancelled);
                Assert.Equal(id, DeviceDatabase.Instance.GetByDeviceName(name).ID);
                Assert.Equal(id, named);
            }
            finally
            {
                DeviceDatabase.Instance.DeviceNamed -= handler;
            }
        }
    }
}
