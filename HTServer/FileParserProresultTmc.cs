/*
 * Reads a headerless, semicolon-separated hour file with ten columns into orders, and each line
 * becomes one time item for an employee. Parse sends every line, the first one included, to
 * ParseLine and groups items with EqualHtermOrdre. CheckFormat only checks that the first line
 * splits into ten fields.
 */
namespace HTServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using CordelDBLink;
    /// <summary>
    /// Tolker en post i timerajon.
    /// </summary>

    public class FileParserProresultTmc : IFileParser
    {
        const int COLUMN_PROSJEKTNR = 0;
        const int COLUMN_PROSJEKTNAVN = 1;
        const int COLUMN_ANSATTNR = 2;
        const int COLUMN_ANSATTNAVN = 3;
        const int COLUMN_DATO = 4;
        const int COLUMN_ANTALL = 5;
        const int COLUMN_TEKST = 6;
        const int COLUMN_TYPE = 7;
        const int COLUMN_OVERTID = 8;
        const int COLUMN_TIMEKATEGORI = 9;

        /*
       * 000: Prosjektnr
       * 001: Prosjektnavn
       * 002: Ansattnr
       * 003: Ansattnavn
       * 004: Dato
       * 005: Antall
       * 006: Tekst
       * 007: Type
       * 008: Overtid
       * 009: Prosjektnr Overtids timekategori
       */
        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            import = new HtermImport();
            Dictionary<HtermOrdre, List<HtermItem>> ret = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());
            stream.Position = 0;
            using (StreamReader sr = new StreamReader(stream))
            {
                string line;
                // No header is skipped, so CheckFormat's ten-column test is made on a data line.
                while ((line = sr.ReadLine()) != null)
                {
                    HtermOrdre ordre;
                    HtermItem item;
                    ParseLine(line, out ordre, out item);
                    if (!ret.ContainsKey(ordre))
                    {
                        ret.Add(ordre, new List<HtermItem>());
                    }
                    ret[ordre].Add(item);
                }
            }

            return ret;
        }

        public void ParseLine(string line, out HtermOrdre ordre, out HtermItem item)
        {
            ordre = new HtermOrdre();
            // The item type comes from the constructor argument here rather than from a later
            // PostType assignment.
            item = new HtermItem(HtermItem.PT_TIME);
            try
            {
                string[] separator = { ";" };
                string[] cols = line.Split(separator, StringSplitOptions.None);
                // The project number is used as the order number as it stands, with no dash split
                // and no offset.
                ordre.OrdreNr = Int32.Parse(cols[COLUMN_PROSJEKTNR]);
                ordre.MedarbNr = item.MedarbNr = Int32.Parse(cols[COLUMN_ANSATTNR]);
                // Quantity needs a decimal point: "7.5" parses, while "7,5" fails and ends the
                // whole Parse.
                item.Antall = Double.Parse(cols[COLUMN_ANTALL], CultureInfo.InvariantCulture);
                // The date must be a two-digit day and month and a four-digit year, separated by
                // dots.
                item.Dato = DateTime.ParseExact(cols[COLUMN_DATO], "dd.MM.yyyy", CultureInfo.InvariantCulture);
                item.Notat = cols[COLUMN_TEKST];

                // Columns 1, 3, 7 and 8 are not read, and the article number comes from column 9.
                item.VareNr = cols[COLUMN_TIMEKATEGORI];
            }
            catch (Exception)
            {
                throw new FileParserDataException();
            }
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            bool success = false;
            string firstLine = sr.ReadLine() ?? "";
            string[] separator = { ";" };
            int colCount = firstLine.Split(separator, StringSplitOptions.None).Length;
            // It needs exactly ten fields, which is what nine semicolons give. An empty stream
            // becomes an empty line with one field and is rejected.
            if (colCount == 10)
            {
                success = true;
            }
            return success;
        }
    }
}
