/*
 * Registers the Windows service with the install tooling. The RunInstaller attribute lets the
 * standard installer find this class, and the constructor configures an automatically started
 * service running as LocalSystem. After install, it makes sure MainService's event source exists
 * and writes an entry. After uninstall, it writes a last entry and then removes the source.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using System.ComponentModel;

namespace RalviTor
{
    [RunInstaller(true)]
    public class RalviTorsRegister : Installer
    {
        private ServiceInstaller _serviceInstaller;
        private ServiceProcessInstaller _processInstaller;

        public RalviTorsRegister()
        {
            AfterInstall += RalviTorsRegister_AfterInstall;
            AfterUninstall += RalviTorsRegister_AfterUninstall;

            _serviceInstaller = new ServiceInstaller();

            _serviceInstaller.StartType = ServiceStartMode.Automatic;
            _serviceInstaller.ServiceName = "RalviTor";
            _serviceInstaller.DisplayName = String.Concat("Dravotec ", _serviceInstaller.ServiceName);
            _serviceInstaller.Description = "Dravotec Patient Zero Detection - Real-Time Response Service";

            Installers.Add(_serviceInstaller);

            _processInstaller = new ServiceProcessInstaller();
            _processInstaller.Account = ServiceAccount.LocalSystem;

            Installers.Add(_processInstaller);
        }

        void RalviTorsRegister_AfterInstall(object sender, InstallEventArgs e)
        {
            // Checking first avoids CreateEventSource failing when the source is already
            // registered, for example on a reinstall.
            if (!EventLog.SourceExists(MainService.EventSourceName))
            {
                EventLog.CreateEventSource(MainService.EventSourceName, MainService.EventLogName);
            }

            EventLog.WriteEntry(MainService.EventSourceName, "Service installed");
        }

        void RalviTorsRegister_AfterUninstall(object sender, InstallEventArgs e)
        {
            if (EventLog.SourceExists(MainService.EventSourceName))
            {                
                // The entry is written before the source is deleted, because writing afterwards
                // would register the source again.
                EventLog.WriteEntry(MainService.EventSourceName, "Service uninstalled");
                EventLog.DeleteEventSource(MainService.EventSourceName);
            }
        }
    }
}
