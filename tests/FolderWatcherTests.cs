/*
 * Runs the server's folder watcher end to end: a class fixture starts one RunningServer with the
 * watcher on, and the tests drop files into its WatchFolder, then poll the database until the
 * parsed rows appear. All tests share that server, folder and database, so each file uses its own
 * item and order numbers to find its rows. One test calls the VvsXml format check directly, and
 * one follows an unparsable file into the Error folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace HTServer.Tests
{
    /// <summary>The server with its folder watcher on; a Gof file lies in the folder before it starts.</summary>
    public sealed class FolderWatcherServer : IDisposable
    {
        /// <summary>
        /// The second lambda writes before.txt before the server starts, so the V-GOF row checked
        /// later shows that files already present at start are processed.
        /// </summary>
        public readonly RunningServer Server = new RunningServer(c => c.UseFolderWatcher = true,
            folder => File.WriteAllText(Path.Combine(folder, "before.txt"), RunningServer.Gof(80, "V-GOF")));

        public FolderWatcherServer()
        {
            // Waiting for the watcher's start message keeps any test from dropping a file before
            // the folder is watched.
            RunningServer.Wait(() => Server.Log.Contains("Folderwatcher: Startet og klar til bruk."));
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class FolderWatcherTests : IClassFixture<FolderWatcherServer>
    {
        private readonly RunningServer server;

        public FolderWatcherTests(FolderWatcherServer fixture)
        {
            server = fixture.Server;
        }

        /// <summary>A line of n semicolon-separated fields, the given ones set.</summary>
        private static string Line(int n, params object[] indexAndValue)
        {
            // Every field starts as "x" and each index and value pair overwrites one; for example,
            // Line(4, 1, "a") gives "x;a;x;x". An index of n or more throws.
            var fields = Enumerable.Repeat("x", n).ToArray();
            for (int i = 0; i < indexAndValue.Length; i += 2)
                fields[(int)indexAndValue[i]] = (string)indexAndValue[i + 1];
            return string.Join(";", fields);
        }

        private void Drop(string name, string content)
        {
            File.WriteAllText(Path.Combine(server.WatchFolder, name), content);
        }

        /// <summary>Waits until the query counts one row.</summary>
        private void Saved(string sql)
        {
            // Only a count of exactly one row ends the wait, so a file saved twice does not
            // satisfy it.
            RunningServer.Wait(() => server.Count(sql) == 1);
        }

        [Fact]
        public void GofVvsXmlProresultAndGbaoFilesAreSaved()
        {
            // One VVS order line, quantity 3 with discount 15, is checked below as rabattfaktor
            // 0.85 (1 - 15/100) within a small tolerance, and its MessageDate becomes the import's
            // datoogtid.
            Drop("vvs.xml", "<?xml version=\"1.0\"?>\n<Orders><MessageInfo MessageVersion=\"1.1\" MessageStatus=\"P\" MessageType=\"ORDERS\" " +
                "MessageDate=\"2024-03-05T10:00:00\"/><Order><OrderHead CustomerNumber=\"7\" CustomerOrderReference=\"REF-VVS\"/>" +
                "<OrderLine ArticleNumber=\"V-VVS\" Quantity=\"3\" Discount=\"15\"/></Order></Orders>");
            Drop("tmc.txt", "1234;Prosjekt;12;Ola;05.03.2024;7.5;Tekst;T;0;V-TMC\n");
            // Two GBAO lines: order 77 with item V-GBAO, and order 78, whose eleven-digit item
            // number must still be saved as a goods line (PT_VARE).
            Drop("gbao.txt", Line(20, 0, "GBAO10", 1, "77", 2, "7", 7, "REF-GB", 16, "V-GBAO", 18, "2.5", 19, "100") + "\n" +
                Line(20, 0, "GBAO10", 1, "78", 2, "7", 16, "12345678901", 18, "1", 19, "5") + "\n");
            // The same Gof layout with CRLF line ends; Gof(81, ...) yields the reference O81:J7
            // just as Gof(80, ...) yields O80:J7, so CRLF files must parse like LF ones.
            Drop("crlf.txt", RunningServer.Gof(81, "V-CRLF").Replace("\n", "\r\n"));

            Saved("select count(*) from htermitem where varenr = 'V-GOF' and kundelinjeref = 'O80:J7'");
            Saved("select count(*) from htermitem where varenr = 'V-VVS' and rabattfaktor between 0.849 and 0.851");
            Assert.Equal(new DateTime(2024, 3, 5, 10, 0, 0), server.Scalar("select datoogtid from htermimport i join htermitem t on t.importnr = i.importnr where t.varenr = 'V-VVS'"));
            Saved("select count(*) from htermitem where varenr = 'V-TMC' and posttype = 1");
            Saved("select count(*) from htermordre o join htermitem i on i.importnr = o.importnr " +
                "where i.varenr = 'V-GBAO' and o.ordrenr = 77 and o.type = 2");
            Saved("select count(*) from htermitem where varenr = '12345678901' and posttype = " + CordelDBLink.HtermItem.PT_VARE);
            Saved("select count(*) from htermitem where varenr = 'V-CRLF' and kundelinjeref = 'O81:J7'");
        }

        [Fact]
        public void VvsXmlFormatCheckRejectsOtherXml()
        {
            // Both texts are XML but neither is a full VVS order, one because of its root and one
            // because its MessageInfo lacks the other attributes, so CheckFormat must return false
            // for each.
            foreach (var xml in new[] { "<?xml version=\"1.0\"?>\n<Invoice/>", "<?xml version=\"1.0\"?>\n<Orders><MessageInfo MessageVersion=\"1.1\"/></Orders>" })
                Assert.False(new FileParserVvsXml().CheckFormat(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)))));
        }

        [Fact]
        public void DravazaExportsAreSaved()
        {
            // Each export is a header line and one data row. The project number becomes an order
            // number: 1234-01 is checked as 10001234, 4567-02 as 10004567 and 5678 as 10005678, so
            // the digits before the dash are added to 10000000.
            Drop("project.csv", "DATAAREAID;RECID;RECVERSION;PROJGROUPID\n" + Line(11, 4, "1234-01", 10, "7") + "\n");
            // The quantity "7,5" uses a decimal comma and is checked as 7.5.
            Drop("work.csv", "PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;EMPLID;CATEGORYID;LINEPROPERTYID;TRANSDATE;TXT;QTY;COSTPRICE;SALESPRICE;LEDGERSTATUSCOST;LEDGERSALESPOSTED;TRANSID;CURRENCYID;TAXITEMGROUPID;DEL_ACTIVITYID;LEDGERSALESAMOUNT;DEL_ADJUSTMENT;WIPPERIOD;VOUCHERJOURNAL;FROMTIME;TOTIME;NAV_TRANSDATE;NAV_TRANS2HL;NAV_INTERNINVOICED;TRANSSTATUS;TRANSIDREF;ACTIVITYNUMBER;TRANSACTIONORIGIN;ADJREFTRANSID;NAV_REVERSEREFJOURNALID;NAV_REVERSEMARK;NAV_DIFFLOCK;NAV_CONSIDERPER;NAV_CERTPURCHID;NAV_CERTDATE;NAV_CERTTRANSFERRED;NAV_HOURCOSTNOTES;NAV_HOURSCERTIFIED;NAV_ADJLINEPERCENT\n" +
                Line(46, 0, "2345-03", 8, "12", 9, "V-WORK", 12, "Arbeid", 13, "7,5", 14, "400", 15, "800", 43, "notat") + "\n");
            Drop("item.csv", "PROJID;NAME;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;CATEGORYID;LINEPROPERTYID;TRANSDATE;TXT;QTY;SALESPRICE;LEDGERSALESPOSTED;INVENTTRANSID;CURRENCYID;TAXITEMGROUPID;LEDGERSALESAMOUNT;DEL_ADJUSTMENT;ITEMID;PACKINGSLIPID;VOUCHERPACKINGSLIP;PROJTRANSID;DEL_ITEMTYPE;SALESINVOICEID;INVENTDIMID;PROJADJUSTREFID;LEDGERACCOUNT;SALESUNIT;LINEAMOUNT;DEL_CORRECTIVEREASON;DEL_CORRECTEDINVOICEID;PROJTRANSIDREF;TRANSSTATUS;ACTIVITYNUMBER;TRANSACTIONORIGIN;ADJREFTRANSID;NAV_REVERSEREFJOURNALID;NAV_REVERSEMARK;NAV_DIFFLOCK;NAV_CONSIDERPER;IND_CARTONID;NAV_PACKINGSLIPID;NAV_TRANSDATE\n" +
                Line(46, 0, "3456", 1, "Rør", 13, "2", 14, "99,5", 21, "V-ITEM") + "\n");
            // The cost row names no item and is checked as item 'div' priced 20.5 on an order of
            // type 0, while the project order is type 2.
            Drop("cost.csv", "PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;CATEGORYID;LINEPROPERTYID;TRANSDATE;TXT;QTY;COSTPRICE;SALESPRICE;LEDGERSTATUSCOST;LEDGERSALESPOSTED;TRANSID;CURRENCYID;TAXITEMGROUPID;LEDGERSALESAMOUNT;DEL_ADJUSTMENT;WIPPERIOD;COSTPRICECURRENCY;CURRENCYIDCOST;VOUCHERJOURNAL;COSTAMOUNTLEDGER;EMPLID;INVESTMENTTAXAMOUNTMST;NAV_TRANSDATE;NAV_TRANS2HL;DEL_ORIGIN;TRANSSTATUS;ACTIVITYNUMBER;TRANSACTIONORIGIN;TRANSIDREF;ADJREFTRANSID;NAV_REVERSEREFJOURNALID;NAV_REVERSEMARK;NAV_REFRECID;NAV_DIFFLOCK;NAV_CONSIDERPER;NAV_TXT;NAV_HOURCOSTNOTES;NAV_HOURSCERTIFIED;DEL_REFRECID;NAV_JOURNALTRANSDATE;NAV_LEDGERJOURNALTRANSREFRECID;NAV_VENDACCOUNT\n" +
                Line(49, 0, "4567-02", 11, "Kost", 12, "1", 13, "10", 14, "20,5") + "\n");
            // The invoice becomes a note line whose text holds the invoice number F1 and the
            // currency NOK.
            Drop("invoice.csv", "PROJID;DIMENSION;DIMENSION2_;DIMENSION3_;TAXGROUPID;DATAAREAID;RECID;RECVERSION;PROJINVOICEID;TRANSID;AMOUNT;INVOICEDATE;TXT;CURRENCYID;TAXITEMGROUPID;TRANSDATE;TAXWRITECODE;TAXAMOUNT;AMOUNTMST;REFRECID;WIPPERIOD;DEL_CORRECTIVEREASON;EINVOICEACCOUNTCODE;NAV_MARK;NAV_DRAWTRANS\n" +
                Line(25, 0, "5678", 8, "F1", 10, "1000", 11, "05.03.2024", 12, "Tekst", 13, "NOK") + "\n");

            Saved("select count(*) from htermordre where ordrenr = 10001234 and kundenr = 7 and type = 2");
            Saved("select count(*) from htermitem where varenr = 'V-WORK' and antall = 7.5 and notat = 'notat'");
            Saved("select count(*) from htermitem where varenr = 'V-ITEM' and pris = 99.5");
            Saved("select count(*) from htermordre o join htermitem i on i.importnr = o.importnr " +
                "where o.ordrenr = 10004567 and i.varenr = 'div' and i.pris = 20.5 and o.type = 0");
            Saved("select count(*) from notatlinje where ordrenr = 10005678 and tekst like 'Fakturanr: F1,%, NOK'");
        }

        [Fact]
        public void AFileThatFailsToParseIsMovedToTheErrorFolder()
        {
            Drop("bad.txt", "abc;x;x;x;x;x;x;x;x;x\n");
            // Any file in Error ends the wait; that folder lies under RunningServer.Data, not in
            // the watch folder.
            RunningServer.Wait(() => Directory.GetFiles(Path.Combine(RunningServer.Data, "Error")).Length > 0);
            Assert.Empty(Directory.GetFiles(server.WatchFolder));
            var moved = Directory.GetFiles(Path.Combine(RunningServer.Data, "Error"));
            Assert.Single(moved);
            // The file is moved with its content unchanged, not rewritten.
            Assert.Equal("abc;x;x;x;x;x;x;x;x;x\n", File.ReadAllText(moved[0]));
        }
    }
}
