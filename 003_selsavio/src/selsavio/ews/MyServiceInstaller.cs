/*
 * Registers the on-demand scanner as a Windows service, run under the LocalSystem account and
 * started manually.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace selsavio.ews
{
    [RunInstaller(true)]
    public class MyServiceInstaller : Installer
    {
        public MyServiceInstaller()
        {
            ServiceProcessInstaller ServiceininstallerObj = new ServiceProcessInstaller();
            ServiceininstallerObj.Account = ServiceAccount.LocalSystem;

            ServiceInstaller ServiceinstallerObj = new ServiceInstaller();
            ServiceinstallerObj.StartType = ServiceStartMode.Manual;
            ServiceinstallerObj.ServiceName = "SelsavioSvc";
            ServiceinstallerObj.DisplayName = "Example Anti-Virus for Microsoft Exchange On-Demand Scanner";
            
            // Both are required: the process installer sets the account, and the service installer
            // sets the name and the start mode.
            Installers.Add(ServiceininstallerObj);
            Installers.Add(ServiceinstallerObj);
        }
    }
}
