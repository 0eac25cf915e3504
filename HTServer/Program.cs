using System.ServiceProcess;
using HTServerServer;

namespace HTServer
{
    static class Program
    {
        /// <summary>
        /// The service's start: ProjectInstaller appends the service name to the command line,
        /// and it names the registry key the settings are read from.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Settings.SERVICE_NAME = args[0];
            }
            ServiceBase.Run(new HTServerService());
        }
    }
}
