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
        public void OpenDiagnosticsWindowFollowsTheLog()
        {
            string marker = Guid.NewGuid().ToString();
            Debug.log("first " + marker);
            System.Windows.Forms.ListBox box = DeviceStandIn.OnUiThread(() =>
            {
                TViewDiagnosticsWindow.Show();
                return (System.Windows.Forms.ListBox)((System.Windows.Forms.Form)typeof(TViewDiagnosticsWindow).GetField("_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Controls[0];
            });
            Func<string, System.Collections.Generic.List<string>> shown = line =>
            {
                for (int i = 0; i < 100; i++, System.Threading.Thread.Sleep(100))
                {
                    var items = DeviceStandIn.OnUiThread(() => new System.Collections.Generic.List<string>(System.Linq.Enumerable.Cast<string>(box.Items)));
                    if (items.Exists(item => item.EndsWith(line))) return items;
                }
                return new System.Collections.Generic.List<string>();
            };
            try
            {
                shown("first " + marker);
                Debug.log("second " + marker);
                var after = shown("second " + marker);
                // The new line comes after those already shown.
                int first = after.FindIndex(item => item.EndsWith("first " + marker));
                Assert.InRange(first, 0, after.FindIndex(item => item.EndsWith("second " + marker)) - 1);
            }
            finally
            {
                DeviceStandIn.OnUiThread(() => { box.FindForm().Close(); return 0; });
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
