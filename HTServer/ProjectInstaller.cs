/*
 * Installs the executable as an automatic Windows service running under the LocalService account.
 * The service name comes from the "name" install parameter. Installation goes ahead only when the
 * current-config registry lists at least one CordelTfServer and the user picks one in
 * FormSelectDependency; the chosen server becomes a service dependency. After installation the
 * name is appended to the service's ImagePath, and uninstalling removes its Parameters registry
 * key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32;
using System.Windows.Forms;

namespace HTServer
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        { 
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = "Håndterer trådløs data fra cordel håndterminal.";
            this.serviceInstaller1.ServiceName = "HTServer";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }
        #endregion

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            // The name is set before installation proper, so the service is registered under the
            // name given on the command line, for example /name=HT2.
            serviceInstaller1.ServiceName = Context.Parameters["name"];

            // A missing key, a key with no subkeys or a cancelled dialog throws an exception,
            // which aborts the install.
            using (RegistryKey key = Registry.CurrentConfig.OpenSubKey("Software\\Cordel\\Servers"))
            if (key != null && key.SubKeyCount > 0)
            {
                FormSelectDependency dlg = new FormSelectDependency();
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    serviceInstaller1.ServicesDependedOn = new String[] { dlg.DependentTfServer };
                }
                else
                {
                    throw new Exception("Har ikke angitt noen CordelTfServer som denne tjenesten skal være avhengig av");
                }
            }
            else
            {
                throw new Exception("Fant ingen CordelTfServer på denne datamaskinen.");
            }

        }

        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            // The service name is appended to the command line: an ImagePath of <exe path> becomes
            // "<exe path> HT2", so the process receives its name as an argument.
            SetServiceParameter(serviceInstaller1.ServiceName);
        }

        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            serviceInstaller1.ServiceName = Context.Parameters["name"];
            // The name is read again from the install parameters, so uninstalling needs the same
            // name that was used at install time.
            DeleteServiceParameters(serviceInstaller1.ServiceName);
        }

        private void DeleteServiceParameters(string serviceName)
        { 
            using (RegistryKey parentKey = Registry.LocalMachine.CreateSubKey("System\\CurrentControlSet\\services\\" + serviceName)) 
            { 
                try 
                { 
                    // Errors are ignored, so uninstalling continues when the Parameters key does
                    // not exist.
                    parentKey.DeleteSubKey(@"Parameters"); 
                } 
                catch 
                { 
                } 
            } 
        }

        private void SetServiceParameter(string serviceName) 
        { 
            using (RegistryKey parentKey = Registry.LocalMachine.CreateSubKey("System\\CurrentControlSet\\services\\" + serviceName)) 
            { 
                string CommandLineValue = parentKey.GetValue("ImagePath", "").ToString(); 
                parentKey.SetValue("ImagePath", String.Format("{0} {1}", CommandLineValue, serviceName)); 
            } 
        }

        
    }
}
