/*
 * Installer picked up by the installation tools through RunInstaller(true). It registers the
 * Windows service under a fixed name, the same name SjmWindowsService sets, to run as LocalSystem.
 * That built-in account is why no user name or password is given.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Melretro.SQLEnterpriseJobManager.Service
{
    [RunInstaller(true)]
    public class SjmProjectInstaller : Installer
    {
        // Required designer variable.
        private IContainer components = null;

        // Designer generated declarations
        private ServiceProcessInstaller SjmProcessInstaller;
        private ServiceInstaller SjmServiceInstaller;
      
        public SjmProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer generated method to create and initialize designer components
        /// </summary>
        private void InitializeComponent()
        {
            SjmProcessInstaller = new ServiceProcessInstaller();
            SjmServiceInstaller = new ServiceInstaller();

            // 
            // SjmProcessInstaller
            // 
            SjmProcessInstaller.Account  = ServiceAccount.LocalSystem;
            SjmProcessInstaller.Password = null;
            SjmProcessInstaller.Username = null;

            // 
            // SjmServiceInstaller
            // 
            SjmServiceInstaller.ServiceName = "Melretro SQL Enterprise Job Manager Service";

            Installers.AddRange(new Installer[] { SjmProcessInstaller, SjmServiceInstaller });
        }
    }
}
