/*
 * Static logging front end backed by a lazily created singleton. Both status and log send the text
 * to the diagnostics window, prefixed with the calling method's name, unless the program is
 * shutting down. Only status also passes the bare text to the plot window stored through
 * SetHandles, and skips that while no window is stored.
 */
using System;

namespace TView
{
    public class Debug
    {
        // Singleton pattern
        private static object syncRoot = new Object();

        private static volatile Debug instance = null;
        private static Debug Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new Debug();
                    }
                }
                return instance;
            }
        }

        private PlotWindow _main_window = null;

        private Debug()
        {
            _main_window = null;
        }

        public static void SetHandles(PlotWindow main_window)
        {
            Instance._main_window = main_window;
        }

        public static void status(string text)
        {
            // Frame 1 is the method that called status, because frame 0 is status itself.
            if (!TViewExit.ShuttingDown)
                TViewDiagnosticsWindow.debug(new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name + ": " + text);

            if (Instance._main_window != null)
                Instance._main_window.debug(text);
        }

        public static void log(string text)
        {
            if (!TViewExit.ShuttingDown)
                TViewDiagnosticsWindow.debug(new System.Diagnostics.StackTrace().GetFrame(1).GetMethod().Name + ": " + text);
        }
    }
}
