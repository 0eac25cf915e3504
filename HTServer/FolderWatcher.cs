/*
 * Processes files that match a configured filter in a configured directory. Files already there
 * when StartWatcher runs are each handed to a handler from FileHandlerFactory and started with
 * ProcessFileAsync, without waiting for them to finish. After that, a FileSystemWatcher calls
 * OnCreated for each new file, which processes it synchronously with ProcessFile. A failure on one
 * file is logged at debug level and does not stop the others. A failure in listing the directory
 * or setting up the watcher is logged as an error and ends StartWatcher.
 */
using System;
using System.IO;
using System.Threading;
using HTServerServer;
using Logging;

namespace HTServer
{
    public class FolderWatcher
    {
        /// <summary>
        /// Created once per instance; the directory, filter and event handler are only set inside
        /// StartWatcher.
        /// </summary>
        FileSystemWatcher Watcher = new FileSystemWatcher();
        /// <summary>
        /// Starts unsignaled, and no member of this class ever sets it.
        /// </summary>
        AutoResetEvent ResetEvent = new AutoResetEvent(false);

        public void StartWatcher()
        {
            try
            {                
                //Lest eksisterende filer
                var files = Directory.GetFiles(Settings.GetWatcherPath(), Settings.GetWatcherFilter());
                if (files.Length > 0)
                {
                    Settings.logger.Write("FolderWatcher: Forsøker å lese eksisterende filer.", Logger.LogLevelNotice);
                    
                    foreach (var item in files)
                    {
                        Settings.logger.Write("FolderWathcer: Tolker fil: " + item , Logger.LogLevelDebug);
                        try
                        {
                            // A failure to create or start the handler for one file is caught per
                            // file, so the remaining existing files are still tried.
                            IFileHandler handler = FileHandlerFactory.CreateHandlerFromFile(item);
                            handler.ProcessFileAsync();
                        }
                        catch (Exception ex)
                        {
                            Settings.logger.Write("FolderWatcher: Exception ved parsing av eksisterende fil: " + ex.Message, Logger.LogLevelDebug);
                        }
                    }
                }

                //Følg filkatalog
                Watcher.Path = Settings.GetWatcherPath();
                Watcher.Filter = Settings.GetWatcherFilter();
                // Subscribed only after the existing files have been started, so files found by
                // the listing above are not also reported through OnCreated.
                Watcher.Created += new FileSystemEventHandler(OnCreated);
                Watcher.EnableRaisingEvents = true;
                Settings.logger.Write("Folderwatcher: Startet og klar til bruk.", Logger.LogLevelNotice);
                // Nothing sets ResetEvent, so this call keeps the caller's thread blocked here for
                // as long as the watcher runs.
                ResetEvent.WaitOne();   //Meniningsløst
            }
            catch (Exception ex)
            {
                Settings.logger.Write("FolderWatcher: Exception ved start av lyttetråd. Message: " + ex.Message, Logger.LogLevelError);
            }
        }

        public void OnCreated(object source, FileSystemEventArgs args)
        {
            // Only the Created event is subscribed, so this check passes for every call that comes
            // from Watcher.
            if (args.ChangeType == WatcherChangeTypes.Created)
            {
                try
                {
                    Settings.logger.Write("Folderwatcher: Ny fil funnet. Forsøker å lagre i Cordel.", Logger.LogLevelNotice);
                    IFileHandler handler = FileHandlerFactory.CreateHandlerFromFile(args.FullPath);
                    handler.ProcessFile();
                }
                catch (Exception ex)
                {
                    Settings.logger.Write("FolderWatcher: Exception ved parsing av ny fil: " + ex.Message, Logger.LogLevelDebug);
                }
            }
        }

    }
}
