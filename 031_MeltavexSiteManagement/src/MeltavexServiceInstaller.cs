using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Meltavex.Installation
{
    /// <summary>
    /// Installs a Meltavex Windows service (InstallUtil / Installer.Install): the service runs as
    /// LocalSystem, starts automatically, and takes its names and description from the subclass.
    /// </summary>
    [RunInstaller(true)]
    public abstract class MeltavexServiceInstaller : Installer
    {
        public abstract string RootServiceName { get; }
        public abstract string RootDisplayName { get; }
        public abstract string ServiceDescription { get; }

        protected MeltavexServiceInstaller()
        {
            var serviceProcessInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            var serviceInstaller = new ServiceInstaller
            {
                ServiceName = RootServiceName,
                DisplayName = RootDisplayName,
                Description = ServiceDescription,
                StartType = ServiceStartMode.Automatic
            };

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
