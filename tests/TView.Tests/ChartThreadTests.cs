using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TView.Tests
{
    /// <summary>
    /// A chart shown in a window belongs to the window's thread, while downloads and schedules work
    /// on it from their own threads; neither may wait for the other while holding what it needs.
    /// </summary>
    public class ChartThreadTests : IClassFixture<DeviceStandIn>, IDisposable
    {
        private string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(file);
        }

        private static Panel Show(ChartData chart)
        {
            Panel panel = new Panel();
            chart.AddToControlCollection(panel.Controls);
            panel.CreateControl();
            return panel;
        }

        private static ChartData ShownChart()
        {
            ChartData chart = DeviceStandIn.NewChart("Shown");
            Show(chart);
            return chart;
        }

        [Fact]
        public void ScheduleSavesItsChartWhileTheWindowThreadWaitsForTheSave()
        {
            ChartData chart = DeviceStandIn.OnUiThread(ShownChart);
            ManualResetEvent waiting = new ManualResetEvent(false);
            ManualResetEvent release = new ManualResetEvent(false);
            // As Exit does while it stops the schedule: the window's thread waits for the file lock.
            new Thread(() => DeviceStandIn.OnUiThread(() => { waiting.Set(); return release.WaitOne(20000); })).Start();
            waiting.WaitOne();
            Thread save = new Thread(() => txv.write(chart, file, "alice", "secret"));
            save.Start();
            bool saved = save.Join(10000);
            release.Set();
            Assert.True(saved);
            Assert.True(new FileInfo(file).Length > 100);
        }

        [Fact]
        public void ExitLetsTheScheduleFinishDrawingTheSamplesUnderWay()
        {
            int device = DeviceStandIn.Link("127.0.0.1");
            DeviceStandIn.SkipUserPrompt();
            DownloadSchedule schedule = new DownloadSchedule();
            schedule.DeviceDataID = device;
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tview-exit-" + Guid.NewGuid().ToString("N"))).FullName;
            schedule.FilenameBase = Path.Combine(folder, "Lab.txv");
            schedule.NewFileFrequency = DownloadSchedule.NewFileFrequencyEnum.DAILY;
            schedule.Ports.Add(new PortConfigurationElement(0));
            // A Device Status detail window shows the schedule's chart on the main thread.
            ChartData chart = DeviceStandIn.OnUiThread(() => DeviceStandIn.NewChart("Lab"));
            Control graph = DeviceStandIn.OnUiThread(() => Show(chart).Controls[0]);
            CurrentReadingThread thread = DeviceStandIn.OnUiThread(() => new CurrentReadingThread(device, chart));
            bool stopping = false;
            ManualResetEvent stopped = new ManualResetEvent(false);
            // File > Exit once the first of the samples are drawn: the main thread stops the schedule.
            graph.Invalidated += (sender, e) =>
            {
                if (!stopping && chart.Curves.Exists(c => c.NumPoints > 0))
                {
                    stopping = true;
                    graph.BeginInvoke(new MethodInvoker(() => { thread.AbortDownloading(); stopped.Set(); }));
                }
            };
            thread.SetupSchedule(schedule);
            Assert.True(stopped.WaitOne(60000));
            // A chart left half drawn would be saved so, and the next start could not go on from its file.
            Assert.Equal(2, chart.CurveCount);
            Assert.All(chart.Curves, c => Assert.True(c.NumPoints > 0));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ChartIsSavedWhileADownloadAddsALineToIt()
        {
            ChartData chart = DeviceStandIn.OnUiThread(ShownChart);
            CurveSegment segment = new CurveSegment(false);
            ManualResetEvent adding = new ManualResetEvent(false);
            Thread download = new Thread(() => { adding.Set(); segment.AddToGraph(chart, System.Drawing.Color.Red, "T", false, 0); });
            // As File > Save Chart counts each segment's points while the download adds its line.
            bool counted = DeviceStandIn.OnUiThread(() =>
            {
                download.Start();
                adding.WaitOne();
                Thread.Sleep(500);
                bool free = segment.NewPointsMutex.WaitOne(5000);
                if (free)
                    segment.NewPointsMutex.ReleaseMutex();
                return free;
            });
            Assert.True(counted);
            Assert.True(download.Join(10000));
            Assert.NotNull(segment.Line);
        }
    }
}
