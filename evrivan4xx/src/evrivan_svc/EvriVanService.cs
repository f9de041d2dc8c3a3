using System.Collections.Generic;
using System.ServiceProcess;

namespace evrivan_svc
{
    /// <summary>
    /// The service ProjectInstaller registers: at start it mounts every drive of the drives
    /// container, at stop it unmounts them.
    /// </summary>
    public class EvriVanService : ServiceBase
    {
        readonly List<VirtualDriveSession> sessions = new List<VirtualDriveSession>();

        public EvriVanService()
        {
            ServiceName = "EvriVanService";
        }

        static void Main()
        {
            ServiceBase.Run(new EvriVanService());
        }

        protected override void OnStart(string[] args)
        {
            // Unhandled exceptions go to the crash files from here on.
            FileLogWriter.Instance.RegisterHandlers();
            // The first log entry reads the settings and starts the log.
            AppLogger.LogInfo("Service starting, settings from " + AppConfigData.ConfigFolder);
            // Decides IntegrityGuard.IsTampered before any mount.
            ModuleIntegrity.VerifyModuleHash();

            foreach (var session in SettingsFile.Load())
            {
                session.Initialize();
                session.StartSession();
                sessions.Add(session);
            }
        }

        protected override void OnStop()
        {
            foreach (var session in sessions)
                session.Unmount();
            sessions.Clear();
        }
    }
}
