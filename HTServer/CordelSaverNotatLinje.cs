/*
 * Saves note lines through Cordel.SaveNotatLinjerToDb under the same Cordel.Mutex lock. It
 * overrides SaveToCordel itself, so neither prepare hook runs and nothing is logged.
 */
using System.Collections.Generic;
using CordelDBLink;
using HTServerServer;
using Logging;

namespace HTServer
{
    public class CordelSaverNotatLinje : CordelSaver
    {
        public override void SaveToCordel(Dictionary<HtermOrdre, List<HtermItem>> ordrer, HtermImport import)
        {
            lock (Cordel.Mutex)
            {
                Cordel.SaveNotatLinjerToDb(ordrer, import);
            }
        }
    }
}
