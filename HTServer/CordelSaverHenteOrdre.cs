/*
 * Turns orders into Henteordre records before the base save: each order's number moves into
 * KundeOrdreRef and is then cleared, and each item gets a KundeLinjeRef built from that reference
 * and its PunktNr.
 */
using System;
using System.Collections.Generic;
using CordelDBLink;
using HTServerServer;
using Logging;

namespace HTServer
{
    public class CordelSaverHenteordre : CordelSaver
    {

        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
            Settings.logger.Write("CordelSaverHenteordre: Forbereder lagring av henteordre i Cordel.", Logger.LogLevelDebug);
            foreach (KeyValuePair<HtermOrdre, List<HtermItem>> kv in orders)
            {
                kv.Key.Type = HtermOrdre.TypeHenteordre;
                // The number must be copied before the next line clears it; in the other order
                // every reference would read "0".
                kv.Key.KundeOrdreRef = kv.Key.OrdreNr.ToString();
                kv.Key.OrdreNr = 0;
                foreach(HtermItem item in kv.Value) {
	                item.KundeLinjeRef = "";
                    if(kv.Key.KundeOrdreRef.Length > 0) {
                        item.KundeLinjeRef = item.KundeLinjeRef + "O" + kv.Key.KundeOrdreRef;
                    }
                    if(item.PunktNr.Length > 0) {
                        // Example: OrdreNr 4711 and PunktNr "3" give "O4711:J3", while an empty
                        // PunktNr leaves "O4711".
                        item.KundeLinjeRef = item.KundeLinjeRef + (item.KundeLinjeRef.Length > 0 ? ":" : "") + "J" + item.PunktNr;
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
}
