using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TView.Tests
{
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

        /// <summary>
        /// Closing the main window ends the program, so the test window is hidden and unhooked
        /// from the singletons instead: left hooked, it would answer other tests' devices.
        /// </summary>
        private static void Detach(PlotWindow window)
        {
            object[] sources = { DeviceDatabase.Instance, TViewDownloadActionList.Instance, Temperature.Instance, UserInfo.Instance, DeviceStatusWindow.Instance };
            foreach (object source in sources)
                foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) && field.GetValue(source) != null)
                    {
                        Delegate handlers = (Delegate)field.GetValue(source);
                        foreach (Delegate handler in handlers.GetInvocationList())
                            if (handler.Target == window)
                                handlers = Delegate.Remove(handlers, handler);
                        field.SetValue(source, handlers);
                    }
            DeviceStandIn.OnUiThread(() => { window.Hide(); return 0; });
        }

        [Fact]
        public void RemovingPlotsRemovesExactlyTheChosenCurves()
        {
            int device = DeviceStandIn.Link("127.0.0.1");
            PlotWindow window = DeviceStandIn.OnUiThread(() => { PlotWindow w = new PlotWindow(new string[0]); w.Show(); return w; });
            try
            {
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
            finally
            {
                Detach(window);
            }
        }
    }
}
