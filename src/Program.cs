/*
 * Starts the application: it hooks unhandled exceptions, sets up the database singletons and a
 * main-thread control, starts the port scan and email alert threads, then runs PlotWindow until it
 * closes. A crash, whether thrown out of Main or reported as unhandled, goes to HandleCrash.
 * HandleCrash logs it, offers to save a diagnostics file, and calls TViewExit.Shutdown so
 * registered shutdown callbacks run.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace TView
{
  static class Program
    {
        /// <summary>
        /// A control of the main thread, made before the device scans start. Device threads make
        /// their windows through it: under Mono, text laid out on two threads at once corrupts the
        /// text renderer's memory.
        /// </summary>
        internal static Control MainThread;

        /// <summary>
        /// Each step has its own try, so a failing log file or an unusable UI does not stop the
        /// later steps. The shutdown is tried last in every case.
        /// </summary>
        private static void HandleCrash(Exception e)
        {
          try
          {
            LogFile.Add("tview_crash", e.Message + System.Environment.NewLine + e.StackTrace +
              System.Environment.NewLine);
          }
          catch
          {
          }

          try
          {
            MessageBox.Show(
              "TView has encountered an error and must close." + System.Environment.NewLine + System.Environment.NewLine +
              "Please select a filename to save information about this crash and email this file to ELVORA." +
              System.Environment.NewLine + System.Environment.NewLine,
              "TView has crashed!", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SaveFileDialog fd = new SaveFileDialog();
            fd.Filter = "Text file (*.txt)|*.txt";
            if (fd.ShowDialog() == DialogResult.OK)
            {
              string filename = fd.FileName;

              try
              {
                // The file is deleted first because every write below appends. If the delete
                // fails, the appends still go ahead.
                File.Delete(filename);
              }
              catch
              {
              }

              try
              {
                // The file gets the exception first, then the diagnostics window text, then each
                // device's debug text in database order.
                File.AppendAllText(filename, "CRASH!" + System.Environment.NewLine + System.Environment.NewLine +
                  e.Message + System.Environment.NewLine + e.StackTrace + System.Environment.NewLine +
                  System.Environment.NewLine);
                TViewDiagnosticsWindow.AppendAllText(filename);
                foreach (DeviceData d in DeviceDatabase.Instance.Devices)
                  d.AppendAllDebugText(filename);
              }
              catch (Exception ee)
              {
                // A failed save is shown to the user and logged, and the crash handling then goes
                // on to shutdown.
                string title = "Save of diagnostics file " + filename + " failed!";
                string text = ee.Message;
                MessageBox.Show(text, title, MessageBoxButtons.OK);
                try
                {
                  Debug.log(title + System.Environment.NewLine + text);
                }
                catch
                {
                }
              }
            }
          }
          catch
          {
          }

          Console.Write(e.Message + System.Environment.NewLine + e.StackTrace);
          try
          {
            TViewExit.Shutdown();
          }
          catch
          {
          }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
          try
          {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            DeviceDatabase.Instantiate();
            DeviceLinkDatabase.Instantiate();
            DownloadDatabase.Instantiate();
            DevicePortRangesToScanDatabase.Instantiate();

            MainThread = new Control();
            // CreateControl makes the handle now, on this thread, so the control belongs to the
            // main thread before DevicePortScan.Instantiate starts anything that uses it.
            MainThread.CreateControl();
            DevicePortScan.Instantiate();
            EmailAlertThread.Instantiate();

            Application.Run(new PlotWindow(args));
          }
          catch (Exception e)
          {
            HandleCrash(e);
          }

          Console.Write("Done");
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
          try
          {
            // The cast throws if the thrown object is not an Exception. The fallback below then
            // wraps e's text in a new Exception so HandleCrash still runs.
            Exception crash_exception = (Exception)e.ExceptionObject;
            HandleCrash(crash_exception);
          }
          catch (Exception)
          {
            string message = "Unhandled exception of unknown type";
            if (e != null)
              message += ": " + e.ToString() + System.Environment.NewLine;

            HandleCrash(new Exception(message));
          }
        }
    }
}
