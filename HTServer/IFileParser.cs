/*
 * Contract for turning a stream into orders mapped to their items, plus a format check.
 */
using System.Collections.Generic;
using CordelDBLink;

namespace HTServer
{
    public interface IFileParser
    {
        Dictionary<HtermOrdre, List<HtermItem>> Parse(System.IO.Stream stream, out HtermImport import);
        bool CheckFormat(System.IO.StreamReader sr);
    }
}
