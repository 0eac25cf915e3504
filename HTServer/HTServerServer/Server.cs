/*
 * Starts and stops the service's worker threads from the registry settings. Run loads the settings
 * and a log writer, then starts the TCP listener, folder watcher and HTTP watcher threads, each
 * only if it is enabled. When the listener is enabled, cordelDbOpen makes the watchers wait until
 * the listener thread has opened the Cordel database. Stop aborts or stops whatever was started.
 */
using System.Threading;
using HTServer;
using CordelDBLink;
using Logging;

namespace HTServerServer
{
	public class Server
    {
        private static FolderWatcher folderWatcher = new FolderWatcher();
        /// <summary>
        /// Starts signaled, so without a TCP listener the watchers start at once.
        /// </summary>
        public static ManualResetEvent cordelDbOpen = new ManualResetEvent(true);

        private Thread tcpListenerThread;
        private Thread folderWatcherThread;
        private Thread httpWatcherThread;

        private static HttpWatcher httpWatcher;

        // ReSharper disable once UnusedMember.Global
        public void Run()
        {
	        Settings.LoadSettingsFromReg();
	        Settings.logger.AddLogWriter(new FileWriter(Settings.GetLogPath()+"\\HtermLog.txt"), Logger.LogLevelDebug);

            httpWatcher = new HttpWatcher(Settings.GetHttpWatcherUrl(), Settings.GetTmpDirectory(),
                Settings.GetErrorDirectory(), Settings.GetHttpWatcherInterval());

                Cordel.SetLogger(Settings.logger);

            if (Settings.UseTcpListener())
            {
                // Cleared here and set again by cNettverk.StartServer once Cordel.OpenDB succeeds;
                // if the open fails, the later waits do not return.
                cordelDbOpen.Reset();
                Settings.logger.Write("Forsøker å starte Tcp-listener.", Logger.LogLevelDebug);
                tcpListenerThread = new Thread(cNettverk.StartServer);
                tcpListenerThread.IsBackground = true;
				tcpListenerThread.Start();
            }

            if (Settings.UseFolderWatcher())
            {
                cordelDbOpen.WaitOne(); // Venter på at cordel skal blir ck
                Settings.logger.Write("Forsøker å starte Folderwatcher.", Logger.LogLevelDebug);
                folderWatcherThread = new Thread(folderWatcher.StartWatcher);
                folderWatcherThread.IsBackground = true;
                folderWatcherThread.Start(); // Start underhuggerthread
            }

            if (Settings.UseHttpWatcher())
            {
                cordelDbOpen.WaitOne(); // Venter på at cordel skal blir ck
                Settings.logger.Write("HttpWatcher: Forsøker å starte HttpWatcher.", Logger.LogLevelDebug);
                httpWatcherThread = new Thread(httpWatcher.StartWatcher);
                httpWatcherThread.IsBackground = true;
                httpWatcherThread.Start(); // Start Underhuggerthread
            }


        }

        // ReSharper disable once UnusedMember.Global
        public void Stop()
        {
            if ((tcpListenerThread != null) && (tcpListenerThread.IsAlive))
            {
                // Aborting the listener thread runs the finally block in StartServer, which stops
                // the TcpListener and closes the Cordel database.
                tcpListenerThread.Abort();
            }

            if ((folderWatcherThread != null) && (folderWatcherThread.IsAlive))
            {
                folderWatcherThread.Abort();
            }

            // The HTTP watcher is stopped through its own method rather than by aborting its
            // thread.
            if (httpWatcherThread != null)
            {
                httpWatcher.StopWatcher();
            }

        }

    }
}
