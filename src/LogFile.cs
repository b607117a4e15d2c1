using System;
using System.Configuration;
using System.IO;

namespace TView
{
    public class LogFile
    {
        private static string directory = null;
        private static Object _sync = new Object();

        private static string GetRoamingConfigFilename()
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            return config.FilePath;
        }

        // Get directory for log files
        public static string GetDirectory()
        {
            // The path is computed once and cached. This is not done under the lock.
            if (directory == null)
            {
                directory = Path.GetDirectoryName(GetRoamingConfigFilename());
            }

            return directory;
        }

        // Get filename for log file
        public static string GetFilename(string log_id)
        {
            return Path.Combine(GetDirectory(), log_id + ".log");
        }

        // Determine whether current file is too full
        private static bool FileIsFull(string filename)
        {
            try
            {
                FileInfo fi = new FileInfo(filename);
                // A file over 1,000,000 bytes is rotated before the next append. Any failure
                // reading the size, such as a missing file, counts as not full.
                if (fi.Length > 1000000) // 1 MB
                    return true;
            }
            catch
            {
            }
            return false;
        }

        // Rotates files
        private static void RotateFiles(string filename)
        {
            // Get name of files without extension
            string file_ext = Path.GetExtension(filename);
            // For example, "dir\app.log" gives "dir\app".
            string file_href = filename.Substring(0, filename.Length - file_ext.Length);

            // If there are more than the allowed number of log files, delete the oldest one
            String high_filename;
            // With NumLogFiles 5: app.4.log is deleted, then 3→4, 2→3, 1→2, 0→1, and finally
            // app.log becomes app.0.log.
            String low_filename = file_href + "." + (Properties.Settings.Default.NumLogFiles - 1).ToString() + file_ext;
            if (File.Exists(low_filename))
                File.Delete(low_filename);

            // Rotate the others
            for (int i = Properties.Settings.Default.NumLogFiles - 2; i >= 0; i--)
            {
                high_filename = file_href + "." + i.ToString() + file_ext;
                if (File.Exists(high_filename))
                    File.Move(high_filename, low_filename);

                low_filename = high_filename;
            }

            // Rotate current file to '0'
            high_filename = filename;
            File.Move(high_filename, low_filename);
        }

        // Add a message to the log
        public static void Add(string log_id, string message)
        {
            string filename = GetFilename(log_id);

            // One lock covers rotation and append for all log ids, so rotation cannot race a
            // write.
            lock (_sync)
            {
                try
                {
                    if (FileIsFull(filename))
                        RotateFiles(filename);

                    // The message is written as given, with no newline added. Any I/O failure
                    // drops the message silently.
                    File.AppendAllText(filename, message);
                }
                catch
                {
                }
            }
        }
    }
}
