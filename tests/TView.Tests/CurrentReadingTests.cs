/*
 * Exercises live readings and the Device Status list against the loopback device that the
 * DeviceStandIn fixture starts for the class. Objects the program makes on its main thread are
 * made through DeviceStandIn.OnUiThread. Each test waits on a ManualResetEvent, a bounded poll or
 * a timed Task rather than a fixed delay, so a stalled thread fails the test instead of hanging
 * it. The status tests reach private handlers, fields and a nested type by reflection, so renaming
 * them in DeviceStatusWindow or StatusFusion breaks these tests only at run time.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TView.Tests
{
    public class CurrentReadingTests : IClassFixture<DeviceStandIn>
    {
        [Fact]
        public void ReadingThreadDeliversCurrentValuesAndAlarmsToItsChart()
        {
            int device = DeviceStandIn.Link("127.0.0.1");
            ManualResetEvent updated = new ManualResetEvent(false);
            // Made on the UI thread, as the Current Reading window does.
            CurrentReadingThread thread = DeviceStandIn.OnUiThread(() => new CurrentReadingThread(device, DeviceStandIn.NewChart("Lab")));
            // An update counts only when Current exists and holds at least one port, so an event
            // raised before any reading arrives does not release the wait.
            thread.CurrentUpdateEvent += sender => { if (sender.Current != null && sender.Current.NumPorts() > 0) updated.Set(); };
            PortCollection ports = new PortCollection();
            ports.Add(new PortConfigurationElement(0));
            ports.Add(new PortConfigurationElement(1));
            thread.SetupPorts(ports);
            try
            {
                Assert.True(updated.WaitOne(30000));
                Assert.Equal(AlarmLimit.NEITHER, thread.Current.GetValue(0, 0).Alarm);
                Assert.Equal(AlarmLimit.HIGH, thread.Current.GetValue(1, 0).Alarm);
                Assert.InRange(thread.Current.GetValue(1, 0).Value, 30.0, 36.0);
                // Curves can reach the chart after the update event, so the count is polled up to
                // 100 times at 100 ms, about 10 s, before it is checked.
                for (int i = 0; i < 100 && thread.Chart.CurveCount < 4; i++)
                    Thread.Sleep(100);
                Assert.Equal(4, thread.Chart.CurveCount);
            }
            finally
            {
                // Runs even when an assertion fails, so the reading thread does not keep polling
                // the shared device during later tests.
                thread.AbortDownloading();
            }
        }

        [Fact]
        public void ScheduledDeviceAlarmReachesTheDeviceStatusList()
        {
            int device = DeviceStandIn.Link("127.0.0.1");
            ManualResetEvent alarm = new ManualResetEvent(false);
            string text = null;
            DeviceStatusWindow.StatusItemAddedDelegate added = (window, item) =>
            {
                if (item.EventString().Contains("High alarm on sensor 2")) { text = item.EventString(); alarm.Set(); }
            };
            // The status window is a shared singleton, so the handler is removed in the finally
            // block to keep it from firing in other tests.
            DeviceStatusWindow.Instance.StatusItemAdded += added;
            DownloadSchedule schedule = new DownloadSchedule();
            schedule.DeviceDataID = device;
            // A fresh file name for each run keeps the schedule from continuing a file left by an
            // earlier run.
            schedule.FilenameBase = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tview-status-" + Guid.NewGuid().ToString("N") + ".txv");
            schedule.NewFileFrequency = DownloadSchedule.NewFileFrequencyEnum.DAILY;
            schedule.Ports.Add(new PortConfigurationElement(1));
            // The returned id is what the finally block removes, which stops the schedule once the
            // alarm is seen.
            int id = DeviceStandIn.OnUiThread(() => DownloadDatabase.Instance.Add(schedule));
            try
            {
                Assert.True(alarm.WaitOne(60000));
                Assert.Contains("High alarm on sensor 2", text);
            }
            finally
            {
                DeviceStatusWindow.Instance.StatusItemAdded -= added;
                DownloadDatabase.Instance.Remove(id);
            }
        }

        [Fact]
        public void LowBatteryIsNewAndARowMarkedReviewedUnderANewOnlyFilterCanBeDeleted()
        {
            // A list of its own, fed on the UI thread as a device's StatusFusion feeds the shared one.
            BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            // A window made through the non-public constructor has a list of its own, so the
            // shared Instance's rows are left untouched.
            DeviceStatusWindow window = DeviceStandIn.OnUiThread(() => (DeviceStatusWindow)Activator.CreateInstance(typeof(DeviceStatusWindow), true));
            StatusFusion.CommonEvent battery = (StatusFusion.CommonEvent)Activator.CreateInstance(typeof(StatusFusion).GetNestedType("BatteryLow", BindingFlags.NonPublic));
            battery.StartKnown = true;
            Func<System.Collections.IList> rows = () => (System.Collections.IList)typeof(DeviceStatusWindow).GetField("events", hidden).GetValue(window);
            // Reads a public field of the first row; it throws on an empty list, so it is used
            // only while the row exists.
            Func<string, object> row = field => rows()[0].GetType().GetField(field).GetValue(rows()[0]);
            Action<string> choose = name => DeviceStandIn.OnUiThread(() =>
            {
                // A left click selects the row, then the context menu's entry is chosen.
                typeof(DeviceStatusWindow).GetMethod("label_MouseClick", hidden).Invoke(window, new object[] { row("Label"), new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                return typeof(DeviceStatusWindow).GetMethod(name, hidden).Invoke(window, new object[] { null, EventArgs.Empty });
            });

            // Returns 0 only because OnUiThread needs a result.
            DeviceStandIn.OnUiThread(() => { window.AddBatteryLow(new StatusFusion(0, null, null), battery); window.SetFilter(DeviceStatusWindow.Filter.NEW_LOW_BATTERIES); return 0; });
            Assert.Equal(DeviceStatusWindow.StatusAllEnum.LOW_BATTERY, window.StatusAll);
            Assert.Same(battery, row("Event"));

            choose("reviewed_Click");
            Assert.Equal(DeviceStatusWindow.StatusAllEnum.OK, window.StatusAll);
            // The reviewed row stays listed under "New Low Batteries" until the next redraw.
            Assert.True(System.Threading.Tasks.Task.Run(() => choose("delete_Click")).Wait(10000));
            Assert.Empty(rows());
        }

        [Fact]
        public void DeviceStatusWindowHidesAndShowsAgainInTheSameWindow()
        {
            // Under Mono it runs on the main thread's loop: a loop of its own took the X events
            // that the main window's scrolling text boxes waited for.
            Assert.False(DeviceStandIn.OnUiThread(() => DeviceStatusWindow.Instance.InvokeRequired));
            DeviceStatusWindow window = DeviceStatusWindow.Instance;
            // The handle is read on the window's own thread through Invoke.
            Func<IntPtr> handle = () => (IntPtr)window.Invoke(new Func<IntPtr>(() => window.Handle));
            IntPtr first = handle();
            // The Status button shows it, Close hides it; each is queued on the window's thread.
            window.Visible = true;
            // An unchanged handle after showing and hiding means the window was not destroyed and
            // recreated.
            Assert.Equal(first, handle());
            Assert.True(window.Visible);
            window.Visible = false;
            Assert.Equal(first, handle());
            Assert.False(window.Visible);
        }
    }
}
