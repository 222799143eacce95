/*
 * Checks that the installer registers a service with the same name as the service class, set to
 * start automatically under the LocalSystem account.
 */
using System.Linq;
using System.ServiceProcess;

using Xunit;

namespace PartsDBWebservice.Tests
{
    public class ProjectInstallerTests
    {
        [Fact]
        public void InstallerRegistersTheServiceClassAsAnAutomaticLocalSystemService()
        {
            ProjectInstaller installer = new ProjectInstaller();

            ServiceInstaller serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
            // The name is read from a new service instance, so the installer and the service class
            // must set the same name.
            Assert.Equal(new ESDWebService().ServiceName, serviceInstaller.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
