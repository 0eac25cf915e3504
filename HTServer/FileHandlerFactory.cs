/*
 * Chooses how an import file is read and saved. CreateHandlerFromFile waits until the file can be
 * opened, ExtractFormat detects the format from the file's content, and CreateFileHandler pairs
 * the matching parser with a CordelSaver subclass in a new FileHandler. An unrecognized format, or
 * a file that cannot be opened, ends in CreateFileHandlerException.
 */
using System;
using System.IO;
using HTServerServer;

namespace HTServer
{
	public class FileHandlerFactory
	{
		public enum Format { Undefined, Gof, VvsXml, ProresultTmc, GBAO10, DravazaProject, DravazaWork, DravazaItem, DravazaCost, DravazaInvoice };

		public static FileHandler CreateHandlerFromFile(string fileName)
		{
			Format fileFormat = Format.Undefined;

			System.Threading.Thread.Sleep(1000);

			int tryCount = 10;
			bool fileExtracted = false;

			// Up to 10 open attempts, 500 ms apart, follow the one-second pause. Any IOException,
			// including a missing file, triggers a retry, while other exceptions propagate.
			// Because of the post-decrement, the check after the tenth failure sees 0, the loop
			// ends, and tryCount is left at -1.
			while(!fileExtracted && tryCount-- > 0)
			{
				try
				{
					using(FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
					{
						fileFormat = ExtractFormat(fs);
						fileExtracted = true;
						fs.Close();
					}
				}
				catch(IOException)
				{
					System.Threading.Thread.Sleep(500);

				}
			}

			// tryCount reaches -1 only when all 10 attempts failed; a success ends the loop before
			// the decrement is evaluated.
			if(tryCount < 0 && !fileExtracted)
			{
				throw new CreateFileHandlerException("Ingen tilgang til filen");
			}

			if(!fileExtracted)
			{
				throw new CreateFileHandlerException("Klarte ikke finne format på filen");
			}

			return CreateFileHandler(fileFormat, fileName);
		}

		private static Format ExtractFormat(FileStream fs)
		{
			Format fileFormat = Format.Undefined;
			fs.Position = 0;
			StreamReader sr = new StreamReader(fs);
			
			// ReadLine returns null for an empty file, which has no format.
			string firstLine = sr.ReadLine();
			if(firstLine == null)
			{
				return fileFormat;
			}

			// A first line containing "xml" is checked only against the VvsXml parser; any other
			// file is tried against every remaining parser in turn.
			if(firstLine.Contains("xml"))
			{
				FileParserVvsXml parser = new FileParserVvsXml();
				if(parser.CheckFormat(sr))
				{
					fileFormat = Format.VvsXml;
				}
			}
			else
			{
				// Every check runs on the same reader, and a later match overwrites an earlier
				// one, so if two parsers accept a file the one tested last wins, for example
				// DravazaInvoice over GBAO10.
				FileParserGof gofParser = new FileParserGof();
				if(gofParser.CheckFormat(sr))
				{
					fileFormat = Format.Gof;
				}

				FileParserProresultTmc prTmcParser = new FileParserProresultTmc();
				if(prTmcParser.CheckFormat(sr))
				{
					fileFormat = Format.ProresultTmc;
				}

				FileParserGBAO10 gbao10 = new FileParserGBAO10();
				if (gbao10.CheckFormat(sr))
				{
					fileFormat = Format.GBAO10;
				}

				FileParserDravazaProject projectParser = new FileParserDravazaProject();
				if (projectParser.CheckFormat(sr))
				{
					fileFormat = Format.DravazaProject;
				}

				FileParserDravazaItem itemParser = new FileParserDravazaItem();
				if (itemParser.CheckFormat(sr))
				{
					fileFormat = Format.DravazaItem;
				}

				FileParserDravazaWork workParser = new FileParserDravazaWork();
				if (workParser.CheckFormat(sr))
				{
					fileFormat = Format.DravazaWork;
				}

				FileParserDravazaCost costParser = new FileParserDravazaCost();
				if (costParser.CheckFormat(sr))
				{
					fileFormat = Format.DravazaCost;
				}

				FileParserDravazaInvoice invoiceParser = new FileParserDravazaInvoice();
				if (invoiceParser.CheckFormat(sr))
				{
					fileFormat = Format.DravazaInvoice;
				}


			}

			return fileFormat;
		}

		private static FileHandler CreateFileHandler(Format format, string fileName)
		{
			IFileParser parser;
			CordelSaver saver;

			switch(format)
			{
				case Format.Gof:
					parser = new FileParserGof();
					saver = new CordelSaverHenteordre();
					break;
				case Format.VvsXml:
					parser = new FileParserVvsXml();
					saver = new CordelSaverBestilling();
					break;
				case Format.ProresultTmc:
					parser = new FileParserProresultTmc();
					saver = new CordelSaverStandard();
					break;
				case Format.GBAO10:
					parser = new FileParserGBAO10();
					saver = new CordelSaverHHOrdre();
					break;
				case Format.DravazaProject:
					parser = new FileParserDravazaProject();
					saver = new CordelSaverHHOrdre();
					break;
				case Format.DravazaWork:
					parser = new FileParserDravazaWork();
					saver = new CordelSaverHHOrdre();
					break;
				case Format.DravazaItem:
					parser = new FileParserDravazaItem();
					saver = new CordelSaverStandard();
					break;
				case Format.DravazaCost:
					parser = new FileParserDravazaCost();
					saver = new CordelSaverStandard();
					break;
				case Format.DravazaInvoice:
					parser = new FileParserDravazaInvoice();
					saver = new CordelSaverNotatLinje();
					break;

				// Undefined, which ExtractFormat returns for an empty file or when no check
				// matches, lands here and throws without a message.
				default:
					throw new CreateFileHandlerException();
			}

			return new FileHandler(fileName, parser, saver);
		}
	}
}
