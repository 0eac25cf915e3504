using System;

namespace CordelDBLink
{
    /// <summary>
    /// The header of one import: where the data came from and when.
    /// </summary>
    public class HtermImport
    {
        public int IdKode;
        public int Type;
        public string Merknad = "";
        public DateTime DatoOgTid = DateTime.Now;
    }
}
