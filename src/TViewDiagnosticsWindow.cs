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

        private TextBox logTextBox;
        private Timer refreshTimer;
        private volatile int _new_lines;
        private int _box_lines;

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
            logTextBox = new TextBox();
            logTextBox.Multiline = true;
            logTextBox.ReadOnly = true;
            logTextBox.ScrollBars = ScrollBars.Both;
            logTextBox.WordWrap = false;
            logTextBox.Dock = DockStyle.Fill;
            Controls.Add(logTextBox);
            ClientSize = new Size(800, 400);
            Text = "TView Diagnostics";
            // Closing disposes the window; Show makes a new one. Under Mono a hidden text box that
            // holds text can hang while its window is mapped again.
            FormClosed += delegate { refreshTimer.Stop(); _log.EntryWritten -= log_Changed; };
            // The first refresh shows every line the log holds.
            _new_lines = NUM_LINES;
            _log.EntryWritten += new TViewEventLog.EntryWrittenDelegate(log_Changed);
            // Lines can arrive many times a second from any thread, so the text follows the log
            // on a timer of the window's own thread, which adds only the lines that are new:
            // laying out the whole log again each time kept that thread, and downloads waiting
            // on it, busy.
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
        /// Appends the new lines, oldest first. A box grown to twice the log's length starts again
        /// from the lines the log still holds.
        /// </summary>
        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            if (_new_lines == 0 || !Visible)
                return;
            bool refill = _box_lines + _new_lines > 2 * NUM_LINES;
            string[] lines;
            lock (_log.SynchronizingObject)
            {
                int count = refill ? _log.Entries.Count : Math.Min(_new_lines, _log.Entries.Count);
                lines = _log.Entries.GetRange(_log.Entries.Count - count, count).ToArray();
                _new_lines = 0;
            }
            if (refill)
            {
                logTextBox.Clear();
                _box_lines = 0;
            }
            _box_lines += lines.Length;
            logTextBox.AppendText(String.Join(Environment.NewLine, lines) + Environment.NewLine);
        }

        /// <summary>
        /// Fills the text box with the log's lines, newest first, so that the box never scrolls:
        /// under Mono a text box that scrolls while another UI thread reads the X server's events
        /// can wait for ever.
        /// </summary>
        internal static void ShowLog(TextBox box, TViewEventLog log)
        {
            string[] lines;
            lock (log.SynchronizingObject)
            {
                lines = log.Entries.ToArray();
            }
            Array.Reverse(lines);
            box.Text = String.Join(Environment.NewLine, lines);
        }
    }
}
