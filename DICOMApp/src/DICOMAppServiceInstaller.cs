using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DICOMApp
{
    /// <summary>
    /// RunInstaller(true) lets ManagedInstallerClass.InstallHelper, called by RunProcess for /i and
    /// /u, find and run this installer.
    /// </summary>
    [RunInstaller(true)]
    public class DICOMAppServiceInstaller : Installer
    {
        public DICOMAppServiceInstaller()
        {
            var process = new ServiceProcessInstaller();
            process.Username = Environment.UserName;
            process.Account = ServiceAccount.LocalSystem;

            var service = new ServiceInstaller();
            // Must match Program.ServiceName and the name RunProcess passes to IsServiceExists.
            service.ServiceName = "DICOMApp";
            service.DisplayName = "DICOMApp";
            service.Description = "DICOM Server";
            service.DelayedAutoStart = true;
            service.StartType = ServiceStartMode.Automatic;

            Installers.Add(process);
            Installers.Add(service);
        }
    }
}
