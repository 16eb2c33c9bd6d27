using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Base for exports that write a fixed set of case records of one type to a single output path.
    /// </summary>
    public abstract class XmlExport<TRecord> : XmlExport
        where TRecord : class, ICaseRecord
    {
        public XmlExport(IReadOnlyArray<TRecord> records, string outputPath, IExportContext exportContext)
            : base(outputPath, exportContext)
        {
            Records = records;
        }

        public IReadOnlyArray<TRecord> Records { get; }
    }
}
