/*
 * Tests that link a device at a loopback address and read it back through the device database and
 * TViewDownloadAction. LinkedDevice links and returns the device's database ID. Each test passes
 * that ID to a new action, sets flags for what to download and runs it through Run. The tests then
 * check fixed values: the serial number and type, sensor setup, current readings and alarm states,
 * alarm and debug text, and the curves a full download puts on a chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TView.Tests
{
    public class DeviceTests : IClassFixture<DeviceStandIn>
    {
        /// <summary>
        /// Returns the ID that DeviceDatabase.Instance.Get and the TViewDownloadAction constructor
        /// take, so every test reads the same linked device.
        /// </summary>
        private static int LinkedDevice()
        {
            return DeviceStandIn.Link("127.0.0.1");
        }

        /// <summary>
        /// Execute leaves any failure in Exception, so checking it here fails the test at the
        /// download itself instead of at a later null download field.
        /// </summary>
        private static TViewDownloadAction Run(TViewDownloadAction action)
        {
            action.Execute();
            Assert.Null(action.Exception);
            return action;
        }

        [Fact]
        public void LinkOnLoopbackFindsAndRegistersTheStandIn()
        {
            int id = LinkedDevice();
            DeviceData data = DeviceDatabase.Instance.Get(id);
            Assert.Equal("123456", data.SerialNumber);
            Assert.Equal(DeviceType.TV2a, data.Type);
        }

        [Fact]
        public void DeviceAndSensorInfo()
        {
            // Only the downloads whose flags are set are filled, so the test reads only DeviceInfo
            // and SensorInfoList.
            TViewDownloadAction action = Run(new TViewDownloadAction(LinkedDevice(), null) { DownloadDeviceInfo = true, DownloadSensorInfoList = true });
            Assert.Equal(2, action.DeviceInfo.NumPorts);
            Assert.Equal(2, action.SensorInfoList.Count());
            DeviceSensorInfo port1 = action.SensorInfoList[0];
            Assert.Equal(60, port1.StorePeriod);
            Assert.Equal(new DateTime(2023, 3, 4, 10, 0, 0), port1.Calibrated);
            Assert.Equal(DeviceChannelType.DEVICE_CHANNEL_TYPE_TEMPERATURE, port1.Channels[0].ChannelType);
            Assert.Equal(DeviceChannelType.DEVICE_CHANNEL_TYPE_HUMIDITY, port1.Channels[1].ChannelType);
            // A lower bound, not an exact count, so samples stored while the test runs do not
            // break it.
            Assert.True(port1.NumSamples() >= 121);
        }

        [Fact]
        public void CurrentValuesCarryTheAlarmState()
        {
            TViewDownloadAction action = Run(new TViewDownloadAction(LinkedDevice(), null) { DownloadCurrent = true });
            // cool and warm differ only in the first GetValue argument; the first must read inside
            // its range with no alarm, and the second must be at its high limit.
            DeviceCurrentValue cool = action.Current.GetValue(0, 0);
            DeviceCurrentValue warm = action.Current.GetValue(1, 0);
            Assert.InRange(cool.Value, 18.0, 24.0);
            Assert.Equal(AlarmLimit.NEITHER, cool.Alarm);
            Assert.Equal(AlarmLimit.HIGH, warm.Alarm);
            Assert.Equal(DeviceCurrent.BatteryState.GOOD, action.Current.Battery);
        }

        [Fact]
        public void AlarmAndDebugInfo()
        {
            TViewDownloadAction action = Run(new TViewDownloadAction(LinkedDevice(), null) { DownloadAlarmInfo = true, DownloadDebugInfo = true });
            string alarms = action.AlarmInfo.ToString();
            Assert.True(action.AlarmInfo.Known);
            Assert.Contains("AC alarm enabled", alarms);
            // Only a substring check, so "30" passes wherever it appears in the alarm text.
            Assert.Contains("30", alarms);
            Assert.Contains("Uptime", action.DebugInfo.ToString());
        }

        [Fact]
        public void DownloadFillsTheChart()
        {
            ChartData chart = DeviceStandIn.NewChart("Download");
            DeviceStandIn.Download(LinkedDevice(), chart);
            // Two ports with two channels each, as DeviceAndSensorInfo checks, give 2 × 2 = 4
            // curves.
            Assert.Equal(4, chart.CurveCount);
            Curve temperature = chart.Curves.First(c => c.Port == 0 && c.Channel == 0);
            Assert.True(temperature.NumPoints >= 120);
        }
    }
}
