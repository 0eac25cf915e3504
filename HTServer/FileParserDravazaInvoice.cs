/*
 * Reads a semicolon-separated project invoice export and files each data row under its order. The
 * item for a row holds only a text summary of the invoice. Parse skips the header and groups rows
 * through EqualHtermOrdre, ParseLine reads one row, and CheckFormat matches the header text.
 */
namespace HTServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using CordelDBLink;
    public class FileParserDravazaInvoice : IFileParser
    {
        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            import = new HtermImport();
            Dictionary<HtermOrdre, List<HtermItem>> orderItem = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());
            stream.Position = 0;
            using (StreamReader sr = new StreamReader(stream))
            {
                // The first line is the header that CheckFormat checks, so it holds no invoice.
                sr.ReadLine();
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    HtermOrdre order;
                    HtermItem item;
                    ParseLine(line, out order, out item);
                    if (!orderItem.ContainsKey(order))
                    {
                        orderItem.Add(order, new List<HtermItem>());
                    }
                    orderItem[order].Add(item);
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
                string[] projectNumberParts = cols[0].Split('-');
                // The order number is the project number before its first dash plus 10000000, as
                // in the other Dravaza parsers: "250-3" gives 10000250.
                ordre.OrdreNr = int.Parse(projectNumberParts[0]);
                ordre.OrdreNr += 10000000;
                string invoiceId = cols[8];
                // Column 10 is AMOUNT in the expected header and is read with a decimal comma:
                // "1500,75" gives 1500.75.
                double salesAmount = double.Parse(cols[10], CultureInfo.CreateSpecificCulture("nb-NO"));
                string currencyId = cols[13];
                // Column 11 is the date and column 13 is the currency. The date is read with
                // Norwegian culture.
                DateTime invoiceDate = DateTime.Parse(cols[11], CultureInfo.CreateSpecificCulture("nb-NO"));
                // The amount and the date are formatted with the current culture. invoiceDate.Date
                // still carries a midnight time, so the summary shows a time part.
                item.Beskrivelse = "Fakturanr: " + invoiceId + ", Dato: " + invoiceDate.Date + ", Eks/mva: " + salesAmount + ", " + currencyId;
            }
            catch (Exception)
            {
                // A missing column, or an amount or date that does not parse, ends the whole Parse
                // with this exception.
                throw new FileParserDataException();
            }
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            bool success = false;
            if (sr.ReadLine().StartsWith("PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;PROJINVOICEID;TRANSID;AMOUNT;INVOICEDATE;TXT;CURRENCYID;TAXITEMGROUPID;TRANSDATE;TAXWRITECODE;TAXAMOUNT;AMOUNTMST;REFRECID;WIPPERIOD;DEL_CORRECTIVEREASON;EINVOICEACCOUNTCODE;NAV_MARK;NAV_DRAWTRANS"))
            {
                success = true;
            }
            return success;
        }
    }
}
