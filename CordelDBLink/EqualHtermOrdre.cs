using System.Collections.Generic;

namespace CordelDBLink
{
    /// <summary>
    /// Groups the lines of a file by order: two orders are equal when their order numbers are.
    /// </summary>
    public class EqualHtermOrdre : IEqualityComparer<HtermOrdre>
    {
        public bool Equals(HtermOrdre x, HtermOrdre y)
        {
            return x.OrdreNr == y.OrdreNr;
        }

        public int GetHashCode(HtermOrdre ordre)
        {
            return ordre.OrdreNr;
        }
    }
}
