/*
 * Contract for turning an import stream into orders with their item lists, plus the import record
 * through the out parameter.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using Logging;
using System.IO;

using CordelDBLink;

namespace HTServer
{
    public interface FileParser
    {
        Dictionary<HtermOrdre, List<HtermItem>> Parse(Stream stream, out HtermImport import);

    }
}
