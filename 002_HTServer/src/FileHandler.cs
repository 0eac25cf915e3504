/*
 * Processes one import file from start to finish. A FileHandler pairs a file path with the parser
 * and the saver chosen for that file's format. It opens the file read-only, parses it into orders
 * and an import record, saves them to Cordel and then deletes the file. A FileParserDataException
 * moves the file to the error directory under a name with a timestamp. Any other failure is logged
 * and the file stays where it is.
 */
using System;
using System.Collections.Generic;
using CordelDBLink;
using System.IO;
using System.Threading;

namespace HTServer
{
    public class FileHandlerException : Exception
    {
        public FileHandlerException() : base()
        {
            
        }
    }

	public class FileHandler
	{
        private string FileName;
        private FileParser Parser;
        private CordelSaver Saver;

        public FileHandler(string fileName, FileParser parser, CordelSaver saver)
        {
            FileName = fileName;
            Parser = parser;
            Saver = saver;
        }

        /// <summary>
        /// Throws FileHandlerException at once if the file is missing. Otherwise parsing and saving
        /// run on a new foreground thread, and errors there are logged, not passed to the caller.
        /// </summary>
        public void ProcessFileAsync()
        {
            if (!File.Exists(FileName))
            {
                throw new FileHandlerException();
            }

            Thread t = new Thread(ProcessFile);
            t.Start();
        }

        public void ProcessFile()
        {

            try
            {
                Dictionary<HtermOrdre, List<HtermItem>> ordrer;
                HtermImport import;

                // The stream is closed before saving, so the file is no longer held open when it
                // is deleted afterwards.
                using (Stream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                {
                    ordrer = Parser.Parse(fs, out import);
                }
                Saver.SaveToCordel(ordrer, import);
                File.Delete(FileName);
            }
            catch (FileParserDataException ex)
            {
                Program.logger.Write("Exception ved parsing av fil: " + ex.Message, Logging.Logger.LogLevelError);

                // The error file is named ImportError_ddMMyyyy_HHmmss.dat from local time. The
                // file is copied and then deleted rather than moved, so if the copy fails the
                // original stays in place and the failure is logged.
                if (File.Exists(FileName))
                {
                    string errorFileName = "ImportError_" + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".dat";
                    errorFileName = Path.Combine(Program.GetErrorDirectory(), errorFileName);
                    try
                    {
                        File.Copy(FileName, errorFileName);
                        File.Delete(FileName);
                        Program.logger.Write("Feilfil flyttet til: " + errorFileName, Logging.Logger.LogLevelDebug);
                    }
                    catch (Exception ex2)
                    {
                        Program.logger.Write("Exception ved kopiering av feilfil: " + ex2.Message, Logging.Logger.LogLevelError);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, a failed save among them, leaves the file in place.
                Program.logger.Write("Exception ved lagring av fil: " + ex.Message, Logging.Logger.LogLevelError);
            }
        }
    }
}
