/*
 * Each test starts a Python device script serving a serial link at COM7 in the working directory,
 * then opens that port and downloads device info, the sensor list, current values and all logged
 * data. The constructor waits for a "ready" line, then polls for the link file for about five
 * seconds. Dispose kills the script, ignores any failure, and waits up to five seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TView.Tests
{
    /// <summary>
    /// Protocol 2 over the stand-in's pseudo-terminal, linked as COM7 in the working directory.
    /// Mono needs the modem-control shim (stubs/ptyshim.c) preloaded, as .ci/run does.
    /// </summary>
    public class SerialTests : IDisposable
    {
        private Process _process;

        public SerialTests()
        {
            string link = Path.Combine(Environment.CurrentDirectory, "COM7");
            // The serial number passed here is the one asserted after the link is made.
            ProcessStartInfo info = new ProcessStartInfo("python3",
                "\"" + Path.Combine(DeviceStandIn.RepoRoot, "stubs", "device.py") + "\" --port 0 --serial \"" + link +
                "\" --serial-number 246810 --lifetime 300");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            _process = Process.Start(info);
            Assert.Contains("ready", _process.StandardOutput.ReadLine());
            // After 50 tries the loop ends without failing, and nothing here checks that the link
            // exists.
            for (int i = 0; i < 50 && !File.Exists(link); i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            try { _process.Kill(); _process.WaitForExit(5000); } catch { }
            _process.Dispose();
        }

        [Fact]
        public void SerialLinkDownloadsCurrentValuesAndData()
        {
            DeviceSerialPort port = new DeviceSerialPort("COM7");
            // The link object is not kept; the handle is looked up in DeviceLinkDatabase by the
            // same port object.
            new DeviceLink(port);
            DeviceLinkHandle handle = DeviceLinkDatabase.Instance.Get(port);
            Assert.NotNull(handle);
            Assert.Equal("246810", handle.DeviceData.SerialNumber);

            TViewDownloadAction action = new TViewDownloadAction(handle.DeviceData.ID, DeviceStandIn.NewChart("Serial")) { DownloadDeviceInfo = true, DownloadSensorInfoList = true, DownloadCurrent = true, DownloadAllData = true };
            action.Execute();
            Assert.Null(action.Exception);
            Assert.Equal(AlarmLimit.HIGH, action.Current.GetValue(1, 0).Alarm);
            Assert.Equal(4, action.ChartData.CurveCount);
            Assert.True(action.ChartData.Curves[0].NumPoints >= 120);
        }
    }
}
