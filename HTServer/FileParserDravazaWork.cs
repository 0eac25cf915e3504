/*
 * Reads a semicolon-separated hour transaction export into orders, and each data row becomes one
 * time item under its order. Parse skips the header and groups rows with EqualHtermOrdre.
 * ParseLine maps one row and sets the employee on both the order and the item. CheckFormat matches
 * the header that those column indexes rely on.
 */
namespace HTServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using CordelDBLink;
    public class FileParserDravazaWork : IFileParser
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
                    // A malformed row raises FileParserDataException and ends the import.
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
                ordre.OrdreNr = int.Parse(projectNumberParts[0]);
                // Project "905-10" yields order 10000905: the part before the first dash, plus
                // 10000000.
                ordre.OrdreNr += 10000000;
                // Column 8 is EMPLID in the expected header and must be an integer.
                ordre.MedarbNr = int.Parse(cols[8]);
                item.VareNr = cols[9];
                item.PostType = HtermItem.PT_TIME;
                item.Beskrivelse = cols[12];
                // Columns 13, 14 and 15 are QTY, COSTPRICE and SALESPRICE, read with a decimal
                // comma: "7,5" hours gives 7.5.
                item.Antall = double.Parse(cols[13], CultureInfo.CreateSpecificCulture("nb-NO"));
                item.Pris = double.Parse(cols[15], CultureInfo.CreateSpecificCulture("nb-NO"));
                item.Selvkost = double.Parse(cols[14], CultureInfo.CreateSpecificCulture("nb-NO"));
                // A factor of 1.0 means no discount. The VVS parser derives this factor as 1 minus
                // the percent over 100.
                item.RabattFaktor = 1.0;
                item.MedarbNr = int.Parse(cols[8]);
                // Column 43 is NAV_HOURCOSTNOTES, so a row needs at least 44 columns or the parse
                // fails.
                item.Notat = cols[43];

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
            // A header that starts with this text matches even when extra columns follow it.
            if (sr.ReadLine().StartsWith("PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;EMPLID;CATEGORYID;LINEPROPERTYID;TRANSDATE;TXT;QTY;COSTPRICE;SALESPRICE;LEDGERSTATUSCOST;LEDGERSALESPOSTED;TRANSID;CURRENCYID;TAXITEMGROUPID;DEL_ACTIVITYID;LEDGERSALESAMOUNT;DEL_ADJUSTMENT;WIPPERIOD;VOUCHERJOURNAL;FROMTIME;TOTIME;NAV_TRANSDATE;NAV_TRANS2HL;NAV_INTERNINVOICED;TRANSSTATUS;TRANSIDREF;ACTIVITYNUMBER;TRANSACTIONORIGIN;ADJREFTRANSID;NAV_REVERSEREFJOURNALID;NAV_REVERSEMARK;NAV_DIFFLOCK;NAV_CONSIDERPER;NAV_CERTPURCHID;NAV_CERTDATE;NAV_CERTTRANSFERRED;NAV_HOURCOSTNOTES;NAV_HOURSCERTIFIED;NAV_ADJLINEPERCENT"))
            {
                success = true;
            }
            return success;
        }
    }
}
