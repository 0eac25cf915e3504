/*
 * Runs the HTServer Server in-process with its settings saved to the registry, and drives it the
 * way terminals, a watched folder, an HTTP source and an FTP target would. RunningServer starts an
 * engine server on port 21555, creates the schema in the "cordel" database and clears the server's
 * working folders under ApplicationData. It then saves Config and starts Server. Tests wait for
 * lines in the server's log file, then query the database through Scalar and Count. Dispose stops
 * the server, waits for its closing log line and kills the engine, so the next test can start a
 * fresh engine on the same port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HTServerConfig;
using HTServerServer;
using Xunit;

namespace HTServer.Tests
{
    /// <summary>
    /// Runs HTServer's Server as the service does, against the engine stand-in on its default
    /// port, with its settings in the registry under a test service's name.
    /// </summary>
    public sealed class RunningServer : IDisposable
    {
        public const string Service = "HTServerTest";
        /// <summary>
        /// The In, Out, Tmp and Error folders under this path are cleared in the constructor. Tests
        /// count the files left in them.
        /// </summary>
        public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HTServer");

        public readonly Host Engine;
        public readonly Config Config;
        public readonly string WatchFolder = Host.NewFolder();
        public readonly string LogPath = Host.NewFolder();
        private readonly Server server = new Server();

        /// <summary>
        /// configure edits the defaults before they are saved. beforeStart receives the watch
        /// folder so files can be placed there before the server starts.
        /// </summary>
        public RunningServer(Action<Config> configure, Action<string> beforeStart = null)
        {
            // The port is fixed so that a test can kill the engine and start a new one the server
            // reaches again.
            Engine = Host.Engine(21555);
            Engine.CreateCordel("cordel");
            foreach (var folder in new[] { "In", "Out", "Tmp", "Error" })
                if (Directory.Exists(Path.Combine(Data, folder))) Directory.Delete(Path.Combine(Data, folder), true);
            Config = new Config
            {
                ServerIp = "127.0.0.1", ServerPort = Host.FreePort().ToString(), CordelPath = "cordel", LogPath = LogPath,
                FtpUploadHost = "", FtpUploadPort = "", FtpUploadUsername = "", FtpUploadPassword = "",
                FtpUploadRemotePath = "", FtpUploadFilename = "htdata.txt", FolderWatcherPath = WatchFolder,
                FolderWathcerFilter = "*", HttpWatcherUrl = "", HttpWatcherInterval = "500"
            };
            // configure runs after all defaults are set, so it can override any of them.
            configure(Config);
            new ConfigManager(Service).SaveToRegistry(Config);
            if (beforeStart != null) beforeStart(WatchFolder);
            // The service name matches the one the config was saved under, and it is set before
            // Run.
            Settings.SERVICE_NAME = Service;
            server.Run();
        }

        public int Port { get { return int.Parse(Config.ServerPort); } }

        public string Log { get { return File.ReadAllText(Path.Combine(LogPath, "HtermLog.txt")); } }

        /// <summary>
        /// Each call opens its own connection to "cordel" and disposes it afterwards.
        /// </summary>
        public object Scalar(string sql)
        {
            using (var connection = Engine.Open("cordel"))
                return new Garrovia.Rdm.RdmCommand(sql, connection).ExecuteScalar();
        }

        public long Count(string sql)
        {
            return Convert.ToInt64(Scalar(sql));
        }

        public void Stop()
        {
            server.Stop();
            // Waits up to the default 30 seconds for the server's closing line in the log.
            Wait(() => Log.Contains("Lukker Cordeldatabase."));
        }

        public void Dispose()
        {
            try
            {
                Stop();
            }
            finally
            {
                Engine.Dispose();
            }
        }

        public static void Wait(Func<bool> done, int seconds = 30)
        {
            // Checks done every 200 ms and asserts only when it is still false. done therefore
            // gets one more check after the deadline passes during a sleep, before the "timed out"
            // failure.
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
                Assert.True(DateTime.Now < end, "timed out");
        }

        /// <summary>A terminal's upload of packages on one connection in KlientHandler's protocol; returns once the server has handled them.</summary>
        public void Upload(params string[] packages)
        {
            // BinaryWriter.Write(string) sends a length-prefixed UTF-8 string, which carries the
            // commands and the package length as decimal text. Write(byte[]) sends the package
            // bytes with no prefix.
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                var stream = client.GetStream();
                var writer = new BinaryWriter(stream);
                writer.Write("CmdKobletil");
                // The server must answer the connect command before any package is sent.
                Assert.Equal("CmdOK", new BinaryReader(stream).ReadString());
                foreach (var bytes in packages.Select(Encoding.UTF8.GetBytes))
                {
                    writer.Write("CmdSendPakkseddel");
                    // The length is the UTF-8 byte count, not the char count, so packages with
                    // non-ASCII text are framed correctly.
                    writer.Write(bytes.Length.ToString());
                    writer.Write(bytes);
                }
                writer.Write("CmdKoblefra");
                writer.Flush();
                // Reading until Read returns 0 waits for the server to close the connection, which
                // is how Upload knows every package has been handled.
                while (stream.Read(new byte[16], 0, 16) > 0) { }
            }
        }

        public static string Gof(int ordreNr, string vareNr)
        {
            // For example, Gof(55, "V-TCP1") yields the lines "100055" and "2000V-TCP1" among the
            // fixed ones. Tests find rows by that item number.
            return "0000\n3346\nFra terminal\n0001\n1000" + ordreNr + "\n10027\n2000" + vareNr + "\n20012.5\n0002\n9999\n";
        }
    }

    public class ServerJobTests
    {
        [Fact]
        public void StartReadsTheRegistryOpensTheDatabaseAndStartsWhatTheSwitchesSay()
        {
            // The HTTP watcher points at an unused port with a 60-second interval, so it starts
            // but does nothing during the test. The folder watcher stays off.
            var server = new RunningServer(c => { c.UseHttpWathcer = true; c.HttpWatcherUrl = "http://127.0.0.1:" + Host.FreePort() + "/"; c.HttpWatcherInterval = "60000"; });
            try
            {
                RunningServer.Wait(() => server.Log.Contains("Tcp-listener startet og klar til bruk."));
                Assert.Contains("Cordeldatabasen åpnet og klar til bruk.", server.Log);
                Assert.Contains("HttpWatcher: Forsøker å starte HttpWatcher.", server.Log);
                Assert.DoesNotContain("Folderwatcher", server.Log);
            }
            finally
            {
                server.Dispose();
            }
            // Once Dispose has stopped the server, its listener must be closed and a connect
            // refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", server.Port));
        }

        [Fact]
        public void TerminalUploadIsSavedAndAFailedSaveIsKeptForTheNextUpload()
        {
            using (var server = new RunningServer(c => { }))
            {
                RunningServer.Wait(() => server.Log.Contains("Tcp-listener startet"));
                server.Upload(RunningServer.Gof(55, "V-TCP1"));
                Assert.Equal(1, server.Count("select count(*) from htermitem where varenr = 'V-TCP1'"));

                // The folder is kept so the restarted engine opens the same data.
                string folder = server.Engine.Folder;
                server.Engine.Dispose();
                server.Upload(RunningServer.Gof(56, "V-TCP2"));
                Assert.Single(Directory.GetFiles(Path.Combine(RunningServer.Data, "In")));

                using (var engine = Host.Engine(21555, folder))
                {
                    server.Upload(RunningServer.Gof(57, "V-TCP3"));
                    Assert.Equal(2, server.Count("select count(*) from htermitem where varenr in ('V-TCP2', 'V-TCP3')"));
                    Assert.Empty(Directory.GetFiles(Path.Combine(RunningServer.Data, "In")));
                }
            }
        }

        /// <summary>
        /// "mange" is not a number, so the server must end that connection alone and still save
        /// both packages sent back to back on a later connection.
        /// </summary>
        [Fact]
        public void PackagesSentBackToBackOnOneConnectionAreAllSavedAndABadLengthEndsOnlyItsConnection()
        {
            using (var server = new RunningServer(c => { }))
            {
                RunningServer.Wait(() => server.Log.Contains("Tcp-listener startet"));
                using (var client = new TcpClient("127.0.0.1", server.Port))
                {
                    var writer = new BinaryWriter(client.GetStream());
                    writer.Write("CmdKobletil");
                    writer.Write("CmdSendPakkseddel");
                    writer.Write("mange");
                    // Read returns 0 once the server has closed the bad connection.
                    while (client.GetStream().Read(new byte[16], 0, 16) > 0) { }
                }
                server.Upload(RunningServer.Gof(58, "V-ONE1"), RunningServer.Gof(59, "V-ONE2"));
                Assert.Equal(2, server.Count("select count(*) from htermitem where varenr in ('V-ONE1', 'V-ONE2')"));
            }
        }

        [Fact]
        public void AFileThatFailsOnTheWorkerThreadIsLoggedAndLeftInPlace()
        {
            // The one-line file is in the watch folder before the server starts. Saving it must
            // fail with a logged exception and leave the file where it was.
            using (var server = new RunningServer(c => c.UseFolderWatcher = true, folder => File.WriteAllText(Path.Combine(folder, "short.txt"), "0000\n")))
            {
                RunningServer.Wait(() => server.Log.Contains("Exception ved lagring av fil"));
                Assert.True(File.Exists(Path.Combine(server.WatchFolder, "short.txt")));
            }
        }

        [Fact]
        public void HttpWatcherImportsTheServedFileAndLeavesNothingForAnEmptyAnswer()
        {
            int port = Host.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            int requests = 0;
            var serving = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        // Only the first request gets a package, and later ones get an empty body.
                        // Interlocked matters because the test thread reads requests.
                        var body = Interlocked.Increment(ref requests) == 1 ? Encoding.UTF8.GetBytes(RunningServer.Gof(60, "V-HTTP")) : new byte[0];
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (HttpListenerException) { }
                }
            }) { IsBackground = true };
            serving.Start();
            try
            {
                using (var server = new RunningServer(c => { c.UseHttpWathcer = true; c.HttpWatcherUrl = "http://127.0.0.1:" + port + "/orders"; c.HttpWatcherInterval = "2000"; }))
                {
                    // Waiting for three requests, at least 4 seconds at a 2000 ms interval,
                    // ensures empty answers were handled too. They must leave nothing in Tmp.
                    RunningServer.Wait(() => requests >= 3);
                    RunningServer.Wait(() => server.Count("select count(*) from htermitem where varenr = 'V-HTTP'") == 1);
                    Assert.Empty(Directory.GetFiles(Path.Combine(RunningServer.Data, "Tmp")));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void FtpUploadTakesAFreeNameAndKeepsWhatCouldNotBeSent()
        {
            using (var ftp = Host.Ftp("ht", "secret"))
            using (var server = new RunningServer(c =>
            {
                c.UseFtpUpload = true; c.FtpUploadHost = "127.0.0.1"; c.FtpUploadPort = ftp.Port.ToString();
                c.FtpUploadUsername = "ht"; c.FtpUploadPassword = "secret";
            }))
            {
                RunningServer.Wait(() => server.Log.Contains("Tcp-listener startet"));
                server.Upload(RunningServer.Gof(70, "V-FTP1"));
                server.Upload(RunningServer.Gof(71, "V-FTP2"));
                // Names sort so that "htdata.txt" comes before "htdata.txt1".
                Assert.Equal(new[] { "htdata.txt", "htdata.txt1" }, Directory.GetFiles(ftp.Folder).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Contains("V-FTP2", File.ReadAllText(Path.Combine(ftp.Folder, "htdata.txt1")));

                // Killing the FTP process early is harmless at the end of the using, because
                // Dispose skips a process that has already exited.
                ftp.Dispose();
                server.Upload(RunningServer.Gof(72, "V-FTP3"));
                Assert.Single(Directory.GetFiles(Path.Combine(RunningServer.Data, "Out")));

                // The same port and folder let the server reach the restarted FTP server and the
                // test count every file.
                using (var again = Host.Ftp("ht", "secret", ftp.Port, ftp.Folder))
                {
                    server.Upload(RunningServer.Gof(73, "V-FTP4"));
                    // The four files are the two earlier ones, the one kept in Out for V-FTP3, and
                    // V-FTP4.
                    Assert.Equal(4, Directory.GetFiles(ftp.Folder).Length);
                    Assert.Empty(Directory.GetFiles(Path.Combine(RunningServer.Data, "Out")));
                }
            }
        }
    }
}
