/*
 * Installs the mail-check Windows service to run automatically under the LocalSystem account, with
 * names taken from MqMailCheckService.
 */
using System.Collections.Generic;
using System.ServiceProcess;

using System.ComponentModel;
using System.Configuration.Install;
using MqCenCore.VIZORServices;

namespace MqMailCheck
{
    /// <summary>
    /// RunInstaller(true) makes installation tools pick up this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();

            // ProcessInstaller
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;

            // ServiceInstaller
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.DisplayName = MqMailCheckService.DisplayName;
            serviceInstaller.ServiceName = MqMailCheckService.ServiceName;

            Installers.AddRange(new Installer[] {
				this.serviceProcessInstaller,
				this.serviceInstaller});
        }

    }
}
