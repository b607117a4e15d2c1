using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TView.Tests
{
    /// <summary>
    /// Starts stubs/device.py on loopback for one test class, with a bounded lifetime, and stops it.
    /// </summary>
    public class DeviceStandIn : IDisposable
    {
        public const int Port = 18181;
        private Process _process;

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "device.py")))
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        /// <summary>
        /// Points one of the program's settings at this machine for the test run.
        /// </summary>
        public static void SetSetting(string name, object value)
        {
            Type settings = typeof(DeviceLink).Assembly.GetType("TView.Properties.Settings");
            object instance = settings.GetProperty("Default").GetValue(null, null);
            settings.GetProperty("Item", new Type[] { typeof(string) }).SetValue(instance, value, new object[] { name });
        }

        public DeviceStandIn() : this("127.0.0.1", 123456)
        {
        }

        internal DeviceStandIn(string host, int serial_number)
        {
            SetSetting("DeviceIPv4ClientPort", Port);
            ProcessStartInfo info = new ProcessStartInfo("python3",
                "\"" + Path.Combine(RepoRoot, "stubs", "device.py") + "\" --host " + host + " --port " + Port +
                " --serial-number " + serial_number + " --lifetime 600");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            _process = Process.Start(info);
            string ready = _process.StandardOutput.ReadLine();
            Assert.Contains("ready", ready);
        }

        /// <summary>
        /// The ID of the device on the address, linked through the program's own DeviceLink.
        /// </summary>
        public static int Link(string address)
        {
            DeviceIPv4Port port = new DeviceIPv4Port(address);
            DeviceLinkHandle handle = DeviceLinkDatabase.Instance.Get(port);
            if (handle == null)
            {
                new DeviceLink(port);
                handle = DeviceLinkDatabase.Instance.Get(port);
            }
            Assert.NotNull(handle);
            return handle.DeviceData.ID;
        }

        /// <summary>
        /// The user skips the start-up prompt; until then a schedule holds its next file back.
        /// </summary>
        public static void SkipUserPrompt()
        {
            OnUiThread(() => typeof(UserInfo).GetMethod("skipButton_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(UserInfo.Instance, new object[] { null, EventArgs.Empty }));
        }

        public static ChartData NewChart(string title)
        {
            return new ChartData(title, 0, 0, 600, 400, false, ZedGraph.LegendPos.Bottom, System.Drawing.Color.White);
        }

        /// <summary>
        /// Downloads every sample of the device into the chart, as the Download button does.
        /// </summary>
        public static void Download(int device_data_id, ChartData chart)
        {
            TViewDownloadAction action = new TViewDownloadAction(device_data_id, chart) { DownloadDeviceInfo = true, DownloadSensorInfoList = true, DownloadAllData = true };
            action.Execute();
            Assert.Null(action.Exception);
        }

        /// <summary>
        /// A second device, on 127.0.0.3, for tests that need one of their own.
        /// </summary>
        public class Second : DeviceStandIn
        {
            public Second() : base("127.0.0.3", 777777) { }
        }

        private static System.Windows.Forms.Control _ui;

        /// <summary>
        /// Runs the call on a thread with a message loop, as the program's own windows do, so that
        /// charts made there can be updated from the download threads. Like the program's main
        /// thread, it is where the devices' windows are made.
        /// </summary>
        public static T OnUiThread<T>(Func<T> call)
        {
            if (_ui == null)
            {
                System.Threading.ManualResetEvent ready = new System.Threading.ManualResetEvent(false);
                System.Threading.Thread thread = new System.Threading.Thread(() =>
                {
                    _ui = new System.Windows.Forms.Control();
                    _ui.CreateControl();
                    typeof(DeviceLink).Assembly.GetType("TView.Program").GetField("MainThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, _ui);
                    ready.Set();
                    System.Windows.Forms.Application.Run();
                });
                thread.IsBackground = true;
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                ready.WaitOne();
            }
            return (T)_ui.Invoke(call);
        }

        public void Dispose()
        {
            try { _process.Kill(); _process.WaitForExit(5000); } catch { }
            _process.Dispose();
        }
    }
}
