/*
 * Installer found by ManagedInstallerClass through RunInstaller that registers rdpautosign to run
 * as LocalSystem with delayed automatic start. The service is started once installation finishes,
 * and after commit sc.exe sets its failure recovery actions.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace RDPAutoSign
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            // ServiceName must match the name the service class sets for itself, or the controller
            // cannot find the installed service.
            using (ServiceController srvController = new ServiceController(serviceInstaller1.ServiceName))
            {
                srvController.Start();
            }
        }

        // hack to set the service recovery options
        private void ProjectInstaller_Committed(object sender, InstallEventArgs e)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = "cmd.exe";
                // The sc reset= value is in seconds, so 86400 resets the failure count after one
                // day. Each restart/60000 restarts the service 60 seconds after the first, second
                // and later failures.
                si.Arguments = "/c sc failure " + serviceInstaller1.ServiceName + " reset= 86400 actions= restart/60000/restart/60000/restart/60000";
                // Started without waiting for sc to finish, so its exit code and output are not
                // checked.
                Process.Start(si);
            }
            catch
            {
                //Best efforts
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            // Service Process Installer
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // Service Installer
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceInstaller1.DelayedAutoStart = true;
            this.serviceInstaller1.Description = "Watches a designated folder and automatically signs RDP files that meet specific criteria.";
            this.serviceInstaller1.DisplayName = "RDP Auto Sign";
            this.serviceInstaller1.ServiceName = "rdpautosign";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);

            // Project Installer
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
            this.Committed += new System.Configuration.Install.InstallEventHandler(this.ProjectInstaller_Committed);
        }
    }
}
