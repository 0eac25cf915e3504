/*
 * Writes parsed orders and their items into the database over one static connection. OpenDB must
 * create that connection before any save. SaveToDb and SaveNotatLinjerToDb each pass a row-writing
 * callback to Save. Save opens a transaction, picks the next import number, writes the import
 * header and then runs the callback with that number. Execute binds the name, value pairs of one
 * statement and runs it on the same connection. No method of this class locks Mutex.
 */
using System;
using System.Collections.Generic;
using Garrovia.Rdm;
using Logging;

namespace CordelDBLink
{
    /// <summary>
    /// The link to the Cordel database: one connection for the whole service, opened by OpenDB
    /// and used by the savers under the Mutex lock.
    /// </summary>
    public static class Cordel
    {
        public static readonly object Mutex = new object();

        /// <summary>
        /// Replaced by SetLogger; every failure in OpenDB and Save is written here.
        /// </summary>
        private static Logger logger = new Logger();
        /// <summary>
        /// Null until OpenDB and again after CloseDB, and Save throws while it is null. A
        /// connection that is set but closed is reopened by Save.
        /// </summary>
        private static RdmConnection connection;

        public static void SetLogger(Logger newLogger)
        {
            logger = newLogger;
        }

        /// <summary>
        /// Opens the database by name through the provider's TCP connection (no Host: the
        /// engine on this machine). Returns 0 when it opened and 1 when it did not.
        /// </summary>
        public static int OpenDB(string path)
        {
            // Assigned before Open, so a failed open leaves a closed, non-null connection that the
            // next Save tries to open again.
            connection = new RdmConnection("Database=" + path);
            try
            {
                connection.Open();
                return 0;
            }
            catch (Exception ex)
            {
                // The error is logged but not thrown; the caller learns of it only from the return
                // value 1.
                logger.Write("Cordel: Kan ikke åpne databasen " + path + ": " + ex.Message, Logger.LogLevelError);
                return 1;
            }
        }

        public static void CloseDB()
        {
            if (connection != null)
            {
                connection.Close();
                // Clearing the field makes later saves throw the not-opened exception instead of
                // reopening.
                connection = null;
            }
        }

        /// <summary>
        /// Writes the import header, each order and its items in one transaction.
        /// </summary>
        public static void SaveToDb(Dictionary<HtermOrdre, List<HtermItem>> ordrer, HtermImport import)
        {
            Save(import, importNr =>
            {
                // Numbers the orders from 1 in the dictionary's enumeration order. Each item
                // stores this number as ordrelinjenr to point at its order row.
                int ordreLinje = 0;
                foreach (var kv in ordrer)
                {
                    ordreLinje++;
                    var ordre = kv.Key;
                    // An order without a customer still writes a row: KundeNr 0 and empty customer
                    // texts.
                    var kunde = ordre.Kunde ?? new HtermKunde();
                    Execute("insert into htermordre (importnr, linjenr, ordrenr, type, medarbnr, kundenr, kundenavn, " +
                            "adresse1, adresse2, postnr, poststed, orgnr, kundeordreref, kundebestillingsnr, kundeprosjektnr, " +
                            "autofaktdate, startdate, enddate) values (:importnr, :linjenr, :ordrenr, :type, :medarbnr, :kundenr, " +
                            ":kundenavn, :adresse1, :adresse2, :postnr, :poststed, :orgnr, :kundeordreref, :kundebestillingsnr, " +
                            ":kundeprosjektnr, :autofaktdate, :startdate, :enddate)",
                        "importnr", importNr, "linjenr", ordreLinje, "ordrenr", ordre.OrdreNr, "type", ordre.Type,
                        "medarbnr", ordre.MedarbNr, "kundenr", kunde.KundeNr, "kundenavn", kunde.Navn,
                        "adresse1", kunde.Adresse1, "adresse2", kunde.Adresse2, "postnr", kunde.PostNr,
                        "poststed", kunde.PostSted, "orgnr", kunde.OrgNr, "kundeordreref", ordre.KundeOrdreRef,
                        "kundebestillingsnr", ordre.KundeBestillingsNr, "kundeprosjektnr", ordre.KundeProsjektNr,
                        "autofaktdate", ordre.AutofaktDate, "startdate", ordre.StartDate, "enddate", ordre.EndDate);

                    // Restarts for every order, so the third item of the second order gets
                    // ordrelinjenr 2 and linjenr 3.
                    int itemLinje = 0;
                    foreach (var item in kv.Value)
                    {
                        itemLinje++;
                        Execute("insert into htermitem (importnr, ordrelinjenr, linjenr, posttype, varenr, antall, pris, " +
                                "rabattfaktor, selvkost, beskrivelse, enhet, kundelinjeref, punktnr, lagerid, dato, medarbnr, notat) " +
                                "values (:importnr, :ordrelinjenr, :linjenr, :posttype, :varenr, :antall, :pris, :rabattfaktor, " +
                                ":selvkost, :beskrivelse, :enhet, :kundelinjeref, :punktnr, :lagerid, :dato, :medarbnr, :notat)",
                            "importnr", importNr, "ordrelinjenr", ordreLinje, "linjenr", itemLinje, "posttype", item.PostType,
                            "varenr", item.VareNr, "antall", item.Antall, "pris", item.Pris, "rabattfaktor", item.RabattFaktor,
                            "selvkost", item.Selvkost, "beskrivelse", item.Beskrivelse, "enhet", item.Enhet,
                            "kundelinjeref", item.KundeLinjeRef, "punktnr", item.PunktNr, "lagerid", item.LagerId,
                            "dato", item.Dato, "medarbnr", item.MedarbNr, "notat", item.Notat);
                    }
                }
            });
        }

        /// <summary>
        /// Stores each item's Beskrivelse as a note line on the order it belongs to.
        /// </summary>
        public static void SaveNotatLinjerToDb(Dictionary<HtermOrdre, List<HtermItem>> ordrer, HtermImport import)
        {
            Save(import, importNr =>
            {
                int linje = 0;
                foreach (var kv in ordrer)
                {
                    foreach (var item in kv.Value)
                    {
                        linje++;
                        Execute("insert into notatlinje (importnr, linjenr, ordrenr, tekst) values (:importnr, :linjenr, :ordrenr, :tekst)",
                            "importnr", importNr, "linjenr", linje, "ordrenr", kv.Key.OrdreNr, "tekst", item.Beskrivelse);
                    }
                }
            });
        }

        /// <summary>
        /// Runs one save in a transaction behind a new import header. On any failure the
        /// transaction is rolled back, the connection is closed so that the next save opens it
        /// again, and CordelDbLinkSaveException is thrown.
        /// </summary>
        private static void Save(HtermImport import, Action<int> writeRows)
        {
            // Checked outside the try, so this case is neither logged nor rolled back.
            if (connection == null)
            {
                throw new CordelDbLinkSaveException("Cordel-databasen er ikke åpnet.", null);
            }

            RdmTransaction transaction = null;
            try
            {
                // Reopens a connection that a failed OpenDB or an earlier failed save left closed.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }

                transaction = connection.BeginTransaction();
                object last;
                using (var command = new RdmCommand("select max(importnr) from htermimport", connection))
                {
                    last = command.ExecuteScalar();
                }
                // An empty table gives null or DBNull and so number 1; a highest number of 41
                // gives 42.
                int importNr = (last == null || last is DBNull) ? 1 : Convert.ToInt32(last) + 1;
                Execute("insert into htermimport (importnr, idkode, type, merknad, datoogtid) values (:importnr, :idkode, :type, :merknad, :datoogtid)",
                    "importnr", importNr, "idkode", import.IdKode, "type", import.Type, "merknad", import.Merknad, "datoogtid", import.DatoOgTid);
                // The header and every row the callback writes share one transaction. A failure in
                // any row removes them all, the header included.
                writeRows(importNr);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                logger.Write("Cordel: Lagring feilet: " + ex.Message, Logger.LogLevelError);
                // Nested, so that a failing rollback or close is only logged and the exception
                // thrown still carries the original error.
                try
                {
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }
                    // The field keeps the closed connection, so the next Save reopens it.
                    connection.Close();
                }
                catch (Exception closeEx)
                {
                    logger.Write("Cordel: Tilbakerulling feilet: " + closeEx.Message, Logger.LogLevelError);
                }
                throw new CordelDbLinkSaveException("Lagring i Cordel feilet: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs one statement with its values given as name, value pairs. A null text and an
        /// unset date (DateTime.MinValue) are stored as NULL.
        /// </summary>
        private static void Execute(string sql, params object[] namesAndValues)
        {
            using (var command = new RdmCommand(sql, connection))
            {
                // Even positions hold parameter names and the odd position after each holds its
                // value.
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    var value = namesAndValues[i + 1];
                    // Date fields that were never set keep DateTime.MinValue, so an order without
                    // an EndDate stores NULL in enddate.
                    if (value == null || (value is DateTime && (DateTime)value == DateTime.MinValue))
                    {
                        value = DBNull.Value;
                    }
                    command.Parameters.Add((string)namesAndValues[i], value);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
