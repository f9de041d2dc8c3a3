// Stand-in for System.ServiceProcess.ServiceController (the Windows service control manager's
// client), whose members all throw NotImplementedException under Mono. It controls the service
// exe under mono-service on this machine, with only the members the desktop program calls.
//
// "Installed" means: the environment variable EVRIVAN_SERVICE_EXE names an existing file, the
// service exe. The service name given to the constructor is kept but not used to find it.
// Running means: mono-service's lock file (beside it in the temp folder, "<exe file name>.lock")
// holds the id of a live process; mono-service removes the file once OnStop has returned.
// Stop sends that process SIGTERM and notes its id in "<lock file>.stop", so that the process
// reads as StopPending until the lock file is gone. A service process that ended without
// removing its lock file (SIGTERM before mono-service handles it) leaves it with a dead id, and
// mono-service starts nothing while it exists: Start removes such a lock file, and its ".stop"
// file, before it runs mono-service.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        private const string ExeVariable = "EVRIVAN_SERVICE_EXE";

        private ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        /// <summary>
        /// Read once and kept until Refresh, like the real one.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    status = ReadStatus();
                }
                return status.Value;
            }
        }

        public void Refresh()
        {
            status = null;
        }

        /// <summary>
        /// Throws InvalidOperationException when the service is not installed, is not stopped, or
        /// mono-service fails to start it.
        /// </summary>
        public void Start()
        {
            if (ReadStatus() != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Service " + ServiceName + " is already running.");
            }
            int pid;
            if (TryReadLock(out pid) && !IsAlive(pid))
            {
                File.Delete(LockPath);
                File.Delete(LockPath + ".stop");
            }
            var exe = ExePath;
            var startInfo = new ProcessStartInfo("mono-service", string.Format("-l:\"{0}\" -d:\"{1}\" \"{2}\"", LockPath, Path.GetDirectoryName(exe), exe))
            {
                UseShellExecute = false
            };
            // mono-service returns once the service process runs on its own and holds the lock.
            using (var launcher = Process.Start(startInfo))
            {
                launcher.WaitForExit();
                if (launcher.ExitCode != 0)
                {
                    throw new InvalidOperationException("Cannot start service " + ServiceName + ": mono-service exited with " + launcher.ExitCode + ".");
                }
            }
            Refresh();
        }

        /// <summary>
        /// Throws InvalidOperationException when the service is not installed or not running.
        /// </summary>
        public void Stop()
        {
            int pid;
            if (ReadStatus() != ServiceControllerStatus.Running || !TryReadLock(out pid))
            {
                throw new InvalidOperationException("Cannot stop service " + ServiceName + ": it is not running.");
            }
            File.WriteAllText(LockPath + ".stop", pid.ToString());
            if (kill(pid, SIGTERM) != 0)
            {
                throw new InvalidOperationException("Cannot stop service " + ServiceName + ": signal refused.");
            }
            Refresh();
        }

        /// <summary>
        /// Throws System.TimeoutException when the status is not reached in time.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            Refresh();
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus + " in time.");
                }
                Thread.Sleep(250);
                Refresh();
            }
        }

        private static string ExePath
        {
            get
            {
                var exe = Environment.GetEnvironmentVariable(ExeVariable);
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                {
                    throw new InvalidOperationException("The service is not installed: " + ExeVariable + " names no service exe.");
                }
                return Path.GetFullPath(exe);
            }
        }

        private static string LockPath
        {
            get { return Path.Combine(Path.GetTempPath(), Path.GetFileName(ExePath) + ".lock"); }
        }

        private static ServiceControllerStatus ReadStatus()
        {
            int pid;
            if (!TryReadLock(out pid) || !IsAlive(pid))
            {
                return ServiceControllerStatus.Stopped;
            }
            var stopFile = LockPath + ".stop";
            if (File.Exists(stopFile) && File.ReadAllText(stopFile).Trim() == pid.ToString())
            {
                return ServiceControllerStatus.StopPending;
            }
            return ServiceControllerStatus.Running;
        }

        private static bool TryReadLock(out int pid)
        {
            pid = 0;
            var lockPath = LockPath;
            try
            {
                return File.Exists(lockPath) && int.TryParse(File.ReadAllText(lockPath).Trim(), out pid);
            }
            catch (IOException)
            {
                // mono-service holds the file locked while it writes the id.
                return false;
            }
        }

        private static bool IsAlive(int pid)
        {
            // Signal 0 checks the process without touching it.
            return kill(pid, 0) == 0;
        }

        private const int SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
    }
}
