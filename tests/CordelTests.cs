/*
 * Drives Cordel's static save methods against an engine that Host.Engine starts on port 21555,
 * then reads the tables back over a separate connection. OpenDB returns 0 when a test expects
 * success. Every test calls CloseDB in a finally, because the open database is static state that
 * the next test would otherwise inherit.
 */
using System;
using System.Collections.Generic;
using CordelDBLink;
using Garrovia.Rdm;
using Xunit;

namespace HTServer.Tests
{
    public class CordelTests
    {
        private static Dictionary<HtermOrdre, List<HtermItem>> Orders()
        {
            // Order 55 of customer 7 carries a goods line with a date and an hours line without
            // one; the later IsDBNull check relies on that missing date.
            var ordre = new HtermOrdre { OrdreNr = 55, Type = HtermOrdre.TypeHenteordre, Kunde = new HtermKunde { KundeNr = 7, Navn = "Kunde AS" } };
            return new Dictionary<HtermOrdre, List<HtermItem>>
            {
                { ordre, new List<HtermItem>
                    {
                        new HtermItem(HtermItem.PT_VARE) { VareNr = "V1", Antall = 2.5, Beskrivelse = "Rør", Dato = new DateTime(2024, 3, 5, 14, 30, 0) },
                        new HtermItem(HtermItem.PT_TIME) { VareNr = "T1", Antall = 7.5 }
                    }
                }
            };
        }

        private static object Scalar(RdmConnection connection, string sql)
        {
            // ExecuteScalar gives the first column of the first row as an object, so callers
            // compare it as object or convert it.
            return new RdmCommand(sql, connection).ExecuteScalar();
        }

        [Fact]
        public void SaveToDbWritesImportOrderAndItems()
        {
            using (var engine = Host.Engine(21555))
            {
                engine.CreateCordel("cordel");
                Assert.Equal(0, Cordel.OpenDB("cordel"));
                try
                {
                    Cordel.SaveToDb(Orders(), new HtermImport { IdKode = 346, Type = 12, Merknad = "fra test" });
                }
                finally
                {
                    Cordel.CloseDB();
                }

                using (var connection = engine.Open("cordel"))
                {
                    Assert.Equal("fra test", Scalar(connection, "select merknad from htermimport where idkode = 346"));
                    Assert.Equal("Kunde AS", Scalar(connection, "select kundenavn from htermordre where ordrenr = 55"));
                    // Ordering by linjenr makes the rows come back in list order.
                    var reader = new RdmCommand("select varenr, antall, beskrivelse, dato from htermitem order by linjenr", connection).ExecuteReader();
                    Assert.True(reader.Read());
                    Assert.Equal("V1", reader.GetString(0));
                    Assert.Equal(2.5, reader.GetDouble(1));
                    Assert.Equal("Rør", reader.GetString(2));
                    // The minutes survive, so the dato column keeps the time of day.
                    Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), reader.GetDateTime(3));
                    Assert.True(reader.Read());
                    Assert.True(reader.IsDBNull(3));
                    Assert.False(reader.Read());
                }
            }
        }

        [Fact]
        public void SaveToDbThrowsWhileTheEngineIsUnreachableAndReconnectsAfterIt()
        {
            string folder;
            using (var engine = Host.Engine(21555))
            {
                // The folder is kept so that the second engine below opens the same database
                // files.
                folder = engine.Folder;
                engine.CreateCordel("cordel");
                Assert.Equal(0, Cordel.OpenDB("cordel"));
            }
            try
            {
                // The engine was disposed while Cordel still holds the database open, so this save
                // must fail with CordelDbLinkSaveException.
                Assert.Throws<CordelDbLinkSaveException>(() => Cordel.SaveToDb(Orders(), new HtermImport()));

                using (var engine = Host.Engine(21555, folder))
                {
                    // No second OpenDB is called, so this save succeeds only if Cordel reconnects
                    // on its own.
                    Cordel.SaveToDb(Orders(), new HtermImport());
                    using (var connection = engine.Open("cordel"))
                        Assert.Equal(2L, Convert.ToInt64(Scalar(connection, "select count(*) from htermitem")));
                }
            }
            finally
            {
                Cordel.CloseDB();
            }
            // After CloseDB and with the engine gone, opening fails with a nonzero result.
            Assert.NotEqual(0, Cordel.OpenDB("cordel"));
        }

        [Fact]
        public void SaveNotatLinjerToDbStoresEachDescriptionOnItsOrder()
        {
            using (var engine = Host.Engine(21555))
            {
                engine.CreateCordel("cordel");
                Assert.Equal(0, Cordel.OpenDB("cordel"));
                try
                {
                    Cordel.SaveNotatLinjerToDb(Orders(), new HtermImport());
                }
                finally
                {
                    Cordel.CloseDB();
                }

                using (var connection = engine.Open("cordel"))
                {
                    // Both items get a row under order 55, including the hours line that has no
                    // Beskrivelse; linjenr 1 holds the first item's text.
                    Assert.Equal(2L, Convert.ToInt64(Scalar(connection, "select count(*) from notatlinje where ordrenr = 55")));
                    Assert.Equal("Rør", Scalar(connection, "select tekst from notatlinje where linjenr = 1"));
                }
            }
        }
    }
}
