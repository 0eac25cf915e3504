/*
 * Prepares Bestilling orders before the base save: every order gets the Bestilling type and has
 * its order number reset to 0, and the import record gets fixed IdKode and Type values.
 */
using System;
using System.Collections.Generic;
using CordelDBLink;
using HTServerServer;
using Logging;

namespace HTServer
{
	public class CordelSaverBestilling : CordelSaver
	{

		protected override void PrepareOrders(Dictionary<HtermOrdre, List<HtermItem>> orders)
		{
			Settings.logger.Write("CordelSaverBestilling: Forbereder lagring av bestilling i Cordel.", Logger.LogLevelDebug);
			foreach(KeyValuePair<HtermOrdre,List<HtermItem>> kv in orders)
			{
				kv.Key.Type = HtermOrdre.TypeBestilling;
				kv.Key.OrdreNr = 0;
			}
		}

		protected override void PrepareImport(HtermImport import)
		{
			import.IdKode = 346;
			import.Type = 12;
		}
	}
}
