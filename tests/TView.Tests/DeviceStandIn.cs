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

        public DeviceStandIn()
        {
            SetSetting("DeviceIPv4ClientPort", Port);
            ProcessStartInfo info = new ProcessStartInfo("python3",
                "\"" + Path.Combine(RepoRoot, "stubs", "device.py") + "\" --port " + Port + " --lifetime 600");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            _process = Process.Start(info);
            string ready = _process.StandardOutput.ReadLine();
            Assert.Contains("ready", ready);
        }

        public void Dispose()
        {
            try { _process.Kill(); } catch { }
            _process.Dispose();
        }
    }
}
