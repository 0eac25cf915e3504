/*
 * Runs the TCP listener that hands incoming connections to KlientHandler. StartServer opens the
 * Cordel database, signals Server.cordelDbOpen, starts accepting and then blocks. On leaving,
 * whether through a socket error or a thread abort, it stops the listener and closes the database.
 * TilkoblingsHandler accepts each connection and re-arms the accept.
 */
#region

using System;
using System.Net.Sockets;
using System.Threading;
using CordelDBLink;
using HTServerServer;

#endregion

namespace HTServer
{
    class cNettverk
    {
        private static TcpListener ServerLytter;
        /// <summary>
        /// Counter for client names; it is incremented with Interlocked because accept callbacks
        /// run on thread-pool threads.
        /// </summary>
        private static int KlientNr = 0;
        private static bool _avbryt = false;
        public static bool Avbryt
        {
            get { return _avbryt; }
        }
        public static AutoResetEvent StoppServer = new AutoResetEvent(false);

        public static void StartServer()
        {
			Settings.logger.Write("Forsøker å åpne Cordel-database.", Logging.Logger.LogLevelDebug);
			// A return value of 0 is treated as success; any other value is logged and the
			// listener is never started.
			if (Cordel.OpenDB(Settings.CORDEL_PATH) == 0)
	            {
                // Set before the listener starts, which releases the watcher startup waiting in
                // Server.Run.
                Server.cordelDbOpen.Set();
				Settings.logger.Write("Cordeldatabasen åpnet og klar til bruk.", Logging.Logger.LogLevelNotice);

                try
	                {
	                    //Lagrer TCP lytter til jobb variablen for filoverføring
	                    ServerLytter = new TcpListener(Settings.SERVER_IP, Settings.SERVER_PORT);
	                    Console.WriteLine("Starter srv (Lytter) --> " + Settings.SERVER_IP + ":" + Settings.SERVER_PORT +
	                                      "\n\n");

	                    _avbryt = false;

	                    ServerLytter.Start(); // Start server
	                    ServerLytter.BeginAcceptTcpClient(TilkoblingsHandler, null);

						Settings.logger.Write("Tcp-listener startet og klar til bruk.", Logging.Logger.LogLevelNotice);

	                    // Holds this thread until StoppServer is signaled; meanwhile, connections
	                    // are served by the asynchronous accept callbacks.
	                    StoppServer.WaitOne();
	                }
	                catch (SocketException ex)
	                {
						Settings.logger.Write("cNettverk: Feil ved start av lyttetråd", Logging.Logger.LogLevelError);
						Settings.logger.Write("cNettverk: " + ex.Message, Logging.Logger.LogLevelError);
	                }
	                finally
	                {
	                    _avbryt = true;

						Settings.logger.Write("cNettverk: Server stopper...", Logging.Logger.LogLevelNotice);

	                    if (ServerLytter != null)
	                    {
	                        // Stopping the listener completes the pending accept, whose
	                        // EndAcceptTcpClient then throws ObjectDisposedException and ends the
	                        // accept chain.
	                        ServerLytter.Stop();
	                    }

						Settings.logger.Write("Lukker Cordeldatabase.", Logging.Logger.LogLevelDebug);
	                    Cordel.CloseDB();
	                }
            }
            else
            {
				Settings.logger.Write("Feil ved åpning av Cordel-database.", Logging.Logger.LogLevelError);

            }
        }


        private static void TilkoblingsHandler(IAsyncResult result)
        {
            TcpClient nyClient = null;

			Settings.logger.Write("Tcp-listner mottar data.", Logging.Logger.LogLevelDebug);

            try
            {
                nyClient = ServerLytter.EndAcceptTcpClient(result);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // Re-armed before the new client is handed off, so the next connection can be accepted
            // while this one is being set up.
            ServerLytter.BeginAcceptTcpClient(TilkoblingsHandler, null);

            // Connection eastablished 
            if (nyClient != null)
            {
                // Each client gets a name such as "PAKKSEDDEL1" or "PAKKSEDDEL2" from the shared
                // counter.
                new KlientHandler(nyClient, "PAKKSEDDEL" + Interlocked.Increment(ref KlientNr), Settings.CORDEL_PATH,
                                  Settings.SERVER_BUFFERSIZE, null);
            }
        }

    }
}
