using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using System.Threading.Tasks;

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

    /// <summary>
    /// Base for exports that write one XML file.
    /// </summary>
    public abstract class XmlExport : XmlFile, IExportToFile
    {
        protected XmlExport(string outputPath, IExportContext exportContext)
            : base(outputPath, exportContext.FileManager)
        {
            ExportContext = exportContext;
            DisplayName = Filename ?? string.Empty;
        }

        public IExportContext ExportContext { get; }

        public string DisplayName { get; }

        public abstract IExportToFile Clone(string newOutputPath, bool deepCopy = false);

        public abstract Task Export(IExecutionStatus status);
    }
}
