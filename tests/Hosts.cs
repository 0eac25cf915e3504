/*
 * Starts and stops helper server processes on loopback ports for the tests: the engine's SQL
 * server executable under the repository, and a python FTP server. Each factory uses the given
 * port and folder, or else a free port and a new temp folder, and launches the process. The
 * constructor then blocks until a TCP connect to that port succeeds. Open and CreateCordel talk to
 * the engine server through Garrovia.Rdm, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Garrovia.Rdm;

namespace HTServer.Tests
{
    /// <summary>
    /// Loopback hosts the tests start: the engine stand-in's TCP server and Debian's FTP server.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Four levels up from the folder of the test assembly.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "../../../.."));

        public readonly int Port;
        public readonly string Folder;
        private readonly Process process;

        /// <summary>
        /// Polls up to 100 times at 100 ms intervals, so a server gets about 10 seconds to accept
        /// its first connection before the constructor throws.
        /// </summary>
        private Host(string fileName, string arguments, int port, string folder)
        {
            Port = port;
            Folder = folder;
            process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A successful connect returns at once, and the probe connection is closed by
                    // the using.
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException(fileName + " did not start on port " + port);
        }

        /// <summary>The engine stand-in's server, with a new data folder unless one is given.</summary>
        public static Host Engine(int port = 0, string folder = null)
        {
            port = port == 0 ? FreePort() : port;
            folder = folder ?? NewFolder();
            // The server takes the port and then the data folder as its two arguments.
            return new Host(Path.Combine(Root, "stubs/rdmsql/rdmsqlserver"), port + " " + folder, port, folder);
        }

        public static Host Ftp(string user, string password, int port = 0, string folder = null)
        {
            port = port == 0 ? FreePort() : port;
            folder = folder ?? NewFolder();
            return new Host("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + port + " -w -d " + folder +
                " -u " + user + " -P " + password, port, folder);
        }

        /// <summary>Creates the Cordel tables in a database of the engine, from CordelDBLink's schema.</summary>
        public void CreateCordel(string database)
        {
            using (var connection = Open(database))
            {
                // The schema file is split on ';'. In each piece, lines starting with "--" are
                // dropped and pieces left blank are skipped.
                foreach (var statement in File.ReadAllText(Path.Combine(Root, "CordelDBLink/cordel.sql")).Split(';'))
                {
                    var sql = string.Join("\n", Array.FindAll(statement.Split('\n'), l => !l.TrimStart().StartsWith("--")));
                    if (sql.Trim().Length > 0)
                        new RdmCommand(sql, connection).ExecuteNonQuery();
                }
            }
        }

        public RdmConnection Open(string database)
        {
            var connection = new RdmConnection("Database=" + database + ";Port=" + Port);
            connection.Open();
            return connection;
        }

        public static string NewFolder()
        {
            // The GUID's "N" form, 32 hex digits, gives each call its own folder under the temp
            // path.
            var folder = Path.Combine(Path.GetTempPath(), "htserver-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            // Binding port 0 makes the OS pick a port, which is read and released so the caller
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill runs only while the process is alive, so a second Dispose on the same Host does
            // nothing.
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
