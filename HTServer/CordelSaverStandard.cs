using System;
using System.Collections.Generic;
using HTServerServer;
using Logging;

namespace HTServer
{
    /// <summary>
    /// Marks every order with the standard type and keeps the parsed order numbers.
    /// </summary>
    public class CordelSaverStandard : CordelSaver
    {

        protected override void PrepareOrders(Dictionary<CordelDBLink.HtermOrdre, List<CordelDBLink.HtermItem>> orders)
        {
			Settings.logger.Write("CordelSaverStandard: Forbereder lagring av ordrer i Cordel.", Logger.LogLevelDebug);
            foreach (KeyValuePair<CordelDBLink.HtermOrdre, List<CordelDBLink.HtermItem>> kv in orders)
            {
                kv.Key.Type = CordelDBLink.HtermOrdre.TypeStandard;
            }
        }

        protected override void PrepareImport(CordelDBLink.HtermImport import)
        {
            import.IdKode = 346;
            import.Type = 12;
        }
    }
}
