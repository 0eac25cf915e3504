/*
 * Runs the TCP listener side of the server and holds the command string constants. StartServer
 * opens the Cordel database, sets HTServerService.cordelDbOpen and starts a TcpListener. It then
 * blocks until StoppServer is signalled, after which it stops the listener and closes the
 * database. Each accepted connection goes through TilkoblingsHandler, which starts the next accept
 * and passes the client to a new KlientHandler with a numbered name. The _avbryt flag, read
 * through Avbryt, is false while the listener runs and becomes true once shutdown begins.
 */
using System;
using Logging;
using System.Net.Sockets;
using System.Threading;
using CordelDBLink;

namespace HTServer
{
    public class CommandoListe
    {
        public const string CmdOK = "CmdOK";
        public const string CmdAvbryt = "CmdAvbryt";
        public const string CmdKobletil = "CmdKobletil";
        public const string CmdKoblefra = "CmdKoblefra";
        /// <summary>
        /// The value differs from the constant's name in case, with a capital P.
        /// </summary>
        public const string CmdSendpakkseddel = "CmdSendPakkseddel";
    }

    class cNettverk
    {

        /// <summary>
        /// Counter shared by the accept callbacks, which run on pool threads, so it is raised with
        /// Interlocked.
        /// </summary>
        private static int KlientNr = 0;
        
        private static TcpListener ServerLytter = null;
        private static bool _avbryt = false;
        static public AutoResetEvent StoppServer =  new AutoResetEvent(false);
        public static bool Avbryt
        {
            get {
                return _avbryt;
            }
        }

        static public void StartServer()
        {
            Program.logger.Write("Forsøker å åpne Cordel-database.", Logger.LogLevelDebug);
            int res = Cordel.OpenDB(Program.CORDEL_PATH);
            // Only a return value of 0 counts as success. Otherwise cordelDbOpen is not set and no
            // listener is started.
            if (res == 0)
            {   
                HTServerService.cordelDbOpen.Set();
                Program.logger.Write("Cordeldatabasen åpnet og klar til bruk.", Logger.LogLevelNotice);

                try
                {

                    ServerLytter = new TcpListener(Program.SERVER_IP, Program.SERVER_PORT);

				    Console.WriteLine("Starter srv (Lytter) --> " + Program.SERVER_IP.ToString() + ":" + Program.SERVER_PORT.ToString() + "\n\n");
                    _avbryt = false;
                    ServerLytter.Start();
                    ServerLytter.BeginAcceptTcpClient(new AsyncCallback(TilkoblingsHandler), null);
                    Program.logger.Write("Tcp-listener startet og klar til bruk.", Logger.LogLevelNotice);
                    StoppServer.WaitOne();
                }
                catch (SocketException ex)
                {
                    // Only SocketException is caught here. Any other exception still runs the
                    // finally block and then leaves StartServer.
                    Program.logger.Write("cNettverk: Feil ved start av lyttetråd", Logger.LogLevelError);
                    Program.logger.Write("cNettverk: " + ex.Message, Logger.LogLevelError);
                }
                finally {
                    // Stopping the listener makes the pending accept end with an
                    // ObjectDisposedException in TilkoblingsHandler, which ends the chain of
                    // accepts.
                    _avbryt = true;
                    Program.logger.Write("cNettverk: Server stopper...", Logger.LogLevelNotice);
                    if(ServerLytter != null)
                    {
                        ServerLytter.Stop();
                    }
                    Program.logger.Write("Lukker Cordeldatabase.", Logger.LogLevelDebug);
                    Cordel.CloseDB();
                    
                }
            }
            else
            {
                Program.logger.Write("Feil ved åpning av Cordel-database.", Logger.LogLevelError);
            }
        }

        private static void TilkoblingsHandler(IAsyncResult result)
        {
            TcpClient tcpKlient = null;
            Program.logger.Write("Tcp-listner mottar data.", Logger.LogLevelDebug);
            try
            {
                tcpKlient = ServerLytter.EndAcceptTcpClient(result);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // The next accept starts before this client is handed on, so another connection can be
            // accepted while this one is set up.
            ServerLytter.BeginAcceptTcpClient(new AsyncCallback(TilkoblingsHandler), null);			
            
            if (tcpKlient != null)
            {
                // Client names run PAKKSEDDEL1, PAKKSEDDEL2 and so on, and they are unique within
                // one process.
                new KlientHandler(tcpKlient, "PAKKSEDDEL" + Interlocked.Increment(ref KlientNr), Program.CORDEL_PATH, Program.SERVER_BUFFERSIZE, null);
            }
        }
    }
}
