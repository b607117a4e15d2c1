using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using Xunit;

namespace TView.Tests
{
    /// <summary>
    /// A chart with the curves of two stand-in devices, on 127.0.0.1 and 127.0.0.2.
    /// </summary>
    public class TwoDeviceChart : IDisposable
    {
        private DeviceStandIn first = new DeviceStandIn("127.0.0.1", 123456);
        private DeviceStandIn second = new DeviceStandIn("127.0.0.2", 654321);
        public ChartData Chart = DeviceStandIn.NewChart("Two loggers");

        public TwoDeviceChart()
        {
            DeviceStandIn.Download(DeviceStandIn.Link("127.0.0.1"), Chart);
            DeviceStandIn.Download(DeviceStandIn.Link("127.0.0.2"), Chart);
        }

        public void Dispose()
        {
            first.Dispose();
            second.Dispose();
        }
    }

    public class ChartFileTests : IClassFixture<TwoDeviceChart>, IDisposable
    {
        private ChartData chart;
        private string file = Path.GetTempFileName();

        public ChartFileTests(TwoDeviceChart fixture)
        {
            chart = fixture.Chart;
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void SignedChartReadsBackWithItsCurvesAndSignature()
        {
            Assert.Equal(8, chart.CurveCount);
            txv.write(chart, file, "alice", "secret");
            ChartData back = DeviceStandIn.NewChart("Chart 1");
            Assert.Empty(txv.read(back, file, "alice", "secret"));
            Assert.True(back.IsFileSigned);
            Assert.True(back.IsSignatureValid);
            Assert.Equal("Two loggers", back.Title);
            Assert.Equal(chart.CurveCount, back.CurveCount);
            for (int i = 0; i < chart.CurveCount; i++)
            {
                Assert.Equal(chart.Curves[i].DeviceDataID, back.Curves[i].DeviceDataID);
                Assert.Equal(chart.Curves[i].NumPoints, back.Curves[i].NumPoints);
                Assert.Equal(chart.Curves[i].Labels.Count, back.Curves[i].Labels.Count);
            }
            Assert.Contains(back.Curves, c => c.Labels.Count > 0);
        }

        [Fact]
        public void WrongPasswordWarnsAndStillLoads()
        {
            txv.write(chart, file, "alice", "secret");
            ChartData back = DeviceStandIn.NewChart("Chart 1");
            var status = txv.read(back, file, "alice", "guess");
            Assert.Contains("Signature mismatch.  Data integrity not verified!", status);
            Assert.False(back.IsSignatureValid);
            Assert.Equal(chart.CurveCount, back.CurveCount);
        }

        [Fact]
        public void EmptyTitleReadsBackEmpty()
        {
            ChartData empty = DeviceStandIn.NewChart("");
            empty.AddCurve(chart.Curves[0]);
            txv.write(empty, file);
            ChartData back = DeviceStandIn.NewChart("Chart 1");
            txv.read(back, file, "", "");
            Assert.Equal(1, back.CurveCount);
            Assert.Equal("", back.Title);
        }

        [Fact]
        public void XlsHasASheetPerDevicePortAndCurveSet()
        {
            xls.write(chart, file);
            using (FileStream fs = File.OpenRead(file))
            {
                HSSFWorkbook book = new HSSFWorkbook(fs);
                Assert.Equal(4, book.NumberOfSheets);
                var sheet = book.GetSheetAt(0);
                var numbers = Enumerable.Range(0, sheet.LastRowNum + 1).Select(r => sheet.GetRow(r)).Where(r => r != null)
                    .SelectMany(r => r.Cells).Where(c => c.CellType == NPOI.SS.UserModel.CellType.Numeric).Select(c => c.NumericCellValue).ToList();
                Assert.Contains(numbers, v => v > 18 && v < 24);
            }
        }

        [Fact]
        public void XlsTakesAlarmMarksAfterTheLastSampleOfALaterChannel()
        {
            txv.write(chart, file);
            ChartData copy = DeviceStandIn.NewChart("Copy");
            txv.read(copy, file, "", "");
            Curve second = copy.Curves.First(c => c.Channel == 1);
            second.AddDownloadItems(second.End, new List<TViewItem> { new TViewAlarmStart(second.End, 1), new TViewAlarmEnd(second.End, 1) });
            xls.write(copy, file);
        }
    }
}
