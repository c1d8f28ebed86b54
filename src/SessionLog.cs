/*
 * Writes timestamped, level-tagged lines to one UTF-8 file per process, opened by Start and
 * released by Close. Start must run first. Before it, and after any failure to open or write,
 * Write silently does nothing. Write and Close share one lock so lines from different threads
 * never interleave, and AutoFlush pushes each line to the file as it is written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ADBrowser
{
    /// <summary>
    /// Shared, append-only activity log: %ProgramData%\EvsaVik\ADBrowser\logs\
    /// session-&lt;yyyyMMdd-HHmmss&gt;-&lt;pid&gt;.log - one file per run so simultaneous administrators
    /// never collide. A startup banner records the machine, the signed-in user and the product
    /// version.
    /// </summary>
    internal static class SessionLog
    {
        private static readonly object Gate = new object();
        private static StreamWriter writer;
        /// <summary>
        /// Once set, failed is never cleared, so a single write error turns off all later logging
        /// for the process.
        /// </summary>
        private static bool failed;

        public static string FilePath { get; private set; }

        public static void Start(string product, string version)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "EvsaVik", "ADBrowser", "logs");
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(dir);
                // A timestamp to the second plus the process id keeps names apart between runs and
                // between processes started in the same second.
                string path = Path.Combine(dir,
                    "session-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") +
                    "-" + Process.GetCurrentProcess().Id + ".log");

                // In Append mode an existing file of the same name is extended rather than
                // replaced.
                writer = new StreamWriter(
                    new FileStream(path, FileMode.Append, FileAccess.Write,
                                   FileShare.Read),   // append within this file; readable while running
                    new UTF8Encoding(false));
                writer.AutoFlush = true;
                FilePath = path;

                Write("INFO", product + " v" + version + " on " + Environment.MachineName +
                      " by " + Environment.UserDomainName + "\\" + Environment.UserName);
            }
            catch
            {
                // A failure while building the path, creating the directory or opening the file
                // leaves FilePath null, which Program.Report checks.
                failed = true;
                writer = null;
            }
        }

        public static void Write(string level, string message)
        {
            lock (Gate)
            {
                if (failed || writer == null) return;
                try
                {
                    // Padding to five characters aligns messages, since "INFO" becomes "INFO " and
                    // "ERROR" already has five characters.
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " +
                                     level.PadRight(5) + "  " + message);
                }
                catch
                {
                    failed = true;
                }
            }
        }

        public static void Close()
        {
            lock (Gate)
            {
                // Close leaves failed unchanged, and the null writer makes every later Write
                // return at once.
                try { if (writer != null) writer.Dispose(); } catch { }
                writer = null;
            }
        }
    }
}
