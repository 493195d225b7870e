/*
 * Starts the WinForms app with its main window and sends unhandled exceptions from the UI thread,
 * the app domain and unobserved tasks to one handler. That handler appends each one to a log under
 * local application data and shows an error box.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Seldenix.Ui;

namespace Seldenix
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();

            // Log + show instead of crashing the whole process silently.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => Crash("UI", e.Exception);
            // ExceptionObject may be something other than an Exception, so it is wrapped, with its
            // text as the message, to give Crash an Exception in every case.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Crash("App", e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
            // SetObserved marks the task exception as handled once it has been logged.
            TaskScheduler.UnobservedTaskException += (_, e) => { Crash("Task", e.Exception); e.SetObserved(); };

            try { Application.Run(new MainForm()); }
            catch (Exception ex) { Crash("Startup", ex); }
        }

        private static void Crash(string where, Exception ex)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seldenix");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "crash.log");
                // Each entry is a sortable local timestamp, the source tag in brackets, the full
                // exception text, then a blank line.
                File.AppendAllText(file, $"{DateTime.Now:s} [{where}]\n{ex}\n\n");
                MessageBox.Show($"Warehouse 5.1 hit an error and could not keep running.\n\n{ex.Message}\n\nLog: {file}",
                    "Warehouse 5.1", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { /* never let the handler itself throw */ }
        }
    }
}
