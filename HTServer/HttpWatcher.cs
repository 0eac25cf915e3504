/*
 * Polls a URL on a timer, saving each response into DownloadDir and processing the non-empty ones.
 * StartWatcher first hands every file already in DownloadDir to a FileHandlerFactory handler with
 * ProcessFileAsync, and then starts the timer. Each tick of the timer runs ProcessUrl on a
 * thread-pool thread. If a download takes longer than Interval, ticks can overlap. StopWatcher
 * pauses the timer, and StartWatcher can start it again.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using HTServerServer;
using Logging;

namespace HTServer
{
    public class HttpWatcher
    {
        private string Url;
        private string DownloadDir;
        private string ErrorDir;
        private int Interval;
        /// <summary>
        /// Created in the constructor without a due time, so it does not fire until StartWatcher
        /// calls Change.
        /// </summary>
        private Timer IntervalTimer;

        public HttpWatcher(string url, string downloadDir, string errorDir, int interval)
        {
            Url = url;
            DownloadDir = downloadDir;
            ErrorDir = errorDir;
            Interval = interval;
            // The timer passes a null state to ProcessUrl, which ignores it.
            IntervalTimer = new Timer(new TimerCallback(ProcessUrl));
        }
        
        //Metode som leser inn eksisterende filer og behandler disse. Disse filene kan til dømes være kommet til ved nedetid
        public void StartWatcher()
        {
            try
            {
                // No filter is used here, so every file in DownloadDir is treated as a downloaded
                // file, whatever its name.
                string[] files = Directory.GetFiles(DownloadDir);
                if (files.Length > 0)
                {
                    Settings.logger.Write("HttpWatcher: Forsøker å lese eksisterende filer.", Logger.LogLevelNotice);

                    foreach (var item in files)
                    {
                        Settings.logger.Write("HttpWatcher: Tolker fil: " + item, Logger.LogLevelDebug);
                        try
                        {
                            IFileHandler handler = FileHandlerFactory.CreateHandlerFromFile(item);
                            handler.ProcessFileAsync();
                        }
                        catch (Exception ex)
                        {
                            Settings.logger.Write("HttpWatcher: Exception ved parsing av eksisterende fil: " + ex.Message, Logger.LogLevelDebug);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Settings.logger.Write("HttpWatcher: Exception ved lesing av eksisterende filer: " + ex.Message, Logger.LogLevelError);
            }
            // Runs after the try/catch, so polling starts even when reading the existing files
            // failed. A due time of 0 gives one poll at once, then one every Interval
            // milliseconds.
            IntervalTimer.Change(0, Interval);
        }

        public void StopWatcher()
        {
            // Infinite due time and period disable further ticks; a tick already running is not
            // interrupted.
            IntervalTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void ProcessUrl(object state)
        {
            try
            {
                //Sjekk om fil er tilgjengelig
                //Denne metoden returnerer ingenting hvis det ikke er noen fil å laste ned
                string fileName = Path.Combine(DownloadDir, Path.GetRandomFileName());

                // The random name means two overlapping ticks write to different files.
                using (WebClient webClient = new WebClient())
                    webClient.DownloadFile(Url, fileName);

                //Savn som det er lagret en tom fil, skal filen slettes med en gang
                FileInfo fileInfo = new FileInfo(fileName);
                // The downloaded file is removed only in the empty case; a non-empty file is left
                // in DownloadDir after ProcessFile returns.
                if (fileInfo.Length > 0)
                {
                    //Tolk fil
                    Settings.logger.Write("HttpWatcher: Forsøker å tolke fil fra web", Logger.LogLevelNotice);
                    IFileHandler handler = FileHandlerFactory.CreateHandlerFromFile(fileName);
                    handler.ProcessFile();
                }
                else
                    fileInfo.Delete();
                
                
            }
            catch( Exception ex)
            {
                // A failed download or parse is logged and the tick ends; the next tick tries
                // again.
                Settings.logger.Write("HttpWatcher: Feil ved lasting av fil fra web: " + ex.Message, Logger.LogLevelError);
            }
            
        }

    }
}
