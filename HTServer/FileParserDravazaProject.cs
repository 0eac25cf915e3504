/*
 * Reads a semicolon-separated project export to collect orders and their customer numbers, with no
 * items. Parse skips the header and adds one key for each distinct order, and ParseLine reads each
 * row. CheckFormat accepts any file whose header starts with the four expected column names.
 */
namespace HTServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using CordelDBLink;

    class FileParserDravazaProject : IFileParser
    {
        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            import = new HtermImport();
            Dictionary<HtermOrdre, List<HtermItem>> orderItem = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());
            stream.Position = 0;
            using (StreamReader sr = new StreamReader(stream))
            {
                sr.ReadLine();
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    HtermOrdre order;
                    HtermItem item;
                    // The item from ParseLine is discarded, so each order maps to an empty list. A
                    // repeated order keeps the customer of its first row.
                    ParseLine(line, out order, out item);
                    if (!orderItem.ContainsKey(order))
                    {
                        orderItem.Add(order, new List<HtermItem>());
                    }
                }
            }
            return orderItem;
        }

        private void ParseLine(string line, out HtermOrdre ordre, out HtermItem item)
        {

            ordre = new HtermOrdre();
            item = new HtermItem(0);
            try
            {
                string[] cols = line.Split(';');
                // Here the project number comes from column 4, not column 0. The part before the
                // first dash plus 10000000 is the order number, so "42-1" gives 10000042.
                string[] projectNumberParts = cols[4].Split('-');
                ordre.OrdreNr = int.Parse(projectNumberParts[0]);
                ordre.OrdreNr += 10000000;
                ordre.Kunde = new HtermKunde() { KundeNr = int.Parse(cols[10]) };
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
            if (sr.ReadLine().StartsWith("DATAAREAID;RECID;RECVERSION;PROJGROUPID"))
            {
                success = true;
            }
            return success;
        }
    }
}
