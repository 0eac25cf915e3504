using System;
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;
using Microsoft.Win32;

namespace HTServer.Examples
{
    /// <summary>
    /// Plays installutil's part for HTServer under Mono, whose Installer.Install calls no
    /// OnBeforeInstall or OnAfterInstall and which has no service control manager: it runs
    /// ProjectInstaller's steps in installutil's order and, between them, writes the service's
    /// key as the service manager would.
    /// Usage: InstallUtil.exe install|uninstall NAME
    /// </summary>
    public class InstallUtil : ProjectInstaller
    {
        public InstallUtil(string name)
        {
            // installutil parses "/name=<name>" into the context's parameters; Mono's
            // InstallContext does not, so the parameter is set as installutil would.
            Context = new InstallContext();
            Context.Parameters["name"] = name;
        }

        public void Install()
        {
            var state = new Hashtable();
            OnBeforeInstall(state);
            foreach (var installer in Installers)
            {
                var service = installer as ServiceInstaller;
                if (service != null)
                {
                    using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + service.ServiceName))
                    {
                        key.SetValue("ImagePath", typeof(ProjectInstaller).Assembly.Location);
                        key.SetValue("DependOnService", service.ServicesDependedOn, RegistryValueKind.MultiString);
                    }
                }
            }
            OnAfterInstall(state);
        }

        public void Uninstall()
        {
            OnBeforeUninstall(new Hashtable());
        }

        static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.Error.WriteLine("Usage: InstallUtil.exe install|uninstall NAME");
                return 2;
            }
            var installUtil = new InstallUtil(args[1]);
            if (args[0] == "install")
                installUtil.Install();
            else
                installUtil.Uninstall();
            return 0;
        }
    }
}
