/*
 * Runs FirmwareUpdater against a small hex file and checks the message it reports when it cannot
 * finish. MessageQueue.SetReceiver captures messages into a list, and Run waits for the Exited
 * event and returns the last one. xUnit makes a new instance for each test, so each test gets its
 * own temp file, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace TView.Tests
{
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// Locked because messages may arrive on a thread other than the test's.
        /// </summary>
        private List<Message> messages = new List<Message>();
        private string hex = Path.GetTempFileName();

        public FirmwareTests()
        {
            File.WriteAllText(hex, ":040000800001E24059\n:00000001FF\n");
            // A static receiver, so each new instance replaces the one set before.
            MessageQueue.SetReceiver(message => { lock (messages) messages.Add(message); });
        }

        public void Dispose()
        {
            File.Delete(hex);
        }

        private Message Run(string[] directories)
        {
            ManualResetEvent exited = new ManualResetEvent(false);
            FirmwareUpdater updater = new FirmwareUpdater(hex, "TV2FirmwareUpdate.exe", directories);
            updater.Exited += sender => exited.Set();
            updater.Run();
            Assert.True(exited.WaitOne(10000));
            lock (messages)
                return messages[messages.Count - 1];
        }

        [Fact]
        public void MissingUpdaterIsReported()
        {
            // The temp folder holds no updater, so it cannot be found.
            Message message = Run(new string[] { Path.GetTempPath() });
            Assert.Equal("Unable to locate TV2FirmwareUpdate.", message.Text);
            Assert.Equal("Error opening TV2FirmwareUpdate", message.Caption);
        }

        [Fact]
        public void NoDeviceInProgrammingModeIsReported()
        {
            // The stubs folder holds an updater, so the run gets past the search and reports that
            // no device is in programming mode.
            Message message = Run(new string[] { Path.GetTempPath(), Path.Combine(DeviceStandIn.RepoRoot, "stubs") });
            Assert.StartsWith("There are no devices connected in programming mode.", message.Text);
            Assert.Equal("No device connected for programming.", message.Caption);
        }
    }
}
