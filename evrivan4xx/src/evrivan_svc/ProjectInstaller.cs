/*
 * Registers a Windows service for installation: the installer adds a process installer that runs
 * it under LocalSystem, plus a service installer that starts it automatically at boot with no
 * dependencies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace evrivan_svc
{
    /// <summary>
    /// RunInstaller(true) lets installation tools such as InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            Installers.AddRange(new Installer[] {
            new ServiceProcessInstaller
            {
                // LocalSystem needs no username or password at install time.
                Account = ServiceAccount.LocalSystem
            },
            new ServiceInstaller
            {
                ServiceName = "EvriVanService",
                DisplayName = "EvriVan Service",
                Description = "Mount Amazon S3 Bucket as a Windows Drive",
                ServicesDependedOn = new String[] {},
                StartType = ServiceStartMode.Automatic,
                
            }});
        }
    }
}
