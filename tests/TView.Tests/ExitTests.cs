/*
 * Tests the shutdown callbacks that File ▸ Exit runs. The first test links a device process that
 * connects in to a local listener and checks that CloseDevice disposes the accepted socket. The
 * second test starts a serial port scan over every port on its own thread and checks that Shutdown
 * makes that thread end. Both reach private members by reflection, so renaming them breaks the
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace TView.Tests
{
    /// <summary>
    /// File ▸ Exit runs the shutdown callbacks; nothing they leave running may keep the program alive.
    /// </summary>
    public class ExitTests
    {
        [Fact]
        public void ExitClosesTheConnectionThatTheDeviceOpened()
        {
            // Port 0 lets the system pick a free port, which is then handed to device.py through
            // --connect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Path.Combine(DeviceStandIn.RepoRoot, "stubs", "device.py") +
                "\" --port 0 --serial-number 555555 --lifetime 120 --connect 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process device = Process.Start(info);
            try
            {
                var accepted = listener.AcceptSocketAsync();
                // Waits up to 20 seconds for the device process to connect.
                Assert.True(accepted.Wait(20000));
                Socket socket = accepted.Result;
                // As the program's listener does with a connection that a device opens.
                DeviceIPv4Port port = new DeviceIPv4Port("127.0.0.5");
                // Building the link registers it in DeviceLinkDatabase under the port, as the next
                // assert checks.
                DeviceLink link = new DeviceLink(port, new TViewIPPortStream(port, socket));
                Assert.NotNull(DeviceLinkDatabase.Instance.Get(port));
                // The link's exit callback.
                link.CloseDevice();
                // Available throws ObjectDisposedException only once the socket is disposed, which
                // proves CloseDevice closed it.
                Assert.Throws<ObjectDisposedException>(() => socket.Available);
                // Unregisters the link so it does not remain in the shared database for later
                // tests.
                DeviceLinkDatabase.Instance.Remove(link.DeviceData);
            }
            finally
            {
                listener.Stop();
                try { device.Kill(); device.WaitForExit(5000); } catch { }
            }
        }

        [Fact]
        public void ExitStopsAPortScanThatIsUnderWay()
        {
            // GetUninitializedObject skips every constructor, so the scan's fields start at their
            // defaults.
            object scan = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(DevicePortScan));
            object status = Activator.CreateInstance(typeof(DevicePortScan).GetNestedType("DevicePortRangeStatus", BindingFlags.NonPublic), DeviceSerialPortRange.AllSerialPorts);
            MethodInfo scan_range = typeof(DevicePortScan).GetMethod("ScanRangeThread", BindingFlags.NonPublic | BindingFlags.Instance);
            // COM1 to COM255 take about a minute to walk.
            Thread thread = new Thread(() => scan_range.Invoke(scan, new object[] { status }));
            thread.Start();
            // Gives the scan a second to get under way before Shutdown is called.
            Thread.Sleep(1000);
            // The scan's exit callback.
            typeof(DevicePortScan).GetMethod("Shutdown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scan, null);
            // The 10-second limit is well under the minute a full walk takes, so passing shows
            // Shutdown cut the scan short.
            Assert.True(thread.Join(10000));
        }
    }
}
