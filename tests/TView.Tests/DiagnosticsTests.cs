using System;
using System.IO;
using Xunit;

namespace TView.Tests
{
    public class DiagnosticsTests : IClassFixture<DeviceStandIn>
    {
        [Fact]
        public void DeviceTrafficIsKeptWhileItsWindowIsHiddenAndShownOnTheMainThread()
        {
            int id = DeviceStandIn.Link("127.0.0.1");
            TViewDownloadAction action = new TViewDownloadAction(id, null) { DownloadCurrent = true };
            action.Execute();
            Assert.Null(action.Exception);
            DeviceData device = DeviceDatabase.Instance.Get(id);
            // Hidden, the window holds no handle and runs no message loop of its own.
            Assert.False(device.DebugForm.IsHandleCreated);
            DeviceStandIn.OnUiThread(() => device.DebugFormVisible = true);
            Assert.True(DeviceStandIn.OnUiThread(() => device.DebugForm.Visible && !device.DebugForm.InvokeRequired));
            DeviceStandIn.OnUiThread(() => device.DebugFormVisible = false);
            Assert.False(DeviceStandIn.OnUiThread(() => device.DebugForm.Visible));

            // Help ▸ Save diagnostics file writes the traffic.
            string file = Path.GetTempFileName();
            try
            {
                device.AppendAllDebugText(file);
                string text = File.ReadAllText(file);
                int sent = text.IndexOf("SENT" + Environment.NewLine);
                Assert.Contains("GET /request.htm", text.Substring(sent, text.IndexOf("CHATTER") - sent));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LoggedLineReachesTheDiagnosticsFile()
        {
            string file = Path.GetTempFileName();
            try
            {
                string marker = "diagnostics marker " + Guid.NewGuid().ToString();
                Debug.log(marker);
                TViewDiagnosticsWindow.AppendAllText(file);
                string text = File.ReadAllText(file);
                Assert.Contains(marker, text);
                Assert.Contains(nameof(LoggedLineReachesTheDiagnosticsFile) + ": " + marker, text);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
