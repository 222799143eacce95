/*
 * Installs the connector as a Windows service when the .NET installer tools run it, as signalled
 * by RunInstaller(true). The service runs as LocalSystem, starts automatically at boot, and is
 * started right after installation.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace PartsDBWebservice
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// Only the installers built in this constructor are added, because it does not call
        /// InitializeComponent.
        /// </summary>
        public ProjectInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // Service will run under system account
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;

            serviceInstaller.DisplayName = "Lorlezo.com PartsDB Addon Connector";
            serviceInstaller.Description = "Lorlezo.com PartsDB Addon Connector Connector Windows Service connects to PartsDB's cloud web service and allows the transfer of data";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            serviceInstaller.ServiceName = "LorlezoPartsDBAddonConnector";
            // The ServiceController looks the service up by the ServiceName set above. Start asks
            // the service to start but does not wait for it to reach the running state.
            serviceInstaller.AfterInstall += (sender, args) => { using (ServiceController controller = new ServiceController(serviceInstaller.ServiceName)) controller.Start(); };
            
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
