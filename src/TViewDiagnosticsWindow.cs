using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TView
{
    /// <summary>
    /// Keeps the program's diagnostics lines in a bounded log and shows them in a read-only
    /// window. debug may be called from any thread, before any window exists.
    /// </summary>
    public class TViewDiagnosticsWindow : Form
    {
        private const int NUM_LINES = 1000;

        private static TViewEventLog _log = new TViewEventLog(NUM_LINES);
        private static TViewDiagnosticsWindow _window = null;

        private ListBox logListBox;
        private Timer refreshTimer;
        private volatile int _new_lines;

        public static void debug(string text)
        {
            _log.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + text);
        }

        /// <summary>
        /// Appends the kept lines to a file.
        /// </summary>
        public static void AppendAllText(string filename)
        {
            string[] lines;
            lock (_log.SynchronizingObject)
            {
                lines = _log.Entries.ToArray();
            }
            File.AppendAllText(filename, Environment.NewLine + "DIAGNOSTICS:" + Environment.NewLine +
                String.Join(Environment.NewLine, lines) + Environment.NewLine);
        }

        /// <summary>
        /// Shows the window, creating it on the first call. Call on the UI thread.
        /// </summary>
        public static new void Show()
        {
            if (_window == null || _window.IsDisposed)
                _window = new TViewDiagnosticsWindow();
            _window.Visible = true;
            if (_window.WindowState == FormWindowState.Minimized)
                _window.WindowState = FormWindowState.Normal;
            _window.BringToFront();
        }

        private TViewDiagnosticsWindow()
        {
            logListBox = NewLogBox();
            Controls.Add(logListBox);
            ClientSize = new Size(800, 400);
            Text = "TView Diagnostics";
            // Closing disposes the window; Show makes a new one.
            FormClosed += delegate { refreshTimer.Stop(); _log.EntryWritten -= log_Changed; };
            // The first refresh shows every line the log holds.
            _new_lines = NUM_LINES;
            _log.EntryWritten += new TViewEventLog.EntryWrittenDelegate(log_Changed);
            // Lines can arrive many times a second from any thread, so the list follows the log
            // on a timer of the window's own thread, which adds only the lines that are new:
            // showing the whole log again each time kept that thread, and downloads waiting on
            // it, busy.
            refreshTimer = new Timer();
            refreshTimer.Interval = 500;
            refreshTimer.Tick += new EventHandler(refreshTimer_Tick);
            refreshTimer.Start();
        }

        /// <summary>
        /// Raised inside the log's lock on the writer's thread, so it only counts the new line.
        /// </summary>
        private void log_Changed(object sender)
        {
            _new_lines++;
        }

        /// <summary>
        /// Appends the new lines, oldest first, drops those the log no longer holds, and shows the
        /// newest.
        /// </summary>
        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            if (_new_lines == 0 || !Visible)
                return;
            string[] lines;
            lock (_log.SynchronizingObject)
            {
                int count = Math.Min(_new_lines, _log.Entries.Count);
                lines = _log.Entries.GetRange(_log.Entries.Count - count, count).ToArray();
                _new_lines = 0;
            }
            logListBox.BeginUpdate();
            logListBox.Items.AddRange(lines);
            while (logListBox.Items.Count > NUM_LINES)
                logListBox.Items.RemoveAt(0);
            logListBox.EndUpdate();
            logListBox.TopIndex = logListBox.Items.Count - 1;
        }

        /// <summary>
        /// A list, not a text box, shows a log: under Mono a text box measures every character of
        /// every line it is given, some milliseconds a line, on the thread that all windows share.
        /// </summary>
        internal static ListBox NewLogBox()
        {
            ListBox box = new ListBox();
            box.HorizontalScrollbar = true;
            box.IntegralHeight = false;
            box.Dock = DockStyle.Fill;
            return box;
        }

        /// <summary>
        /// Fills the list with the log's lines, newest first, so that the newest shows at the top.
        /// </summary>
        internal static void ShowLog(ListBox box, TViewEventLog log)
        {
            string[] lines;
            lock (log.SynchronizingObject)
            {
                lines = log.Entries.ToArray();
            }
            Array.Reverse(lines);
            box.BeginUpdate();
            box.Items.Clear();
            box.Items.AddRange(lines);
            box.EndUpdate();
        }
    }
}
