/*
 * Tests download schedules: that an added and then modified schedule is stored with its device,
 * file name, frequency and ports, and that a running schedule writes chart files. NewSchedule
 * builds a daily schedule for ports 0 and 1 of a linked device. Schedules are added on the UI
 * thread, and each test removes its schedule in finally so none stays in the shared database.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace TView.Tests
{
    public class ScheduleTests : IClassFixture<DeviceStandIn>
    {
        private static DownloadSchedule NewSchedule(int device_data_id, string file)
        {
            DownloadSchedule schedule = new DownloadSchedule();
            schedule.DeviceDataID = device_data_id;
            schedule.FilenameBase = file;
            schedule.NewFileFrequency = DownloadSchedule.NewFileFrequencyEnum.DAILY;
            schedule.Ports.Add(new PortConfigurationElement(0));
            schedule.Ports.Add(new PortConfigurationElement(1));
            return schedule;
        }

        [Fact]
        public void ScheduleIsStoredWithItsDeviceFileFrequencyAndPorts()
        {
            int device = DeviceStandIn.Link("127.0.0.1");
            // Add returns the new schedule's ID, which Modify and Remove use to find it.
            int id = DeviceStandIn.OnUiThread(() => DownloadDatabase.Instance.Add(NewSchedule(device, "/nonexistent/stored.txv")));
            try
            {
                DownloadSchedule edited = NewSchedule(device, "/nonexistent/edited.txv");
                edited.ID = id;
                edited.NewFileFrequency = DownloadSchedule.NewFileFrequencyEnum.ANNUALLY;
                // Modify finds the stored schedule by the copied ID and replaces its file name and
                // frequency.
                DownloadDatabase.Instance.Modify(edited);

                DownloadScheduleElementCollection stored = StoreTests.ReadStore<DownloadDatabaseConfigurationSection>("_ddb", "DownloadDatabase").DownloadDatabaseElement;
                DownloadSchedule found = null;
                // Scans every stored schedule; if the ID appeared twice, the last match would win.
                for (int i = 0; i < stored.Count; i++)
                    if (stored[i].ID == id)
                        found = stored[i];
                Assert.NotNull(found);
                Assert.Equal(device, found.DeviceDataID);
                Assert.Equal("/nonexistent/edited.txv", found.FilenameBase);
                Assert.Equal(DownloadSchedule.NewFileFrequencyEnum.ANNUALLY, found.NewFileFrequency);
                Assert.Equal(2, found.Ports.Count);
                // Ports keep the order they were added in, so index 1 holds port 1.
                Assert.Equal(1, found.Ports[1].Port);
                Assert.Equal("/nonexistent/edited.txv", DownloadDatabase.Instance.Get(id).FilenameBase);
            }
            finally
            {
                DownloadDatabase.Instance.Remove(id);
            }
        }

        [Fact]
        public void ScheduledDownloadWritesAChartFile()
        {
            // A unique folder so files from other runs are not counted.
            string folder = Path.Combine(Path.GetTempPath(), "tview-schedule-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            int device = DeviceStandIn.Link("127.0.0.1");
            DeviceStandIn.SkipUserPrompt();
            // Schedules are made on the program's UI thread, which draws their charts.
            int id = DeviceStandIn.OnUiThread(() => DownloadDatabase.Instance.Add(NewSchedule(device, Path.Combine(folder, "Lab.txv"))));
            try
            {
                // Shortly after midnight the stored samples are split between two daily files,
                // the second saved a minute after the first; a file still being written is read again.
                int points = 0;
                // Polls up to 240 times, 500 ms apart (two minutes), until the files hold 120
                // points.
                for (int i = 0; i < 240 && points < 120; i++)
                {
                    Thread.Sleep(500);
                    // Reset on each pass because every file is read again in full.
                    points = 0;
                    foreach (string file in Directory.GetFiles(folder, "*.txv"))
                    {
                        ChartData chart = DeviceStandIn.NewChart("Chart 1");
                        // A file that cannot be read yet is skipped on this pass and tried again
                        // on the next.
                        try { txv.read(chart, file, "", ""); } catch (Exception) { continue; }
                        Assert.Equal(4, chart.CurveCount);
                        Assert.All(chart.Curves, c => Assert.Equal(device, c.DeviceDataID));
                        // Counts only the first curve of each file, summed across files, so a
                        // split over two daily files still adds up.
                        points += chart.Curves[0].NumPoints;
                    }
                }
                Assert.True(points >= 120);
            }
            finally
            {
                DownloadDatabase.Instance.Remove(id);
                // Deletes the folder and everything the schedule wrote into it.
                Directory.Delete(folder, true);
            }
        }
    }
}
