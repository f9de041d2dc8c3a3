using System.Diagnostics;
using System.Security.Principal;
using System.Reflection;
using System.ComponentModel;

public static class ElevationHelper
{
    public static bool IsAdministrator
    {
        get
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }

    /// <summary>
    /// Returns false only when launching elevated throws Win32Exception; true when already elevated
    /// or started.
    /// </summary>
    public static bool RelaunchAsAdministrator(string[] args)
    {
        if (!IsAdministrator)
        {
            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = Assembly.GetExecutingAssembly().Location;
                startInfo.Verb = "runas";
                // Arguments are joined with spaces unquoted, so one containing spaces becomes
                // several.
                startInfo.Arguments = string.Join(" ", args);
                Process.Start(startInfo);
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        return true;
    }
}
