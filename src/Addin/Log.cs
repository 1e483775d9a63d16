/*
 * Appends timestamped INFO and ERROR lines to addin.log in an ObdeTor folder under the user's
 * local application data. A lock serialises the writes, and every failure is swallowed. Error
 * records only the exception's type name and message, not its stack trace.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ObdeTor.Addin
{
    internal static class Log
    {
        private static readonly object Gate = new object();
        private static string _path;

        public static string Path
        {
            get
            {
                // Computed on first use and then reused. It is read outside the lock, but every
                // caller computes the same string.
                if (_path == null)
                    _path = System.IO.Path.Combine(
                        System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "ObdeTor"),
                        "addin.log");
                return _path;
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string where, Exception ex)
        {
            Write("ERROR", where + ": " + (ex == null ? "(no exception)"
                                                      : ex.GetType().Name + ": " + ex.Message));
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (Gate)
                {
                    string dir = System.IO.Path.GetDirectoryName(Path);
                    // The folder is checked on every write, so a log folder deleted while running
                    // is created again.
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // Keep the log from growing without bound.
                    FileInfo fi = new FileInfo(Path);
                    // Once the file exceeds 1 MiB (1048576 bytes) it is emptied before the new
                    // line is appended, so earlier entries are discarded rather than rotated.
                    if (fi.Exists && fi.Length > 1048576) File.WriteAllText(Path, "");
                    File.AppendAllText(Path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message
                        + Environment.NewLine);
                }
            }
            catch
            {
                // Never let logging take PowerPoint down with it.
            }
        }
    }
}
