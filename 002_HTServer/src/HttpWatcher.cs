/*
 * Polls a URL on a timer and imports whatever it returns. Downloads land in DownloadDir under
 * random file names. StartWatcher first imports the files already in that folder, each on its own
 * thread, and only then starts the timer. The timer's ProcessUrl callback downloads, removes empty
 * results and hands the rest to FileHandlerFactory and a FileHandler.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;

namespace HTServer
{
    public class HttpWatcher
    {
        private string Url;
        private string DownloadDir;
        private string ErrorDir;
        private int Interval;
        private Timer IntervalTimer;

        public HttpWatcher(string url, string downloadDir, string errorDir, int interval)
        {
            this.Url = url;
            this.DownloadDir = downloadDir;
            this.ErrorDir = errorDir;
            this.Interval = interval;
            // The timer is created without a due time, so it does not fire until StartWatcher
            // calls Change.
            IntervalTimer = new Timer(new TimerCallback(ProcessUrl));
        }
        
        public void StartWatcher()
        {
            try
            {
                // Every file in the folder is tried, with no name filter. Leftover files, such as
                // those whose save failed on an earlier run, are picked up here.
                string[] existingFile = Directory.GetFiles(DownloadDir);
                if (existingFile.Length > 0)
                {
                    Program.logger.Write("HttpWatcher: Forsøker å lese eksisterende filer.", Logging.Logger.LogLevelNotice);
                    foreach (string fileName in existingFile)
                    {
                        Program.logger.Write("HttpWatcher: Tolker fil: " + fileName, Logging.Logger.LogLevelDebug);
                        try
                        {
                            FileHandler fileHandler = FileHandlerFactory.CreateHandlerFromFile(fileName);
                            fileHandler.ProcessFileAsync();
                        }
                        catch (Exception ex)
                        {
                            Program.logger.Write("HttpWatcher: Exception ved parsing av eksisterende fil: " + ex.Message, Logging.Logger.LogLevelDebug);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.logger.Write("HttpWatcher: Exception ved lesing av eksisterende filer: " + ex.Message, Logging.Logger.LogLevelError);
            }
            // The first download runs at once and then every Interval milliseconds. The timer does
            // not wait for a callback to finish, so a slow import can overlap the next tick; saves
            // still meet at Cordel.Mutex.
            IntervalTimer.Change(0, Interval);
        }

        private void ProcessUrl(Object state)
        {
            try
            {
                string tempFile = Path.Combine(DownloadDir, Path.GetRandomFileName());
                
                using (WebClient client = new WebClient())
                    client.DownloadFile(Url, tempFile);

                FileInfo fileInfo = new FileInfo(tempFile);

                // An empty response leaves a zero-length file. It is removed here, so it is not
                // retried on the next start.
                if (fileInfo.Length > 0)
                {
                    Program.logger.Write("HttpWatcher: Forsøker å tolke fil fra web", Logging.Logger.LogLevelNotice);
                    FileHandler fileHandler = FileHandlerFactory.CreateHandlerFromFile(tempFile);
                    fileHandler.ProcessFile();
                }
                else
                {
                    fileInfo.Delete();
                }
            }
            catch(Exception ex)
            {
                Program.logger.Write("HttpWatcher: Feil ved lasting av fil fra web: " + ex.Message, Logging.Logger.LogLevelError);
            }
        }

    }
}
