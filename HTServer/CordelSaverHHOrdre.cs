/*
 * Prepares orders for the base save by setting every order's type to Bestilling. Unlike
 * CordelSaverBestilling it keeps each order number, and it gives the import record the same fixed
 * IdKode and Type values as the other savers.
 */
using System;
using System.Collections.Generic;
using CordelDBLink;
using HTServerServer;
using Logging;

namespace HTServer
{
    class CordelSaverHHOrdre : CordelSaver
    {
        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
			Settings.logger.Write("CordelSaverBestilling: Forbereder lagring av bestilling i Cordel.", Logger.LogLevelDebug);
            foreach (KeyValuePair<HtermOrdre, List<HtermItem>> kv in orders)
            {
                kv.Key.Type = HtermOrdre.TypeBestilling;
            }
        }

        protected override void PrepareImport(HtermImport import)
        {
            import.IdKode = 346;
            import.Type = 12;
        }
    }
}
