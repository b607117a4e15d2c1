/*
 * Finds an updater executable by searching a list of directories, checks that exactly one device
 * answers the HID search, then starts the executable with the firmware file as a quoted argument
 * and guards it with a ten-minute timer. Every outcome is reported by queuing a Message on
 * MessageQueue rather than by showing a dialog here, and every outcome raises Exited. The process
 * field is shared by the exit handler, the timer handler and Kill. Each of them claims it with
 * Interlocked.Exchange, so a process that was killed is not reported again as a normal exit.
 * Standard-error lines from the updater are gathered into firmware_update_message and used as the
 * failure text.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Timers;
using System.Windows.Forms;

namespace TView
{
    public class FirmwareUpdater
    {
        /// <summary>
        /// Holds all standard-error lines of the current run joined together, or null if there were
        /// none. It is reset before each start.
        /// </summary>
        private string firmware_update_message;
        private string filename;
        private string executable;
        private string[] directories;
        /// <summary>
        /// Watchdog created per run; stop_timer sets it back to null.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// The running updater. Whichever handler first swaps it to null owns reporting the end of
        /// the run.
        /// </summary>
        private System.Diagnostics.Process process;

        /// <summary>
        /// Raised at the end of every run, including runs that fail before any process starts. It
        /// may run on the caller's thread, on the timer's thread or on the thread that raises the
        /// process's Exited event.
        /// </summary>
        public delegate void ExitedDelegate(FirmwareUpdater sender);
        public event ExitedDelegate Exited;

        public FirmwareUpdater(string filename, string executable, string[] directories)
        {
            this.filename = filename;
            this.executable = executable;
            this.directories = directories;
            this.timer = null;
            this.process = null;
            this.Exited = null;
        }
        public void Run()
        {
            string foundExec = null;
            // The first directory that contains the file wins. If directories {"A","B"} both hold
            // it, A's copy is run.
            for (int i = 0; i < directories.Length; i++)
            {
                string test = Path.Combine(directories[i], executable);
                if (File.Exists(test))
                {
                    Debug.log("Found " + test);
                    foundExec = test;
                    break;
                }
                else
                {
                    Debug.log("Didn't find " + test);
                }
            }
            if (foundExec == null)
            {
                Debug.log("Unable to locate TV2FirmwareUpdate.exe");
                // Copied to a queue so it can be displayed properly on the main thread
                MessageQueue.AddMessage(new Message(null, "Unable to locate TV2FirmwareUpdate.", "Error opening TV2FirmwareUpdate", MessageBoxButtons.OK, MessageBoxIcon.Error));
                // Exited is raised even though nothing was started, so listeners can handle every
                // outcome in one place.
                if (Exited != null)
                    Exited(this);
                return;
            }

            // Query how many devices are connected in programming mode.  The programming PID is hardcoded.
            int device_count;
            try
            {
                // The update only proceeds when the count is exactly 1. For example, 3 devices
                // produce a message asking the user to disconnect 2.
                device_count = HIDWrapper.HIDSearch.FindDevice(0x04d8, 60);
                if (device_count > 1)
                {
                    MessageQueue.AddMessage(new Message(null, "There are " + device_count.ToString() + " devices connected in programming mode." + Environment.NewLine + "Disconnect " + (device_count - 1).ToString() + " devices and try again.",
                        "More than 1 device connected for programming.", MessageBoxButtons.OK, MessageBoxIcon.Error));
                    if (Exited != null)
                        Exited(this);
                    return;
                }
                if (device_count == 0)
                {
                    MessageQueue.AddMessage(new Message(null, "There are no devices connected in programming mode." + Environment.NewLine + "Please try again.",
                        "No device connected for programming.", MessageBoxButtons.OK, MessageBoxIcon.Error));
                    if (Exited != null)
                        Exited(this);
                    return;
                }
            }
            catch (Exception)
            {
                // Any exception from the search is reported as no device being plugged in.
                MessageQueue.AddMessage(new Message(null, "Unable to locate TV2 device.  Plug the TV device into the USB port and try again.", "Device not connected.", MessageBoxButtons.OK, MessageBoxIcon.Error));
                if (Exited != null)
                    Exited(this);
                return;
            }

            // initialize the process  
            process = null;

            String args;
            try
            {
                // The path is wrapped in quotes so a filename containing spaces reaches the
                // updater as a single argument.
                args = "\"" + filename + "\"";

                // initialize the process
                process = new Process();
                // Without this the process's Exited event is not raised and process_Exited would
                // never run.
                process.EnableRaisingEvents = true;

                // initialize the process info structure
                process.StartInfo.FileName = foundExec;
                process.StartInfo.Arguments = args;
                // Must be false for RedirectStandardError to be allowed.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
                // Cleared before Start so that text from an earlier run cannot appear in this
                // run's failure message.
                firmware_update_message = null;

                // set the exit code handler
                process.Exited += process_Exited;

                // start the process
                process.Start();
                // Starts asynchronous reading of stderr. Each line is delivered to
                // process_ErrorDataReceived.
                process.BeginErrorReadLine();

                // start the timer
                timer = new System.Timers.Timer(10 * 60 * 1000);      // 10 minute timeout
                timer.Elapsed += timer_Elapsed;
                timer.Enabled = true;
            }
            catch (Exception ex)
            {
                Debug.status("Firmware update failed.");
                // Exception details go only to the log. The user sees a short message that points
                // to the logs.
                Debug.log("Exception while opening TV2FirmwareUpdate: " + ex.Message + Environment.NewLine + ex.StackTrace);
                // Copied to a queue so it can be displayed properly on the main thread
                MessageQueue.AddMessage(new Message(null, "Unable to open TV2FirmwareUpdate.  Check the TView logs for information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
                if (Exited != null)
                    Exited(this);
                return;
            }
        }

        /// <summary>
        /// Stops and unhooks the timer. Any exception is logged instead of thrown, and the field is
        /// cleared either way.
        /// </summary>
        private void stop_timer()
        {
            try
            {
                timer.Stop();
                timer.Elapsed -= timer_Elapsed;
            }
            catch (Exception ex)
            {
                Debug.log("Error occurred while killing the timer: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
            timer = null;
        }
        /// <summary>
        /// Claims the process before killing it. Because the field is already null, the
        /// process_Exited call that follows the kill returns early, and the caller (timeout or
        /// Kill) does the reporting. If the exit handler claimed it first, p is null and the
        /// resulting exception is only logged.
        /// </summary>
        private void kill_process()
        {
            System.Diagnostics.Process p = System.Threading.Interlocked.Exchange(ref process, null);
            try
            {
                p.Kill();
            }
            catch (Exception ex)
            {
                Debug.log("Error occurred while killing the process: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
            process = null;
        }
        void process_Exited(object sender, EventArgs e)
        {
            // the process was already killed and reported
            System.Diagnostics.Process p = System.Threading.Interlocked.Exchange(ref process, null);
            if (p == null)
                return;

            stop_timer();

            // Example: exit code 1 with nothing written to stderr produces "Firmware update
            // failed!  Unknown firmware update failure."
            if (p.ExitCode != 0)
            {
                // process exited with failure
                Debug.status("Firmware update failed.");
                string message;
                if (firmware_update_message == null)
                {
                    message = "Unknown firmware update failure.";
                }
                else
                {
                    message = firmware_update_message;
                }
                Debug.log(message);
                // Copied to a queue so it can be displayed properly on the main thread
                MessageQueue.AddMessage(new Message(null, "Firmware update failed!  " + message, "Firmware Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
            }
            else
            {
                // process exited normally
                Debug.status("Firmware update complete.");

                string timeString;
                try
                {
                    // Formats only the minutes and seconds fields of the duration. 83 s gives
                    // "01:23", and 1 h 2 min 5 s gives "02:05".
                    timeString = "  Update took " + ((p.ExitTime - p.StartTime).ToString("mm\\:ss"));
                }
                catch (Exception ex)
                {
                    // If reading the times or formatting them fails, the success message is still
                    // sent, just without a duration.
                    Debug.log("Error formatting time string: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    timeString = "";
                }
                // Copied to a queue so it can be displayed properly on the main thread
                MessageQueue.AddMessage(new Message(null, "Firmware update successfully completed." + timeString, "Firmware Update Success", MessageBoxButtons.OK, MessageBoxIcon.Information));
            }

            // free the process
            process = null;

            if (Exited != null)
                Exited(this);
        }

        /// <summary>
        /// Runs once the 600000 ms pass. It stops the watchdog first, then claims and kills the
        /// process, so the exit event caused by the kill is ignored and only the timeout is
        /// reported.
        /// </summary>
        private void timer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            stop_timer();
            kill_process();

            Debug.status("Firmware update timed out.  Forcibly exited.");
            // Copied to a queue so it can be displayed properly on the main thread
            MessageQueue.AddMessage(new Message(null, "Firmware update failed (timeout).  Check the TView logs for information.", "Error Updating Firmware", MessageBoxButtons.OK, MessageBoxIcon.Error));
            if (Exited != null)
                Exited(this);
        }

        /// <summary>
        /// Lines are appended with no separator, so "A" then "B" becomes "AB". A null Data at end
        /// of stream leaves the text unchanged.
        /// </summary>
        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // save the error string
            if (firmware_update_message == null)
                firmware_update_message = e.Data;
            else
                firmware_update_message += e.Data;
        }

        /// <summary>
        /// User cancellation. It follows the same steps as the timeout but queues a different
        /// message.
        /// </summary>
        public void Kill()
        {
            stop_timer();
            kill_process();

            Debug.status("Firmware update canceled.");
            // Copied to a queue so it can be displayed properly on the main thread
            MessageQueue.AddMessage(new Message(null, "Firmware update canceled by the user.  This may have damaged the device!", "Firmware Update Canceled", MessageBoxButtons.OK, MessageBoxIcon.Error));
            if (Exited != null)
                Exited(this);
        }
    }
}
