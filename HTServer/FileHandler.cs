/*
 * Processes one import file: the parser turns the file into orders and an import record, the saver
 * writes them to Cordel, and the file is deleted only after both succeed. ProcessFileAsync checks
 * that the file exists and then runs the same work on a new thread, so failures there are only
 * logged and never reach the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;
using CordelDBLink;
using HTServerServer;
using Logging;

namespace HTServer
{
	public class FileHandler : IFileHandler
	{
		private string FileName;
		private IFileParser Parser;
		private CordelSaver Saver;

		public FileHandler(string fileName, IFileParser parser, CordelSaver saver)
		{
			this.FileName = fileName;
			this.Parser = parser;
			this.Saver = saver;
		}

		public void ProcessFileAsync()
		{
			if(!File.Exists(FileName))
			{
				throw new FileHandlerException();
			}

			new System.Threading.Thread(ProcessFile).Start();
		}


		public void ProcessFile()
		{
			HtermImport import;
			Dictionary<HtermOrdre, List<HtermItem>> ordrer;

			// Parse data errors move the file to the error folder; any other exception, including a
			// failed save, is logged and leaves the file in place.
			try
			{
				using(Stream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
				{
					ordrer = Parser.Parse(stream, out import);
					stream.Close();
				}
				
				Saver.SaveToCordel(ordrer, import);

				File.Delete(FileName);
			}
			catch(FileParserDataException ex)
			{
				Settings.logger.Write("Exception ved parsing av fil: " + ex.Message, Logger.LogLevelError);
				if(File.Exists(FileName))
				{
					// The name has one-second resolution; if a file with that name already exists,
					// File.Copy throws, the inner catch logs it, and the source file stays where
					// it is.
					string errorFile = "ImportError_" + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".dat";
					errorFile = Path.Combine(Settings.GetErrorDirectory(), errorFile);
					try
					{
						File.Copy(FileName, errorFile);
						File.Delete(FileName);
						Settings.logger.Write("Feilfil flyttet til: " + errorFile, Logger.LogLevelDebug);
					}
					catch(Exception ex2)
					{
						Settings.logger.Write("Exception ved kopiering av feilfil: " + ex2.Message, Logger.LogLevelError);
					}
				}
			}
			catch(Exception ex)
			{
				Settings.logger.Write("Exception ved lagring av fil: " + ex.Message, Logger.LogLevelError);
			}
		}
	}
}
