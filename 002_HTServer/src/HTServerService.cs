using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.Net.Sockets;
using Logging;
using CordelDBLink;

namespace HTServer
{
    public class HTServerService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        private Thread tcpListnerThread;
        private Thread folderWatcherThread;
        private Thread httpWatcherThread;
        private static FolderWatcher fw = new FolderWatcher();
        /// <summary>
        /// Starts signalled so the watchers start at once when no TCP listener is used. The
        /// listener thread sets it again once the database is open.
        /// </summary>
        public static ManualResetEvent cordelDbOpen = new ManualResetEvent(true);
        static HttpWatcher hw;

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
            this.CanShutdown=true;
            this.ServiceName = "HTServer";
        }

        #endregion

        public HTServerService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Program.LoadSettingsFromReg();
            Program.logger.AddLogWriter(new FileWriter(Program.GetLogPath()+"\\HtermLog.txt"), Logger.LogLevelDebug);
            
            // Created before the checks below, so hw exists even when the HTTP watcher is turned
            // off.
            hw = new HttpWatcher(Program.GetHttpWatcherUrl(), Program.GetTmpDirectory(), Program.GetErrorDirectory(), Program.GetHttpWatcherInterval());
            Cordel.SetLogger(Program.logger);

            if (Program.UseTcpListener())
            {
                // Cleared before the listener thread starts, so the WaitOne calls below hold the
                // folder and HTTP watchers back. They continue only after StartServer has opened
                // the database and set the event.
                cordelDbOpen.Reset();
                Program.logger.Write("Forsøker å starte Tcp-listener.", Logger.LogLevelDebug);
                tcpListnerThread = new Thread(new ThreadStart(cNettverk.StartServer));
                // A background thread does not keep the process alive once the service stops.
                tcpListnerThread.IsBackground = true;
                tcpListnerThread.Start();
            }

            if (Program.UseFolderWatcher())
            {
                cordelDbOpen.WaitOne();
                Program.logger.Write("Forsøker å starte Folderwatcher.", Logger.LogLevelDebug);
                folderWatcherThread = new Thread(new ThreadStart(fw.StartWathcer));
                folderWatcherThread.IsBackground = true;
                folderWatcherThread.Start();
            }

            if (Program.UseHttpWatcher())
            {
                cordelDbOpen.WaitOne();
                Program.logger.Write("HttpWatcher: Forsøker å starte HttpWatcher.", Logger.LogLevelDebug);
                httpWatcherThread = new Thread(new ThreadStart(hw.StartWatcher));
                httpWatcherThread.IsBackground = true;
                httpWatcherThread.Start();
            }
        }

        protected override void OnStop()
        {
            if (tcpListnerThread != null && tcpListnerThread.IsAlive == true)
            {
                tcpListnerThread.Abort();
            }

            if (folderWatcherThread != null && folderWatcherThread.IsAlive == true)
            {
                folderWatcherThread.Abort();
            }

        }
    }
}
