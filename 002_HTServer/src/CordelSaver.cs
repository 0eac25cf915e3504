/*
 * Turns parsed orders and their import record into the form the Cordel database expects, then
 * stores them. SaveToCordel first runs the PrepareOrders and PrepareImport hooks, which change the
 * passed objects in place. It then hands both objects to Cordel.SaveToDb while holding
 * Cordel.Mutex. The base hooks do nothing. Each subclass sets its own order type and gives the
 * import the same IdKode and Type values, and CordelSaverHenteordre also moves order numbers into
 * reference fields.
 */
using System.Collections.Generic;
using CordelDBLink;

namespace HTServer
{
    public class CordelSaver
    {
        public void SaveToCordel(Dictionary<HtermOrdre, List<HtermItem>> ordrer, HtermImport import)
        {
            PrepareOrders(ordrer);
            PrepareImport(import);
            // Every save made through this class waits its turn on Cordel.Mutex, as does any other
            // code that locks the same object. Preparation runs before the lock is taken, so it
            // does not hold up other savers.
            lock (Cordel.Mutex)
            {
                Program.logger.Write("CordelSaver: Lagrer data i Cordeldatabasen.", Logging.Logger.LogLevelDebug);
                Cordel.SaveToDb(ordrer, import);
            }
        }

        protected virtual void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> ordrer)
        { 
        }

        protected virtual void PrepareImport(HtermImport import)
        {
        }
    }

    public class CordelSaverHenteordre : CordelSaver
    {
        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
            Program.logger.Write("CordelSaverHenteordre: Forbereder lagring av henteordre i Cordel.", Logging.Logger.LogLevelDebug);

            foreach (KeyValuePair<HtermOrdre, List<HtermItem>> entry in orders)
            {
                entry.Key.Type = HtermOrdre.TypeHenteordre;
                // The reference has to be copied before OrdreNr is cleared on the next line, or it
                // would read "0".
                entry.Key.KundeOrdreRef = entry.Key.OrdreNr.ToString();
                entry.Key.OrdreNr = 0;

                foreach(HtermItem htermItem in entry.Value)
                {
                    // Each line reference is rebuilt from empty, so any earlier value is dropped.
                    // For example, order 123 with PunktNr "7" gives "O123:J7", and with an empty
                    // PunktNr it gives "O123". The colon appears only when both parts are present.
                    htermItem.KundeLinjeRef = "";

                    if(entry.Key.KundeOrdreRef.Length>0)
                    {
                        htermItem.KundeLinjeRef += "O"+entry.Key.KundeOrdreRef;
                    }

                    if(htermItem.PunktNr.Length>0)
                    {
                        htermItem.KundeLinjeRef += (htermItem.KundeLinjeRef.Length>0 ? ":" : "") + "J" + htermItem.PunktNr;
                    }
                }
            }
        }

        protected override void PrepareImport(HtermImport import)
        {
            import.IdKode = 346;
            import.Type = 12;
        }

    }

    public class CordelSaverBestilling : CordelSaver
    {
        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
            Program.logger.Write("CordelSaverBestilling: Forbereder lagring av bestilling i Cordel.", Logging.Logger.LogLevelDebug);

            foreach (KeyValuePair<HtermOrdre, List<HtermItem>> entry in orders)
            {
                entry.Key.Type = HtermOrdre.TypeBestilling;
                entry.Key.OrdreNr = 0;
            }
        }

        protected override void PrepareImport(HtermImport import)
        {
            import.IdKode = 346;
            import.Type = 12;
        }

    }

    public class CordelSaverStandard : CordelSaver
    {
        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
            Program.logger.Write("CordelSaverStandard: Forbereder lagring av ordrer i Cordel.", Logging.Logger.LogLevelDebug);

            foreach (KeyValuePair<HtermOrdre, List<HtermItem>> entry in orders)
            {
                entry.Key.Type = HtermOrdre.TypeStandard;
            }
        }

        protected override void PrepareImport(HtermImport import)
        {
            import.IdKode = 346;
            import.Type = 12;
        }

    }


} //end of HTServer
