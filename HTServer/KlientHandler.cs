/*
 * Serves one TCP terminal connection on its own thread, which the constructor starts. Both sides
 * send length-prefixed strings with BinaryReader and BinaryWriter. The client sends CmdKobletil
 * and gets CmdOK back, then sends commands until CmdKoblefra or a read failure. CmdSendPakkseddel
 * is followed by a decimal byte count and then that many raw bytes. SaveImportData parses a
 * complete package, optionally uploads it to FTP, and saves it to Cordel under a lock shared by
 * all handlers. Before each save it retries files left from earlier failed saves, and if saving
 * fails it writes the current package to a new file for a later retry.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Net;
using System.Threading;

using CordelDBLink;
using HTServerServer;
using Logging;

namespace HTServer
{
    public class KlientHandler
    {
        TcpClient klient;
        int BytesLest = 0; //For telling teller, hvor mye som har blitt lest
        int TotalBytesLest = 0; //For telling, teller mye som har blitt lest totalt
        /// <summary>
        /// Byte count of the current package, taken from the string the client sends after
        /// CmdSendPakkseddel.
        /// </summary>
        int DataLengde = 0;
        string ID = "";
        int bufferSize=0;
        /// <summary>
        /// Replaced by the constructor's saver argument when one is given.
        /// </summary>
        CordelSaver Saver = new CordelSaver();
        static readonly object saveLock = new object(); //Felles for alle terminaler, så bare én lagrer om gangen

        //Lagringsbuffer
        byte[] buffer;

        string EksportMappeSti = "";
        /// <summary>
        /// Reset to false before each package and checked by the read loop in Motta_Pakkseddel.
        /// </summary>
        bool stopDataOverforing = false;

        //Kommandoer som kan brukes i mellom klientprogram og HTServer
        public class CommandoListe {
            public const string CmdOK = "CmdOK";
            public const string CmdAvbryt = "CmdAvbryt";
            public const string CmdKobletil = "CmdKobletil";
            public const string CmdKoblefra = "CmdKoblefra";
            public const string CmdSendpakkseddel = "CmdSendPakkseddel";
        }


        internal KlientHandler(TcpClient _client, string _id, string _eksportpath, int _buffsize = 1024, CordelSaver saver=null)
        {
            if (saver != null)
                Saver = saver;

            bufferSize = _buffsize;
            klient = _client;
            ID = _id;

            // The buffer must exist before the thread starts, because Motta_Pakkseddel reads into
            // it.
            buffer = new byte[bufferSize];
            EksportMappeSti = _eksportpath;
            
            //Start klient prosessen i en ny tråd (for å ta seg av flere klienter)
            Thread klientTråd = new Thread(BehandleTilkobling);
            // Started only after every field is set, because the thread reads them. A new Thread
            // is a foreground thread by default, so it keeps the process alive until the
            // connection ends.
            klientTråd.Start();
            
        }

        public void BehandleTilkobling()
        {
            
            // Disposing the reader closes the network stream, and disposing klient closes the
            // socket, so both are released however the handler ends.
            using (klient)
            using (BinaryReader Lesere = new BinaryReader(klient.GetStream()))
            {
                try
                {
                    //Forventer at klienten sender commandoen "CmdKobletil".. I så fall fortsetter vi behandlingen...
                    if (Lesere.ReadString() == CommandoListe.CmdKobletil)
                    {
                        
                        // Created only after a valid CmdKobletil, so a client that opens with
                        // anything else gets no reply before the connection closes.
                        using (BinaryWriter Skriver = new BinaryWriter(klient.GetStream()))
                        {
                            //Send melding om at tilkoblingen var OK (Terminal forventer OK før databehandling)
                            Skriver.Write(CommandoListe.CmdOK);
                            Settings.logger.Write("KlientHandler: Terminal tilkoblet.", Logger.LogLevelDebug);

                            string mottattKommando = "";

                            //Fortsett kommunikasjonen til det kommer en CmdKoblefra melding fra klient. Gjenta CmdKobletil commandoer er en mulighet (uten at tilkoblingen lukkes)
                            while (mottattKommando != CommandoListe.CmdKoblefra)
                            {
                                //Finn neste kommando
                                try
                                {
                                    // Any exception from this read is treated as a disconnect,
                                    // which ends the loop without logging.
                                    mottattKommando = Lesere.ReadString();
                                }
                                catch
                                {
                                    //Lost conncetion
                                    mottattKommando = CommandoListe.CmdKoblefra;    //Lar som om klienten koblet fra..
                                }

                                if (mottattKommando == CommandoListe.CmdSendpakkseddel)
                                {
                                    //Ta i mot data og lagre til fil
                                    DataLengde = int.Parse(Lesere.ReadString());
                                    TotalBytesLest = 0;
                                    stopDataOverforing = false;
                                    // Runs synchronously on this thread, so the next command is
                                    // read only after the package has been received and saved.
                                    Motta_Pakkseddel();
                                }
                                else if (mottattKommando == CommandoListe.CmdKoblefra)
                                {
                                    stopDataOverforing = true;      //Si ifra at vi avslutter    
                                }
                                else
                                {
                                    // Unknown commands are logged and ignored, and the loop waits
                                    // for the next command.
                                    Settings.logger.Write("KlientHandler: Ugyldig commando." + mottattKommando, Logger.LogLevelDebug);
                                }
                            }
                        }
                    }
                    else
                        Settings.logger.Write("KlientHandler: Klarte ikke å koble til.", Logger.LogLevelDebug);
                    
                }
                catch (EndOfStreamException)
                {
                }
                catch (FormatException e)
                {
                    Settings.logger.Write("KlientHandler: FormatException: " + e.Message, Logger.LogLevelDebug);
                }
                catch (SocketException e)
                {
                    Settings.logger.Write("KlientHandler: SocketException: " + e.Message, Logger.LogLevelDebug);
                    Settings.logger.Write("KlientHandler: ErrorCode: " + e.ErrorCode, Logger.LogLevelDebug);
                }
                catch (IOException e)
                {
                    Settings.logger.Write("KlientHandler: IOException: "+e.Message, Logger.LogLevelDebug);
                    
                    if (e.InnerException != null)
                    {
                        Settings.logger.Write("KlientHandler: InnerException (type): " + e.InnerException.GetType().ToString(), Logger.LogLevelDebug);
                        Settings.logger.Write("KlientHandler: InnerException (message): " + e.InnerException.Message, Logger.LogLevelDebug);
                    }
                }
            }
            
        }

        private void Motta_Pakkseddel()
        {
            //Strømmen lukkes ikke her: tilkoblingen bærer flere kommandoer etter pakkseddelen
            NetworkStream nstream = klient.GetStream();
            Settings.logger.Write("KlientHandler: Mottar data.....", Logger.LogLevelDebug);
            using (MemoryStream dataStream = new MemoryStream())
            {
                while (TotalBytesLest < DataLengde && !stopDataOverforing)
                {
                    // Math.Min stops the read at the end of the package so that it never takes
                    // bytes of the next command. With DataLengde 2500 and a 1024-byte buffer, the
                    // reads ask for 1024, 1024 and then 452 bytes.
                    BytesLest = nstream.Read(buffer, 0, Math.Min(buffer.Length, DataLengde - TotalBytesLest));
                    // Zero means the remote side closed the stream, so TotalBytesLest stays below
                    // DataLengde and the package is dropped.
                    if (BytesLest == 0)
                        break;
                    dataStream.Write(buffer, 0, BytesLest);
                    TotalBytesLest = TotalBytesLest + BytesLest;
                }

                //Hvis man kom ut av while, med intakt data.. Lagre...
                if (TotalBytesLest == DataLengde)
                {
                    //Lessync
                    lock (saveLock)
                    {
                        SaveImportData(dataStream,ID);
                    }
                }
                else
                {
                    Settings.logger.Write("KlientHandler: FERDIG_ERROR... Feil :" + BytesLest.ToString(), Logger.LogLevelDebug);
                }
            }
        }

        //Metoden tolker innkommende eksportfiler
        private void SaveImportData(MemoryStream mData, string id)
        {
            //Reset posisjon
            mData.Position = 0;

            HtermImport import;
            
            //Parse fil
            IFileParser parser = new FileParserGof();
            
            var dictionary = parser.Parse(mData, out import);
            
            //Send til FTP hvis skulle det være nødvendig
            
            if (Settings.UseFtpUpload() && Settings.GetFtpUploadUriString().Length > 0)
            {
                // The initializer moves the position back to 0 after parsing, and the whole
                // package is read as text. The reader is not disposed, because that would also
                // close mData, which is read again in the catch below.
                UploadToFtp(new StreamReader(mData) { BaseStream = { Position = 0 } }.ReadToEnd(), Settings.GetFtpUploadUriString());
            }

            //Prøv å lagre..
            try
            {  
                //Først laste opp eksisterende filer
                var files = Directory.GetFiles(Settings.GetInputDirectory());

                if (files.Length > 0)
                {
                    Settings.logger.Write("KlientHandler: Forsøker å lagre tidligere mottatte data til Cordel.", Logger.LogLevelNotice);
                    
                    foreach (var item in files)
                    {
                        Settings.logger.Write("KlientHandler: Lagrer fil: " + item, Logger.LogLevelDebug);
                        using (Stream stream = new FileStream(item, FileMode.Open))
                        {
                            HtermImport import2;
                            IFileParser parser2 = new FileParserGof();
                            var dictionary2 = parser2.Parse(stream, out import2);

                            Saver.SaveToCordel(dictionary2, import2);
                        }
                        // Deleted only after SaveToCordel returned without throwing, so a failed
                        // file stays for another attempt.
                        File.Delete(item);
                    }
                }

                Saver.SaveToCordel(dictionary, import);
            }
            catch(CordelDbLinkSaveException)
            {
                //Lagre data til fil
                bool newName = false;
                string filename = "";
                // Draws random names until one is not already taken in the input directory.
                while (!newName)
                {
                    filename = Path.Combine(Settings.GetInputDirectory(), Path.GetRandomFileName());
                    if (!File.Exists(filename))
                        newName = true;
                }
                Settings.logger.Write("KlientHandler: Lagrer input til fil: " + filename, Logger.LogLevelDebug);

                StreamReader reader = new StreamReader(mData);
                // Rewound because parsing and the FTP read moved the position. The text written
                // here is parsed again by the retry loop above when the next package arrives.
                reader.BaseStream.Position = 0;
                File.WriteAllText(filename, reader.ReadToEnd());
            }
            
        }

        //Upload data to ftp
        private static void UploadToFtp(string data, string uriString)
        {
            
            // The output directory holds data from earlier uploads that failed; they are sent
            // before the current data.
            var eksisterendeFiler = Directory.GetFiles(Settings.GetOutputDirectory());
            if (eksisterendeFiler.Length != 0)
            {
                Settings.logger.Write("Laster opp eksisterende filer til ftp.", Logger.LogLevelNotice);

            }
            foreach (var item in eksisterendeFiler)
            {
                try
                {
                    Settings.logger.Write("Forsøker å laste opp fil: " + item, Logger.LogLevelDebug);
                    // saveOnError is false here, so a failed retry leaves the file where it is
                    // instead of copying it to a new file.
                    if (_UploadToFtp(File.ReadAllText(item), uriString, false))
                    {
                        File.Delete(item);
                    }
                }
                catch (Exception ex)
                {
                    Settings.logger.Write("Exception ved upload av eksisterende fil: " + ex.Message, Logger.LogLevelError);
                }

            }

            Settings.logger.Write("Forsøker å laste opp mottatte data til ftp.", Logger.LogLevelNotice);
            // saveOnError is true, so if this upload fails the current data is written to the
            // output directory for a later retry.
            _UploadToFtp(data, uriString, true);

        }

        private static bool _UploadToFtp(string data, string uriString, bool saveOnError)
        {
            bool result = false;
            try
            {
                //Sjekk om fil ikke allerede eksisterer
                FtpWebRequest listFilesRequest = (FtpWebRequest)WebRequest.Create(Settings.GetFtpUploadUri());
                listFilesRequest.Method = WebRequestMethods.Ftp.ListDirectory;  // "NLST";      // NLST eller LIST

                string[] names;
                using (FtpWebResponse response = (FtpWebResponse)listFilesRequest.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader sr = new StreamReader(responseStream))
                {
                    // One entry per line; a trailing carriage return may remain, which does not
                    // affect the Contains checks below.
                    names = sr.ReadToEnd().Split('\n');
                }

                int fileExistCount = 0;
                string fileName = Settings.GetFtpUploadFileName();
                bool newFilenameFound = false;

                // Picks the first free suffix. With base name "pakk" and a listing that holds
                // "pakk" and "pakk1", count 0 and 1 are taken, so the loop ends with "pakk2".
                // Contains matches substrings, so the base name counts as taken whenever any
                // listed name contains it.
                while (!newFilenameFound)
                {
                    if (fileExistCount > 0)
                        fileName = Settings.GetFtpUploadFileName() + fileExistCount.ToString();

                    newFilenameFound = true;
                    for (int i = 0; i < names.Length && newFilenameFound; i++)
                    {
                        if (names[i].Contains(fileName))
                        {
                            newFilenameFound = false;
                        }
                    }

                    if (!newFilenameFound)
                        fileExistCount++;

                }

                using (WebClient client = new WebClient())
                {
                    //Append gyldig filnavn
                    UriBuilder builder = new UriBuilder(uriString);
                    // The counter is appended to the path of uriString, not to
                    // GetFtpUploadFileName, so the free name is found with one setting and applied
                    // to the other.
                    if (fileExistCount > 0)
                        builder.Path = builder.Path + fileExistCount.ToString();

                    // Data is sent only when the URI scheme is ftp.
                    if(builder.Scheme=="ftp")
                        client.UploadString(builder.Uri, data);

                }
                // Reached only when the listing and the upload completed without an exception.
                result = true;
                Settings.logger.Write("Data lastet opp til ftp OK", Logger.LogLevelDebug);
            }
            catch (Exception ex)
            {
                Settings.logger.Write("Exception ved lagring til ftp: " + ex.Message, Logger.LogLevelError);

                //Lagre data til fil
                if (saveOnError)
                {
                    bool newName = false;
                    string filename = "";
                    while (!newName)
                    {
                        // Draws random names until one is not already taken in the output
                        // directory.
                        filename = Path.Combine(Settings.GetOutputDirectory(), Path.GetRandomFileName());
                        if (!File.Exists(filename))
                            newName = true;
                    }

                    File.WriteAllText(filename, data);
                    Settings.logger.Write("Eksportdata lagret til fil: " + filename, Logger.LogLevelDebug);
                }
            }

            return result;
        }
    }
}
