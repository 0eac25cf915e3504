/*
 * Prepares orders for the base save by marking every order as the standard type and leaving order
 * numbers untouched, and gives the import record the same fixed IdKode and Type values as the
 * other savers.
 */
using System;
using System.Collections.Generic;
using CordelDBLink;
using HTServerServer;
using Logging;

namespace HTServer
{
    public class CordelSaverStandard : CordelSaver
    {

        protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
        {
			Settings.logger.Write("CordelSaverStandard: Forbereder lagring av ordrer i Cordel.", Logger.LogLevelDebug);
            foreach (KeyValuePair<HtermOrdre, List<HtermItem>> kv in orders)
            {
                kv.Key.Type = HtermOrdre.TypeStandard;
            }
        }

        protected override void PrepareImport(HtermImport import)
        {
            import.IdKode = 346;
            import.Type = 12;
        }
    }
}
