/*
 * Saves parsed orders and their import record to Cordel: SaveToCordel runs the PrepareOrders and
 * PrepareImport hooks, which do nothing here and exist for subclasses to override, then writes
 * while holding the lock on Cordel.Mutex.
 */
using System.Collections.Generic;
using CordelDBLink;
using HTServerServer;
using Logging;

namespace HTServer
{
	public class CordelSaver
	{

		public virtual void SaveToCordel(Dictionary<HtermOrdre, List<HtermItem>> ordrer, HtermImport import)
		{
			PrepareOrders(ordrer);
			PrepareImport(import);

			lock(Cordel.Mutex)
			{
				Settings.logger.Write("CordelSaver: Lagrer data i Cordeldatabasen.", Logger.LogLevelDebug);
				Cordel.SaveToDb(ordrer, import);
			}
		}

		protected virtual void PrepareOrders(Dictionary<HtermOrdre,List<HtermItem>> ordrer) {}

		protected virtual void PrepareImport(HtermImport import) { }
	}
}
