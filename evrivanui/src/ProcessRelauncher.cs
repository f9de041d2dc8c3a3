/*
 * Starts a hidden copy of the running executable with an argument string picked by the public
 * method called, unless this executable's name already belongs to two or more processes.
 */
using System.Diagnostics;

public static class ProcessRelauncher
{
    public static void RelaunchForElevatedRestart()
    {
        Relaunch(LocalizedText.bh(48289));
    }
    public static void RelaunchForStart()
    {
        Relaunch(LocalizedText.bh(48336));
    }
    public static void RelaunchForStop()
    {
        Relaunch(LocalizedText.bh(48329));
    }
    public static void RelaunchForRestart()
    {
        Relaunch(LocalizedText.bh(48323));
    }
    private static void Relaunch(string arguments)
    {
        if (IsAnotherInstanceRunning())
        {
            return;
        }
        // Starts this same executable hidden with the task's arguments, without waiting for it to
        // finish; only the handle to it is released.
        System.Diagnostics.Process.Start(new ProcessStartInfo
        {
            FileName = System.Reflection.Assembly.GetExecutingAssembly().Location,
            Arguments = arguments,
            WindowStyle = ProcessWindowStyle.Hidden
        })?.Dispose();
    }
    /// <summary>
    /// Matches processes by file name without extension, so the current process counts as one and
    /// any other process with the same name counts too; a result of two or more means another copy
    /// is already running.
    /// </summary>
    private static bool IsAnotherInstanceRunning()
    {
        return System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location)).Length >= 2;
    }
}
