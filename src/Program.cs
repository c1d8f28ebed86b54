/*
 * Entry point that declares DPI awareness, starts the session log and shows the license dialog
 * before any main window runs. Only an OK result from the dialog reaches Application.Run; any
 * other result logs the decline and returns. The finally block writes a closing entry and closes
 * the log on every exit path, including that early return and startup exceptions. Report logs an
 * error and shows it in a message box.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ADBrowser
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main()
        {
            // Any exception from the call is swallowed, so a failed import does not stop startup.
            try { SetProcessDPIAware(); } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Start logging first, and account for every exit path - declined,
            // main window closed, or cancelled - so the file always has an explicit closing entry
            // rather than just stopping mid-run.
            SessionLog.Start("AD Browser", "1.3.0");

            // Exceptions thrown on the UI thread during message processing are logged and shown
            // here, and the message loop keeps running.
            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e)
            {
                Report("Unexpected error", e.Exception);
            };
            // This handler only writes a log entry and shows no message box.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                SessionLog.Write("ERROR", "Unhandled: " + e.ExceptionObject);
            };

            try
            {
                // License agreement before any window - including the main AD Browser window.
                using (EulaForm eula = new EulaForm())
                {
                    if (eula.ShowDialog() != DialogResult.OK)
                    {
                        SessionLog.Write("INFO", "License agreement declined - exiting without making any changes.");
                        // Returning inside try still runs the finally block, so the decline entry
                        // is followed by the session-ended entry.
                        return;
                    }
                }
                SessionLog.Write("INFO", "License agreement accepted.");
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                Report("Failed to start", ex);
            }
            finally
            {
                SessionLog.Write("INFO", "Session ended.");
                SessionLog.Close();
            }
        }

        private static void Report(string title, Exception ex)
        {
            SessionLog.Write("ERROR", title + ": " + ex);
            // FilePath stays null when the log could not be opened, and then the hint is left out.
            string logHint = SessionLog.FilePath == null
                ? ""
                : "\r\n\r\nDetails are in the session log:\r\n" + SessionLog.FilePath;
            // A null exception is shown as "unknown error"; otherwise the message is trimmed
            // before the log hint is appended.
            MessageBox.Show((ex == null ? "unknown error" : ex.Message.Trim()) + logHint,
                "AD Browser - " + title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
