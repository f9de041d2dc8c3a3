using System;
using System.ServiceProcess;

public static class ShellIntegration
{
    private static System.ServiceProcess.ServiceController Controller
    {
        get
        {
            // One shared instance; Refresh drops the cached status so each read reflects the
            // service's current state.
            ServiceController value = lazyController.Value;
            value.Refresh();
            return value;
        }
    }
    public static bool IsInstalled
    {
        get
        {
            try
            {
                // Reading Status throws InvalidOperationException when no service by this name
                // exists.
                var status = Controller.Status;
                return true;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }
    }
    public static bool IsRunning => ServiceControllerStatus.Running == Status;
    public static bool IsStopped => ServiceControllerStatus.Stopped == Status;
    public static bool IsStopPending => ServiceControllerStatus.StopPending == Status;
    /// <summary>
    /// A missing service reports Stopped, so IsStopped is also true when it is not installed.
    /// </summary>
    public static ServiceControllerStatus Status => !IsInstalled ? ServiceControllerStatus.Stopped : Controller.Status;
    public static void WaitUntilRunning()
    {
        Controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
    }
    public static void Start()
    {
        // Any failure, such as a denied request without administrator rights, hands the task to a
        // hidden copy of this program.
        try
        {
            Controller.Start();
        }
        catch
        {
            ProcessRelauncher.RelaunchForStart();
        }
    }
    public static void Stop()
    {
        try
        {
            Controller.Stop();
        }
        catch
        {
            ProcessRelauncher.RelaunchForStop();
        }
    }
    public static void Restart()
    {
        try
        {
            // Stop is skipped when the service is already stopped or stopping.
            if (!(IsStopped || IsStopPending))
            {
                Controller.Stop();
            }
            // If the service is not Stopped within 5 seconds, this throws and the catch
            // relaunches.
            Controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
            if (IsStopped)
            {
                Controller.Start();
            }
        }
        catch
        {
            ProcessRelauncher.RelaunchForRestart();
        }
    }
    public static void RestartApplication()
    {
        ProcessRelauncher.RelaunchForElevatedRestart();
    }
    /// <summary>
    /// Makes the service run: it is started unless it already runs, and the task ends once it
    /// runs; a service that is not installed cannot run, so the wait throws.
    /// </summary>
    public static void Initialize()
    {
        if (!IsRunning)
        {
            Start();
        }
        WaitUntilRunning();
    }
    /// <summary>
    /// The service unmounts every drive when it stops, so this stops it and waits until it has
    /// stopped; a service that is not running has no drive mounted and is left alone.
    /// </summary>
    public static void Unmount()
    {
        if (IsRunning)
        {
            Stop();
            Controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
        }
    }
    /// <summary>
    /// Shows the registry key that holds the service's settings; nothing is read, written or
    /// created there.
    /// </summary>
    public static void ShowKey()
    {
        System.Windows.Forms.MessageBox.Show(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + lazyController.Value.ServiceName, lazyController.Value.ServiceName);
    }
    private static readonly Lazy<ServiceController> lazyController = new Lazy<ServiceController>(ControllerFactory.Instance.CreateController);
    [System.Serializable]
    private sealed class ControllerFactory
    {
        public static readonly ControllerFactory Instance = new ControllerFactory();

        public ControllerFactory()
        {
        }

        internal ServiceController CreateController()
        {
            return new System.ServiceProcess.ServiceController(LocalizedText.bh(48318));
        }
    }
}
