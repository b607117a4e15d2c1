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

        [Fact]
        public void RemovingPlotsRemovesExactlyTheChosenCurves()
        {
            int device = DeviceStandIn.Link("127.0.0.1");
            PlotWindow window = DeviceStandIn.OnUiThread(() => { PlotWindow w = new PlotWindow(new string[0]); w.Show(); return w; });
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
