/*
 * Registers the service with Windows during installer-based setup, running as Network Service with
 * automatic start, and starts it as soon as installation finishes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;

namespace VelvaBex
{
    /// <summary>
    /// Represents installer for ObroMex Network Service
    /// </summary>
    [RunInstaller(true)]
    public class ObromexServiceInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller ObroMexServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller ObroMexServiceInstaller;

        public ObromexServiceInstaller()
        {
            InitializeComponent();

            // Username and Password stay null because the built-in Network Service account needs
            // no credentials.
            ObroMexServiceProcessInstaller.Password = null;
            ObroMexServiceProcessInstaller.Username = null;
            ObroMexServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.NetworkService;
            ObroMexServiceInstaller.Description = "ObroMex Authentication Network Service";
            ObroMexServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            ObroMexServiceInstaller.AfterInstall += new InstallEventHandler(ServiceInstaller_AfterInstall);
        }

        /// <summary>
        /// start the TWNS after it is installed
        /// </summary>
        protected void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // ServiceController.Start requests the start and does not wait for the service to be
            // running. A failure to request the start throws out of this handler.
            using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(ObroMexServiceInstaller.ServiceName))
            {
                sc.Start();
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

        /// <summary>
        /// Adding both installers to Installers is what makes the install tooling act on them.
        /// </summary>
        private void InitializeComponent()
        {
            this.ObroMexServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.ObroMexServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.ObroMexServiceInstaller.ServiceName = "VelvaBex";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.ObroMexServiceInstaller,
                this.ObroMexServiceProcessInstaller});
        }
    }
}
