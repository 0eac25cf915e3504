using System.Threading;
using HTServer;
using CordelDBLink;
using Logging;

namespace HTServerServer
{
	public class Server
    {
        private static FolderWatcher fw = new FolderWatcher();
        public static ManualResetEvent cordelDbOpen = new ManualResetEvent(true);

        private Thread tcpListnerThread;
        private Thread folderWatcherThread;
        private Thread httpWatcherThread;

        private static HttpWatcher hw;

        // ReSharper disable once UnusedMember.Global
        public void Run()
        {
	        // Settings must be loaded first, since every step below reads them, including the log
	        // path.
	        Settings.LoadSettingsFromReg();
	        Settings.logger.AddLogWriter(new FileWriter(Settings.GetLogPath()+"\\HtermLog.txt"), Logger.LogLevelDebug);

            hw = new HttpWatcher(Settings.GetHttpWatcherUrl(), Settings.GetTmpDirectory(),
                Settings.GetErrorDirectory(), Settings.GetHttpWatcherInterval());

                Cordel.SetLogger(Settings.logger);

            if (Settings.UseTcpListener())
            {
                // Resetting the event makes the watchers below wait until the TCP listener thread
                // has opened the database and set it again.
                cordelDbOpen.Reset();
                Settings.logger.Write("Forsøker å starte Tcp-listener.", Logger.LogLevelDebug);
                tcpListnerThread = new Thread(cNettverk.StartServer);
                tcpListnerThread.IsBackground = true;
				tcpListnerThread.Start();
            }

            if (Settings.UseFolderWatcher())
            {
                // If the database never opens, this wait never returns and no watcher is started.
                cordelDbOpen.WaitOne(); // Venter på at cordel skal blir ck
                Settings.logger.Write("Forsøker å starte Folderwatcher.", Logger.LogLevelDebug);
                folderWatcherThread = new Thread(fw.StartWathcer);
                folderWatcherThread.IsBackground = true;
                folderWatcherThread.Start(); // Start underhuggerthread
            }

            if (Settings.UseHttpWatcher())
            {
                cordelDbOpen.WaitOne(); // Venter på at cordel skal blir ck
                Settings.logger.Write("HttpWatcher: Forsøker å starte HttpWatcher.", Logger.LogLevelDebug);
                httpWatcherThread = new Thread(hw.StartWatcher);
                httpWatcherThread.IsBackground = true;
                httpWatcherThread.Start(); // Start Underhuggerthread
            }


        }

        // ReSharper disable once UnusedMember.Global
        public void Stop()
        {
            if ((tcpListnerThread != null) && (tcpListnerThread.IsAlive))
            {
                tcpListnerThread.Abort();
            }

            if ((folderWatcherThread != null) && (folderWatcherThread.IsAlive))
            {
                folderWatcherThread.Abort();
            }

            if (httpWatcherThread != null)
            {
                hw.StopWatcher();
            }

        }

    }
}
