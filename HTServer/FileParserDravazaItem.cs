/*
 * Reads a semicolon-separated item transaction export into orders, and each data row becomes one
 * goods item under its order. Parse skips the header and groups rows by order using
 * EqualHtermOrdre. ParseLine maps the columns, and CheckFormat matches the header text that those
 * column indexes assume.
 */
namespace HTServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using CordelDBLink;
    public class FileParserDravazaItem : IFileParser
    {
        public Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import)
        {
            import = new HtermImport();
            Dictionary<HtermOrdre, List<HtermItem>> orderItem = new Dictionary<HtermOrdre, List<HtermItem>>(new EqualHtermOrdre());
            stream.Position = 0;
            using (StreamReader sr = new StreamReader(stream))
            {
                // Drops the header line before any row is parsed.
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
                // The text before the first dash, plus 10000000, gives the order number: "77-2"
                // becomes 10000077.
                ordre.OrdreNr = int.Parse(projectNumberParts[0]);
                ordre.OrdreNr += 10000000;
                // In the expected header, column 21 is ITEMID and column 1 is NAME, so the item's
                // description is the NAME field rather than TXT.
                item.VareNr = cols[21];
                item.PostType = HtermItem.PT_VARE;
                item.Beskrivelse = cols[1];
                item.Antall = 0;
                // Here quantity and price are optional. TryParse leaves 0 on empty or bad text,
                // and NumberStyles.Any also accepts the group separators, signs and currency
                // symbols of Norwegian culture.
                double.TryParse(cols[13], NumberStyles.Any, CultureInfo.CreateSpecificCulture("nb-NO"), out item.Antall);
                item.Pris = 0;
                double.TryParse(cols[14], NumberStyles.Any, CultureInfo.CreateSpecificCulture("nb-NO"), out item.Pris);
            }
            catch (Exception)
            {
                // The numeric fields cannot fail here, so only a missing column or a project
                // number that is not an integer reaches this line.
                throw new FileParserDataException();
            }
        }

        public bool CheckFormat(StreamReader sr)
        {
            sr.BaseStream.Position = 0;
            sr.DiscardBufferedData();
            bool success = false;
            if (sr.ReadLine().StartsWith("PROJID;NAME;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;CATEGORYID;LINEPROPERTYID;TRANSDATE;TXT;QTY;SALESPRICE;LEDGERSALESPOSTED;INVENTTRANSID;CURRENCYID;TAXITEMGROUPID;LEDGERSALESAMOUNT;DEL_ADJUSTMENT;ITEMID;PACKINGSLIPID;VOUCHERPACKINGSLIP;PROJTRANSID;DEL_ITEMTYPE;SALESINVOICEID;INVENTDIMID;PROJADJUSTREFID;LEDGERACCOUNT;SALESUNIT;LINEAMOUNT;DEL_CORRECTIVEREASON;DEL_CORRECTEDINVOICEID;PROJTRANSIDREF;TRANSSTATUS;ACTIVITYNUMBER;TRANSACTIONORIGIN;ADJREFTRANSID;NAV_REVERSEREFJOURNALID;NAV_REVERSEMARK;NAV_DIFFLOCK;NAV_CONSIDERPER;IND_CARTONID;NAV_PACKINGSLIPID;NAV_TRANSDATE"))
            {
                success = true;
            }
            return success;
        }
    }
}
