/*
 * Tests how device traffic and the program log reach their windows and the diagnostics files.
 * DeviceStandIn.OnUiThread runs form work on the UI thread and returns its result, so the tests
 * read controls without cross-thread access. Private controls and fields are reached by
 * reflection, so renaming them breaks these tests. The log tests tag their lines with a fresh GUID
 * so lines from other tests cannot match.
 */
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
            // A download gives the device traffic for the debug window to record while it is
            // hidden.
            TViewDownloadAction action = new TViewDownloadAction(id, null) { DownloadCurrent = true };
            action.Execute();
            Assert.Null(action.Exception);
            DeviceData device = DeviceDatabase.Instance.Get(id);
            // Hidden, the window holds no handle and runs no message loop of its own.
            Assert.False(device.DebugForm.IsHandleCreated);
            DeviceStandIn.OnUiThread(() => device.DebugFormVisible = true);
            // InvokeRequired is false only on the thread that owns the form's handle, so this
            // proves the window was made on the UI thread.
            Assert.True(DeviceStandIn.OnUiThread(() => device.DebugForm.Visible && !device.DebugForm.InvokeRequired));
            DeviceStandIn.OnUiThread(() => device.DebugFormVisible = false);
            Assert.False(DeviceStandIn.OnUiThread(() => device.DebugForm.Visible));

            // Help ▸ Save diagnostics file writes the traffic.
            string file = Path.GetTempFileName();
            try
            {
                // The saved text must have a SENT line before CHATTER. If either marker is
                // missing, IndexOf returns -1 and Substring throws, which also fails the test.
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
        public void OpenWindowShowsTheLastReplyOfRequestsSentBackToBack()
        {
            // A device of its own, so the first device's window stays without a handle.
            using (new DeviceStandIn.Second())
            {
                int id = DeviceStandIn.Link("127.0.0.3");
                DeviceData device = DeviceStandIn.OnUiThread(() => { DeviceData data = DeviceDatabase.Instance.Get(id); data.DebugFormVisible = true; return data; });
                // Reads the window's private text boxes by field name; call it only on the UI
                // thread.
                Func<string, System.Windows.Forms.TextBox> box = name => (System.Windows.Forms.TextBox)typeof(DeviceComDebugForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(device.DebugForm);
                // The window's thread is busy while the alarm settings and what they need are
                // asked for one request after another, so what the requests queue to it runs after.
                System.Threading.ManualResetEvent busy = new System.Threading.ManualResetEvent(false);
                // Blocks the window's thread until busy is set, or for at most 20 seconds.
                device.DebugForm.BeginInvoke((Action)(() => busy.WaitOne(20000)));
                try
                {
                    TViewDownloadAction action = new TViewDownloadAction(id, null) { DownloadAlarmInfo = true };
                    action.Execute();
                    Assert.Null(action.Exception);
                }
                finally
                {
                    // Set in finally so the window's thread is freed even when the download fails.
                    busy.Set();
                }
                // The box texts are copied out before the window is killed, so the asserts below
                // still hold after KillDebugForm.
                string[] shown = DeviceStandIn.OnUiThread(() => new string[] { box("headerTextBox").Text, box("chatterTextBox").Text, box("sentTextBox").Text });
                // Closed for good, so the device's next window has no handle, like one never opened.
                device.KillDebugForm();
                // The sent box must hold only the last request, the alarm settings one, not the
                // requests before it.
                Assert.StartsWith("GET /request.htm?A ", shown[2]);
                Assert.Contains("AC alarm enabled", shown[0]);
                Assert.Equal("", shown[1]);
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
            // Polls up to 100 times, 100 ms apart (about 10 seconds). On a timeout it returns an
            // empty list, and the later FindIndex then gives -1 and fails the range check.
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
                // Waits for the first line before logging the second, so the second must be
                // appended to an already filled list.
                shown("first " + marker);
                Debug.log("second " + marker);
                var after = shown("second " + marker);
                // The new line comes after those already shown.
                int first = after.FindIndex(item => item.EndsWith("first " + marker));
                // Passes only if both lines are shown and the first comes before the second. A
                // missing second line makes the upper bound -2, so the check fails.
                Assert.InRange(first, 0, after.FindIndex(item => item.EndsWith("second " + marker)) - 1);
            }
            finally
            {
                // Closes the window on its own thread so later tests start with no diagnostics
                // window.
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
                // The file line must carry the logging method's name before the message, so
                // Debug.log records its caller.
                Assert.Contains(nameof(LoggedLineReachesTheDiagnosticsFile) + ": " + marker, text);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
