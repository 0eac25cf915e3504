/*
 * Watches a configured folder for import files and passes each one to FileHandlerFactory and then
 * to a FileHandler. StartWathcer first handles the files already in the folder, each on its own
 * thread. It then turns on a FileSystemWatcher for newly created files and blocks its caller. New
 * files are handled in OnCreated, on the thread that raises the watcher event.
 */
using System;
using System.IO;
using System.Threading;


namespace HTServer
{
    public class FolderWatcher
    {
        private FileSystemWatcher Watcher = new FileSystemWatcher();
        private AutoResetEvent ResetEvent = new AutoResetEvent(false);
        
        public void StartWathcer()
        {
            try
            {
                string[] existingFile = Directory.GetFiles(Program.GetWatcherPath(), Program.GetWatcherFilter());
                if(existingFile.Length>0)
                {
                    Program.logger.Write("FolderWatcher: Forsøker å lese eksisterende filer.", Logging.Logger.LogLevelNotice);
                    foreach (string fileName in existingFile)
                    {
                        Program.logger.Write("FolderWathcer: Tolker fil: " + fileName, Logging.Logger.LogLevelDebug);
                        try
                        {
                            FileHandler fileHandler = FileHandlerFactory.CreateHandlerFromFile(fileName);
                            fileHandler.ProcessFileAsync();
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be opened or identified is logged at debug level
                            // and skipped, and it stays in the folder.
                            Program.logger.Write("FolderWatcher: Exception ved parsing av eksisterende fil: " + ex.Message, Logging.Logger.LogLevelDebug);
                        }
                    }
                }
                
                Watcher.Path = Program.GetWatcherPath();
                Watcher.Filter = Program.GetWatcherFilter();
                Watcher.Created += new FileSystemEventHandler(OnCreated);
                Watcher.EnableRaisingEvents = true;
                Program.logger.Write("Folderwatcher: Startet og klar til bruk.", Logging.Logger.LogLevelNotice);
                // This class never sets ResetEvent, so the calling thread stays here for good
                // while events arrive on other threads. Any failure before this point is logged
                // and the method returns.
                ResetEvent.WaitOne();

            }
            catch (Exception ex)
            {
                Program.logger.Write("FolderWatcher: Exception ved start av lyttetråd. Message: " + ex.Message, Logging.Logger.LogLevelError);
            }
               
            
        }


        public void OnCreated(object source, FileSystemEventArgs args)
        {
            if (args.ChangeType == WatcherChangeTypes.Created)
            {
                try
                {
                    Program.logger.Write("Folderwatcher: Ny fil funnet. Forsøker å lagre i Cordel.", Logging.Logger.LogLevelNotice);
                    FileHandler fileHandler = FileHandlerFactory.CreateHandlerFromFile(args.FullPath);
                    // Processing is synchronous here, so the event handler returns only after the
                    // factory's wait of at least 1 s, the parse and the save.
                    fileHandler.ProcessFile();
                }
                catch (Exception ex)
                {
                    Program.logger.Write("FolderWatcher: Exception ved parsing av ny fil: " + ex.Message, Logging.Logger.LogLevelDebug);
                }
            }
        
        }
    }
}
