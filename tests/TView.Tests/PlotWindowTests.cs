using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("TView.Tests.PlotWindowLast", "TView.Tests")]

namespace TView.Tests
{
    /// <summary>
    /// Runs the main window's tests after all others: closing the window ends the program, so it
    /// stays open and would answer the devices that later tests link.
    /// </summary>
    public class PlotWindowLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            List<ITestCollection> ordered = new List<ITestCollection>(collections);
            ordered.Sort((a, b) => a.DisplayName.Contains("PlotWindow").CompareTo(b.DisplayName.Contains("PlotWindow")));
            return ordered;
        }
    }

    /// <summary>
    /// The main window's chart jobs, through its own menu handlers on its UI thread.
    /// </summary>
    public class PlotWindowTests : IClassFixture<DeviceStandIn>
    {
        private static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        private static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static PlotWindow _window;

        /// <summary>
        /// One main window for the class, made and shown on the UI thread.
        /// </summary>
        private static PlotWindow Window
        {
            get
            {
                if (_window == null)
                    _window = DeviceStandIn.OnUiThread(() => { PlotWindow w = new PlotWindow(new string[0]); w.Show(); return w; });
                return _window;
            }
        }

        [Fact]
        public void CustomRangeAcrossMidnightKeepsItsStartAndEnd()
        {
            PlotWindow window = Window;
            DateTime first = new DateTime(2026, 12, 13, 23, 47, 0), last = new DateTime(2026, 12, 14, 1, 52, 0);
            DateTime start = first, end = new DateTime(2026, 12, 14, 0, 51, 0);
            string[] pickers = { "start_date_picker", "start_time_picker", "end_date_picker", "end_time_picker" };
            DateTime[] picked = DeviceStandIn.OnUiThread(() =>
            {
                ((RadioButton)Field(window, "customRadioButton")).Checked = true;
                DateTime[] values = { start, start, end, end };
                for (int i = 0; i < 4; i++)
                    ((DateTimePicker)Field(window, pickers[i])).Value = values[i];
                // The device's samples run from 23:47 to 01:52; the user's picks lie inside.
                window.GetType().GetMethod("UpdateDateTimePickers", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(DateTime), typeof(DateTime) }, null).Invoke(window, new object[] { first, last });
                DateTime[] result = new DateTime[4];
                for (int i = 0; i < 4; i++)
                    result[i] = ((DateTimePicker)Field(window, pickers[i])).Value;
                return result;
            });
            Assert.Equal(start, picked[0].Date + picked[1].TimeOfDay);
            Assert.Equal(end, picked[2].Date + picked[3].TimeOfDay);
        }

        [Fact]
        public void WindowAnswersWhenAnUnnamedDeviceIsRemovedWhileItReadsTheDevices()
        {
            PlotWindow window = Window;
            using (new DeviceStandIn.Second())
            {
                DeviceData data = DeviceDatabase.Instance.Get(DeviceStandIn.Link("127.0.0.3"));
                // While the removal holds the database's lock, the window starts reading the links
                // and the devices, as refilling its device list does.
                DeviceDatabase.DeviceRemovedEventHandler removing = (sender, id) =>
                {
                    window.BeginInvoke(new MethodInvoker(() => { DeviceLinkDatabase.Instance.Get(id); DeviceDatabase.Instance.Get(id); }));
                    System.Threading.Thread.Sleep(500);
                };
                DeviceDatabase.Instance.DeviceRemoving += removing;
                try
                {
                    // As the scan does when the device's address leaves the scan list.
                    Assert.True(System.Threading.Tasks.Task.Run(() => DeviceLinkDatabase.Instance.Remove(data)).Wait(10000));
                }
                finally
                {
                    DeviceDatabase.Instance.DeviceRemoving -= removing;
                }
                Assert.True(DeviceStandIn.OnUiThread(() => DeviceDatabase.Instance.Get(data.ID) == null));
            }
        }

        [Fact]
        public void RemovingPlotsRemovesExactlyTheChosenCurves()
        {
            int device = DeviceStandIn.Link("127.0.0.1");
            PlotWindow window = Window;
            ChartData chart = DeviceStandIn.OnUiThread(() => (ChartData)window.GetType().GetProperty("SelectedChart", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window, null));
            DeviceStandIn.Download(device, chart);
            List<string> before = chart.GetCompleteCurveNames();
            Assert.Equal(4, before.Count);

            // Chart right-click ▸ Remove a Plot from Graph, pick the second and fourth, Remove.
            DeviceStandIn.OnUiThread(() =>
            {
                Call(window, "RemoveCurveFromGraph", null, EventArgs.Empty);
                Form picker = (Form)Field(window, "rcw");
                foreach (Control control in picker.Controls)
                    if (control is ListBox)
                    {
                        ((ListBox)control).SetSelected(1, true);
                        ((ListBox)control).SetSelected(3, true);
                    }
                foreach (Control control in picker.Controls)
                    if (control is Button && control.Text == "Remove")
                        ((Button)control).PerformClick();
                return 0;
            });

            Assert.Equal(new List<string> { before[0], before[2] }, chart.GetCompleteCurveNames());
        }
    }
}
