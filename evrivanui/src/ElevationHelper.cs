/*
 * Tells whether the current Windows user is in the Administrators role and, if not, starts a new
 * copy of the running assembly with the "runas" verb, which asks for elevation, passing on the
 * same arguments.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Reflection;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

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
    /// Returns true when already elevated, in which case nothing is started, or when the new
    /// process started. It returns false only if Process.Start throws Win32Exception, such as when
    /// the elevation prompt is declined.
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
                // Each argument is quoted (inner quotes and the backslashes before them escaped), so
                // one containing spaces stays one.
                startInfo.Arguments = string.Join(" ", args.Select(arg => "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""));
                // For args {C:\my dir\, a"b} the command line is "C:\my dir\\" "a\"b". The
                // trailing backslash is doubled so it cannot escape the closing quote.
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
