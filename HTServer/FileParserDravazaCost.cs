/*
 * Turns a semicolon-separated cost export into orders, with one item per data row. Parse rewinds
 * the stream, skips the header and sends each line to ParseLine. Rows whose orders EqualHtermOrdre
 * treats as equal share one item list. CheckFormat recognises the file by the header whose column
 * order ParseLine depends on.
 */
namespace HTServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using CordelDBLink;
    public class FileParserDravazaCost : IFileParser
    {
        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            import = new HtermImport();
            Dictionary<HtermOrdre, List<HtermItem>> orderItem = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());
            stream.Position = 0;
            using (StreamReader sr = new StreamReader(stream))
            {
                // Skips the header row, so a file with only a header yields an empty dictionary.
                sr.ReadLine();
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    HtermOrdre order;
                    HtermItem item;
                    // A malformed row throws FileParserDataException out of Parse, which ends the
                    // whole file rather than skipping the row.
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
                // Only the part before the first dash counts, and 10000000 is added to it:
                // "1234-01" becomes order 10001234.
                ordre.OrdreNr = int.Parse(projectNumberParts[0]);
                ordre.OrdreNr += 10000000;
                // Cost rows name no article, so every item gets the fixed article number "div".
                item.VareNr = "div";
                item.PostType = HtermItem.PT_VARE;
                item.Beskrivelse = cols[11];
                // Norwegian culture takes a decimal comma, so "12,5" gives 12.5. In the expected
                // header, columns 11 to 14 are TXT, QTY, COSTPRICE and SALESPRICE.
                item.Antall = double.Parse(cols[12], CultureInfo.CreateSpecificCulture("nb-NO"));
                item.Selvkost = double.Parse(cols[13], CultureInfo.CreateSpecificCulture("nb-NO"));
                item.Pris = double.Parse(cols[14], CultureInfo.CreateSpecificCulture("nb-NO"));
            }
            catch (Exception)
            {
                throw new FileParserDataException();
            }
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            // The buffer must be discarded after rewinding, or ReadLine would return text the
            // reader had already buffered instead of the first line.
            sr.DiscardBufferedData();
            bool success = false;
            if (sr.ReadLine().StartsWith("PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;CATEGORYID;LINEPROPERTYID;TRANSDATE;TXT;QTY;COSTPRICE;SALESPRICE;LEDGERSTATUSCOST;LEDGERSALESPOSTED;TRANSID;CURRENCYID;TAXITEMGROUPID;LEDGERSALESAMOUNT;DEL_ADJUSTMENT;WIPPERIOD;COSTPRICECURRENCY;CURRENCYIDCOST;VOUCHERJOURNAL;COSTAMOUNTLEDGER;EMPLID;INVESTMENTTAXAMOUNTMST;NAV_TRANSDATE;NAV_TRANS2HL;DEL_ORIGIN;TRANSSTATUS;ACTIVITYNUMBER;TRANSACTIONORIGIN;TRANSIDREF;ADJREFTRANSID;NAV_REVERSEREFJOURNALID;NAV_REVERSEMARK;NAV_REFRECID;NAV_DIFFLOCK;NAV_CONSIDERPER;NAV_TXT;NAV_HOURCOSTNOTES;NAV_HOURSCERTIFIED;DEL_REFRECID;NAV_JOURNALTRANSDATE;NAV_LEDGERJOURNALTRANSREFRECID;NAV_VENDACCOUNT"))
            {
                success = true;
            }
            return success;
        }
    }
}
