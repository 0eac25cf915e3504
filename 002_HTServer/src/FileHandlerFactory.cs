/*
 * Chooses the parser and the saver for an import file from its content, not from its name.
 * CreateHandlerFromFile waits for the file to settle and opens it with retries. It reads the start
 * of the file through ExtractFormat, and CreateFileHandler then pairs the format it finds with a
 * parser and a CordelSaver subclass. Failures come out as CreateFileHandlerException, which the
 * watchers catch and log.
 */
using System;
using System.IO;
using System.Threading;
using Logging;

namespace HTServer
{
    public class CreateFileHandlerException : Exception
    {
        public CreateFileHandlerException(): base()
        { 
        }

        public CreateFileHandlerException(string message): base(message)
        {
        }
    }

    public class FileHandlerFactory
    {
        public enum Format { Undefined, Gof, VvsXml, ProresultTmc }
       
        public static FileHandler CreateHandlerFromFile(string fileName)
        {
           
            Format format=Format.Undefined;
            Thread.Sleep(1000);   //To make sure the file is not beeing used
            
            //Determining file format
            int retrys=10;
            bool formatFound=false;

            // There are up to 10 attempts, and each open that fails with an IOException is
            // followed by a 500 ms pause. After the first 1 s wait, a locked file is therefore
            // retried for about 5 s more. Other exception types are not caught here and leave the
            // method at once.
            while (!formatFound && retrys-- > 0 )
            {
                try
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        format = ExtractFormat(fs);
                        formatFound = true;
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(500);
                }
            }

            // After ten failed opens, retrys ends at -1. A file that opened counts as found even
            // when its format is Undefined; that case is rejected later by CreateFileHandler.
            if (retrys <= 0  && !formatFound)
            {
                throw new CreateFileHandlerException("Ingen tilgang til filen");
            }


            if (!formatFound)
            {
                throw new CreateFileHandlerException("Klarte ikke finne format på filen");
            }

            return CreateFileHandler(format, fileName);
            
        }

        private static Format ExtractFormat(FileStream fs)
        {
            Format retVal = Format.Undefined;
            fs.Position = 0;
            StreamReader sr = new StreamReader(fs);
            string firstLine = sr.ReadLine();
            // An empty file has no first line and no format.
            if (firstLine == null)
            {
                return retVal;
            }

            // Any first line containing "xml" goes only to the VvsXml check. Otherwise the Gof and
            // ProresultTmc checks both get the same reader, positioned after the first line. If
            // both match, ProresultTmc wins because it is tested last.
            if (firstLine.Contains("xml"))
            {
                if (FileParserVvsXml.CheckFormat(sr))
                {
                    retVal = Format.VvsXml;
                }
            }
            else
            {
                if (FileParserGof.CheckFormat(sr))
                {
                    retVal = Format.Gof;
                }
                if (FileParserProresultTmc.CheckFormat(sr))
                {
                    retVal = Format.ProresultTmc;
                }
            }
            return retVal;
        }

        private static FileHandler CreateFileHandler(Format format, string fileName)
        {
            FileParser fileParser;
            CordelSaver cordelSaver;

            // Gof pairs with CordelSaverHenteordre, VvsXml with CordelSaverBestilling and
            // ProresultTmc with CordelSaverStandard. Undefined throws CreateFileHandlerException
            // with no message.
            switch (format)
            {
                case Format.Gof: 
                    fileParser = new FileParserGof();
                    cordelSaver = new CordelSaverHenteordre();
                    break;
                case Format.VvsXml: 
                    fileParser = new FileParserVvsXml();
                    cordelSaver = new CordelSaverBestilling();
                    break;
                case Format.ProresultTmc:
                    fileParser = new FileParserProresultTmc();
                    cordelSaver = new CordelSaverStandard();
                    break;
                default:
                    throw new CreateFileHandlerException();
            }

            return new FileHandler(fileName, fileParser, cordelSaver);

        }
    }
}
