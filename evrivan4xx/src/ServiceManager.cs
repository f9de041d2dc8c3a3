/*
 * Registers, starts, stops and removes a Windows service for this assembly, and installs or
 * uninstalls a driver from a cabinet file beside it. Both service paths go through f_installSVC,
 * which runs the .NET installer on the executing assembly's location. Driver install and uninstall
 * share _DriverControl, which runs the chosen driver call, reads the driver status afterwards and
 * turns exceptions into a false result carrying the exception's message.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

using callback.CBFSConnect;

static class ServiceManager
{
    static string assemblyPath
    {
        get
        {
            return Assembly.GetExecutingAssembly().Location;
        }
    }
    static string assemblyDirectoryPath
    {
        get
        {
            return Path.GetDirectoryName(assemblyPath);
        }
    }
    /// <summary>
    /// An installer option passed before the assembly path changes the installer action; an
    /// InvalidOperationException, such as the service already being registered, is ignored.
    /// </summary>
    static void f_installSVC(string a_cInstallerOption = null)
    {
        // For an option "opt" the arguments become { "opt", assemblyPath }; null or empty passes
        // only the path, the installer's default action.
        var args = string.IsNullOrEmpty(a_cInstallerOption) ? new string[] { assemblyPath } : new string[] { a_cInstallerOption, assemblyPath };
        try
        {
            ManagedInstallerClass.InstallHelper(args);
        }
        catch(System.InvalidOperationException) {}
    }
    public static void RestartService()
    {
        // Runs the installer first so the service is registered before ServiceController queries
        // its status.
        f_installSVC(null);

        var svc = new ServiceController(StringTable.bi(29182));
        // The TimeSpan arguments are hours, minutes and seconds, so each wait allows up to 5000
        // seconds; a pending transition is allowed to finish before deciding whether Start is
        // needed.
        if (ServiceControllerStatus.StopPending == svc.Status)
            svc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5000));

        if (ServiceControllerStatus.StartPending == svc.Status)
            svc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5000));

        if (ServiceControllerStatus.Running != svc.Status)
            svc.Start();
    }

    public static void StopAndCleanup()
    {
        // Any failure running the StartupTask is ignored so the stop and cleanup still proceed.
        try { StateValue.TryExecute(new StartupTask()); }
        catch { }

        var svc = new ServiceController(StringTable.bi(28678));
        if (ServiceControllerStatus.Running == svc.Status)
        {
            svc.Stop();
            // Waits with no timeout, so the installer call and file deletion below only run once
            // the service has halted.
            svc.WaitForStatus(ServiceControllerStatus.Stopped);
        }
        f_installSVC(StringTable.bi(28745));

        // Deletes every file in the assembly directory matching the string-table search pattern.
        Directory.GetFiles(Path.GetDirectoryName(assemblyPath), StringTable.bi(28748)).
            ForEach(file => File.Delete(file));
    }
    static string driverCabPath
    {
        get
        {
            return Path.Combine(assemblyDirectoryPath, StringTable.bi(28493));
        }
    }

    public static bool TryInstallDriver(out bool a_bNeedsReboot, out string a_cStatus)
    {
        // Install counts as successful when the driver status read afterwards is non-zero;
        // uninstall, below, when it is zero.
        return _DriverControl(
            d => d.Install(driverCabPath, ClientConstants.DefaultType, string.Empty,
                           2 | 65536, 20),
            s => s != 0,
            out a_bNeedsReboot,
            out a_cStatus);
    }
    public static bool TryUninstallDriver(out bool a_bNeedsReboot, out string a_cStatus)
    {
        return _DriverControl(
            d => d.Uninstall(driverCabPath, ClientConstants.DefaultType, string.Empty, 3),
            s => s == 0,
            out a_bNeedsReboot,
            out a_cStatus);

    }
    /// <summary>
    /// needsReboot is true when the control call returns non-zero. a_cMessage keeps its default
    /// string-table text unless an exception occurs, even when the success check fails. If
    /// GetDriverStatus throws after the control call, needsReboot keeps the value already set while
    /// the result is false.
    /// </summary>
    static bool _DriverControl(Func<CBFS, int> a_cControlMethod, Func<int, bool> a_cSuccessCheck,
                                out bool needsReboot, out string a_cMessage)
    {
        var status = false;
        needsReboot = false;
        a_cMessage = StringTable.bi(28515);
        try
        {
            var driver = new CBFS(StringTable.bi(28340));
            needsReboot = a_cControlMethod(driver) != 0;
            status = a_cSuccessCheck(driver.GetDriverStatus(ClientConstants.DefaultType, 2));
        }
        catch (Exception ex)
        {
            a_cMessage = ex.Message;
            status = false;
        }

        return status;
    }
}
