/*
 * Entry point. With any command-line argument it does one shell task, elevated, and exits.
 * Otherwise it runs the update check and, if the program is current, shows MainForm, then saves
 * settings and calls UpdateChecker.Finish once the window closes. Any exception escaping these
 * steps goes to UnhandledExceptionHandler.ReportException.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            UnhandledExceptionHandler.Instance.RegisterHandlers();
            if (HandleCommandLine(args))
            {
                return;
            }
            if (!UpdateChecker.IsUpToDate())
            {
                UpdateChecker.RunUpdate();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            // Runs only after Application.Run returns, that is, after the main form has closed.
            SettingsHolder.Current.WriteToDisk();
            UpdateChecker.Finish();
        }
        catch (Exception ex)
        {
            UnhandledExceptionHandler.Instance.ReportException(ex);
        }
    }

    /// <summary>
    /// Returns true whenever at least one argument is given, even an unrecognized one, so Main
    /// exits without showing the UI.
    /// </summary>
    private static bool HandleCommandLine(string[] args)
    {
        if (args.Length < 1) return false;

        bool createdNew;
        // With an instance already holding "evrivan", the task is skipped but still counts as
        // handled.
        var mutex = new Mutex(true, "evrivan", out createdNew);

        try
        {
            if (!createdNew) return true;
            if (!ElevationHelper.IsAdministrator)
            {
                // The result of the relaunch is ignored, and this unelevated process returns at
                // once either way.
                ElevationHelper.RelaunchAsAdministrator(args);
                return true;
            }
            if ("showkey" == args[0])
            {
                ShellIntegration.ShowKey();
            }
            if ("unmount" == args[0])
            {
                ShellIntegration.Unmount();
            }
            if ("initialize" == args[0])
            {
                ShellIntegration.Initialize();
            }
            if ("deps" == args[0])
            {
                // Blocks until the installer ends, so the mutex stays held and another instance
                // started meanwhile skips its task.
                var process = Process.Start("msiexec", "/i \"Internal\\redist\\x86\\dokan_library.msi\" /quiet");
                process.WaitForExit();
            }
            // This line is reached only by a process that created and so owns the mutex. The first
            // early return must skip it because releasing an unowned mutex throws.
            mutex.ReleaseMutex();
        }
        finally
        {
            if (mutex != null) mutex.Dispose();
        }

        return true;
    }
}
