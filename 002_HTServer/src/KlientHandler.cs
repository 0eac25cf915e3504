/*
 * Serves one TCP connection from a terminal on its own thread: after a handshake it loops over
 * length-prefixed commands, reads each announced packing-slip payload into memory, and hands it to
 * SaveImportData under a lock shared by every handler. Saving parses the payload with
 * FileParserGof, can first upload the raw text to an FTP server, then replays earlier failed
 * imports from the input directory before saving the current one to the database. When the
 * database save fails, the payload is written to a random file in the input directory for a later
 * connection to retry. FTP uploads work the same way with the output directory as their backlog.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CordelDBLink;
using Logging;

namespace HTServer
{
    public class KlientHandler
    {
        /// <summary>
        /// Owned by this handler; disposed when BehandleTilkobling ends.
        /// </summary>
        private TcpClient klient;
        /// <summary>
        /// Byte count from the most recent NetworkStream.Read, also printed when a transfer ends
        /// short.
        /// </summary>
        private int BytesLest;
        private int TotalBytesLest;
        /// <summary>
        /// Payload size announced by the terminal for the current CmdSendPakkseddel;
        /// Motta_Pakkseddel reads exactly this many bytes.
        /// </summary>
        private int DataLengde;
        private string ID;
        private int bufferSize;
        private byte[] buffer;
        private bool stopDataOverforing;
        private string EksportMappeSti;
        private CordelSaver Saver = new CordelSaver();
        /// <summary>
        /// Static, so saves from all concurrent connections run one at a time, including the replay
        /// and deletion of backlog files.
        /// </summary>
        private static readonly object LockThis = new object();

        /// <summary>
        /// The constructor starts the session thread itself and does not wait for it, so creating
        /// the object is enough to serve the client; the buffer defaults to 1024 bytes, and a null
        /// saver keeps the default CordelSaver.
        /// </summary>
        internal KlientHandler(TcpClient _client, string _id, string _eksportpath, int _buffsize = 1024, CordelSaver saver = null)
        {
            if (saver != null)
            {
                Saver = saver;
            }
            bufferSize = _buffsize;
            klient = _client;
            ID = _id;
            buffer = new byte[bufferSize];
            EksportMappeSti = _eksportpath;
            Thread TraadHandler = new Thread(new ThreadStart(BehandleTilkobling));
            TraadHandler.Start();
        }

        /// <summary>
        /// BehandleTilkobling kjører i egen tråd og mottar kommunikasjon fra Cordel Terminal.
        /// Metoden mottar liste med nye pakkseddler fra Cordel Terminal.
        /// </summary>
        public void BehandleTilkobling()
        {
            // Disposing the client here closes the connection on every exit path, including the
            // exceptions caught below.
            using (TcpClient Terminal = klient)
            {
                using (NetworkStream NS = klient.GetStream())
                using (BinaryReader BR = new BinaryReader(NS))
                {
                    try
                    {
                        // The first string must be the handshake command; otherwise nothing is
                        // answered and the connection is closed.
                        if (BR.ReadString() == "CmdKobletil")
                        {
                            using (BinaryWriter BW = new BinaryWriter(NS))
                            {
                                BW.Write("CmdOK");
                                Console.WriteLine(ID + ": Terminal tilkoblet.");
                                String Kommando = "";

                                while (Kommando != "CmdKoblefra")
                                {
                                    try
                                    {
                                        // BinaryReader.ReadString reads a length-prefixed string,
                                        // so the terminal is expected to send commands written by
                                        // a BinaryWriter.
                                        Kommando = BR.ReadString();
                                    }
                                    catch (Exception)
                                    {
                                        // Any read failure, such as the terminal vanishing, is
                                        // treated as an orderly disconnect so the loop ends.
                                        Kommando = "CmdKoblefra";
                                    }
                                    if (Kommando == "CmdSendPakkseddel")
                                    {
                                        int lengde;
                                        // The payload length arrives as a decimal string; a
                                        // non-number or a negative value ends the session instead
                                        // of reading an unknown amount.
                                        if (int.TryParse(BR.ReadString(), out lengde) && lengde >= 0)
                                        {
                                            // Reset per transfer so counters from a previous slip
                                            // on the same connection do not carry over.
                                            DataLengde = lengde;
                                            TotalBytesLest = 0;
                                            stopDataOverforing = false;
                                            Motta_Pakkseddel();
                                        }
                                        else
                                        {
                                            Console.WriteLine(ID + ": Ugyldig datalengde.");
                                            stopDataOverforing = true;
                                            Kommando = "CmdKoblefra";
                                        }
                                    }
                                    else if (Kommando == "CmdKoblefra")
                                        stopDataOverforing = true;
                                    else
                                        Console.WriteLine(ID + ": Ugyldig commando.");
                                } // End-while
                            } // End-using
                        } // End-if
                        else
                            Console.WriteLine(ID + ": Klarte ikke å koble til.");
                    } // End-try
                    catch (EndOfStreamException)
                    {
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine(ID + ": IOException: " + e.Message);
                    }


                }
            }
        }

        /// <summary>
        /// Leser forsendelser fra Cordel Terminal, og kaller metoden SaveImportData for å
        /// lagre dataene til Cordel-basen.
        /// </summary>
        private void Motta_Pakkseddel()
        {
            // The stream is not closed here: the connection carries further commands.
            NetworkStream NS = klient.GetStream();
            // Only the announced number of bytes is consumed, leaving later commands in the stream
            // for BehandleTilkobling.
            Console.WriteLine(ID + ": Mottar data.....");
            using (MemoryStream mData = new MemoryStream())
            {
                while (TotalBytesLest < DataLengde && !stopDataOverforing)
                {
                    // Each read asks for at most the bytes still owed; with DataLengde 2500 and a
                    // 1024 buffer the reads request 1024, 1024, then 452, so no bytes of the next
                    // command are consumed.
                    BytesLest = NS.Read(buffer, 0, Math.Min(buffer.Length, DataLengde - TotalBytesLest));
                    // A zero-byte read means the terminal closed the stream before sending
                    // everything.
                    if (BytesLest == 0)
                        break;
                    mData.Write(buffer, 0, BytesLest);
                    TotalBytesLest += BytesLest;
                }

                // Only a complete payload is saved; a DataLengde of 0 skips the loop and passes
                // this check with an empty stream.
                if (TotalBytesLest == DataLengde)
                {
                    lock (LockThis)
                    {
                        SaveImportData(mData, ID);
                    }
                }
                else
                    Console.WriteLine(ID + "FERDIG_ERROR... Feil :" + BytesLest.ToString());
            }
        }

        private void SaveImportData(MemoryStream mData, string id)
        {
            // Rewind, since the receive loop left the position at the end of the data.
            mData.Position = 0;
            HtermImport import ;
            Dictionary<HtermOrdre, List<HtermItem>> orderDictionary;
            // read all data from
            // documents created from terminal
            FileParser fileParser = new FileParserGof();
            // The payload is parsed before any FTP upload or database work, so a parser exception
            // leaves the stream unsaved and uploaded nowhere.
            orderDictionary = fileParser.Parse(mData, out import);

            // if there is ftpuploadsauthorization, then save a 
            // copy of original file to ftp server before other action is taken.
            if (Program.UseFtpUpload() && Program.GetFtpUploadUriString().Length > 0)
            {
                StreamReader sr = new StreamReader(mData);
                // Parsing moved the position, so the raw payload is re-read from the start as text
                // for the FTP copy.
                sr.BaseStream.Position = 0;
                string str = sr.ReadToEnd();
                UploadToFtp(str, Program.GetFtpUploadUriString());
            }
            

            try
            {
                // try to save existing data to Cordel database
                string[] files = Directory.GetFiles(Program.GetInputDirectory());

                if (files.Length > 0)
                {
                    Program.logger.Write("KlientHandler: Forsøker å lagre tidligere mottatte data til Cordel.", Logger.LogLevelNotice);
                    foreach (string filepath in files)
                    {
                        Program.logger.Write("KlientHandler: Lagrer fil: " + filepath, Logger.LogLevelDebug);
                        using (Stream importfile = new FileStream(filepath, FileMode.Open))
                        {
                            HtermImport oldImport;
                            FileParser oldParser = new FileParserGof();
                            Dictionary<HtermOrdre, List<HtermItem>> oldOrders = oldParser.Parse(importfile, out oldImport);
                            // Each backlog file is deleted only after its save returns; if a save
                            // throws, that file stays for the next attempt and the current payload
                            // is written out below.
                            Saver.SaveToCordel(oldOrders, oldImport);
                        }
                        File.Delete(filepath);
                    }
                }
                // Only reached when every backlog file was saved and removed.
                Saver.SaveToCordel(orderDictionary, import);
                
            }
            catch (CordelDbLinkSaveException)
            {
                // problem with saving to database
                // store current input to file for later saving.
                bool fileFree = false;
                string inputpath = "";
                while (!fileFree)
                {
                    // Random names are tried until one does not already exist, so an earlier saved
                    // payload is never overwritten.
                    inputpath = Path.Combine(Program.GetInputDirectory(), Path.GetRandomFileName());
                    if (!File.Exists(inputpath))
                    {
                        fileFree = true;
                    }
                }
                Program.logger.Write("KlientHandler: Lagrer input til fil: " + inputpath, Logger.LogLevelDebug);
                StreamReader sr = new StreamReader(mData);
                // Rewind again because the parser and any FTP read left the stream at its end.
                sr.BaseStream.Position = 0;
                File.WriteAllText(inputpath, sr.ReadToEnd());
            }
        }


        /// <summary>
        /// Uploads 'data' as text to ftp-server or creates a physical copy locally if
        /// unable to contact server.
        /// </summary>
        private static void UploadToFtp(string data, string uriString)
        {
            // The output directory holds copies of earlier failed uploads; they are retried before
            // the new data.
            string[] files = Directory.GetFiles(Program.GetOutputDirectory());
            if (files.Length > 0)
            {
                Program.logger.Write("Laster opp eksisterende filer til ftp.", Logger.LogLevelNotice);
            }
            foreach(string filepath in files)
            {
                try
                {
                    Program.logger.Write("Forsøker å laste opp fil: " + filepath, Logger.LogLevelDebug);
                    // Backlog files are sent with saveOnError false so a failed retry does not
                    // create a second copy; the file is deleted only on success.
                    if (_UploadToFtp(File.ReadAllText(filepath), uriString, false))
                    {
                        File.Delete(filepath);
                    }
                }
                catch (Exception e)
                    {
                        // A failure on one backlog file is logged and the loop moves on to the
                        // next.
                        Program.logger.Write("Exception ved upload av eksisterende fil: " + e.Message, Logger.LogLevelError);
                    }
            }
            Program.logger.Write("Forsøker å laste opp mottatte data til ftp.", Logger.LogLevelNotice);

            // The new data is uploaded with saveOnError true, so if the upload fails it is kept in
            // the output directory for the next call.
            _UploadToFtp(data, uriString, true);
        }
        private static bool _UploadToFtp(string data, string uriString, bool saveOnError)
        {
            bool success = false;
            try
            {
                // check preexisting and generate filename;
                // set name to same as UploadFile 
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Program.GetFtpUploadUri());
                // Lists the target directory so an unused file name can be chosen before
                // uploading.
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                string[] filedescriptions;
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    // One listing entry per line; trailing carriage returns stay, which matters
                    // little because names are matched with Contains.
                    filedescriptions = sr.ReadToEnd().Split('\n');
                }
                int sufix = 0;

                bool FilenameAvailable = false;
                string filename = Program.GetFtpUploadFileName();

                while (!FilenameAvailable)
                {
                    // Suffix 0 means the plain configured name; higher values append the number,
                    // for example a base name of pakk gives pakk1, pakk2, and so on.
                    if (sufix > 0)
                    {
                        filename = Program.GetFtpUploadFileName() + sufix.ToString();
                    }

                    FilenameAvailable = true;
                    for(int i = 0; i < filedescriptions.Length && FilenameAvailable != false; i++)
                    {
                        // A substring match marks the name as taken: with a listing of pakk and
                        // pakk1, pakk and pakk1 are rejected and the suffix ends at 2.
                        if(filedescriptions[i].Contains(filename))
                        {
                            FilenameAvailable = false;
                        }
                    }

                    if (!FilenameAvailable)
                    {
                        sufix++;
                    }
                }

                using (WebClient client = new WebClient())
                {
                    UriBuilder uriBuilder = new UriBuilder(uriString);
                    if (sufix > 0)
                    {
                        // The chosen suffix is appended to the path of the given URI, matching the
                        // name checked against the listing.
                        uriBuilder.Path += sufix.ToString();
                    }

                    // Only an ftp URI is uploaded; any other scheme sends nothing yet still
                    // reaches the success flag below.
                    if (uriBuilder.Scheme == Uri.UriSchemeFtp)
                    {
                        client.UploadString(uriBuilder.Uri, data);
                    }
                }

                // Success is set only when no exception occurred in the listing, the name search
                // or the upload.
                success = true;
                Program.logger.Write("Data lastet opp til ftp OK", Logger.LogLevelDebug);
            }
            catch (Exception e)
            {
                Program.logger.Write("Exception ved lagring til ftp: " + e.Message, Logger.LogLevelError);

                // if upload fails (normally if there is no communication with ftp),
                // an copy of file should be generated localy to be uploaded later.
                if (saveOnError)
                {
                    bool fileFree = false;
                    string inputpath = "";
                    // The same free-random-name search as in SaveImportData, here in the output
                    // directory that UploadToFtp retries on its next call.
                    while (!fileFree)
                    {
                        inputpath = Path.Combine(Program.GetOutputDirectory(), Path.GetRandomFileName());
                        if (!File.Exists(inputpath))
                        {
                            fileFree = true;
                        }
                    }
                    File.WriteAllText(inputpath, data);
                    Program.logger.Write("Eksportdata lagret til fil: " + inputpath, Logger.LogLevelDebug);
                }
            }
            // Returns false after any exception, which keeps the backlog file in UploadToFtp.
            return success;
        }
    }
}
