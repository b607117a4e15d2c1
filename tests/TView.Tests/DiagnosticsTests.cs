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
        public void OpenDiagnosticsWindowAddsTheNewLinesToThoseItShows()
        {
            string marker = Guid.NewGuid().ToString();
            Debug.log("first " + marker);
            System.Windows.Forms.Form window = DeviceStandIn.OnUiThread(() =>
            {
                TViewDiagnosticsWindow.Show();
                return (System.Windows.Forms.Form)typeof(TViewDiagnosticsWindow).GetField("_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            });
            Func<string, string> shown = line =>
            {
                for (int i = 0; i < 100; i++, System.Threading.Thread.Sleep(100))
                {
                    string text = DeviceStandIn.OnUiThread(() => window.Controls[0].Text);
                    if (text.Contains(line)) return text;
                }
                return "";
            };
            try
            {
                string before = shown("first " + marker);
                Debug.log("second " + marker);
                string after = shown("second " + marker);
                // The window follows the log: what it showed stays, the new line comes after it.
                Assert.StartsWith(before, after);
                Assert.Contains("first " + marker, before);
            }
            finally
            {
                DeviceStandIn.OnUiThread(() => { window.Close(); return 0; });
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
