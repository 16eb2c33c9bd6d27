/*
 * Holds the single record, the export context, the media context and the display name that
 * subclasses use; the output path and file manager go to FileBase, and subclasses supply Clone and
 * Export.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Base for exports that write one file made from a media record.
    /// </summary>
    public abstract class MediaExport<TRecord> : FileBase, IExportToFile
        where TRecord : class, IMediaRecord
    {
        protected MediaExport(TRecord record, string outputPath, IExportContext exportContext, IMediaContext mediaContext)
            : base(outputPath, exportContext.FileManager)
        {
            // The single record is wrapped as a one-element Records array.
            Records = ReadOnlyArray.AsReadOnlyArrayOf(record);
            ExportContext = exportContext;
            MediaContext = mediaContext;
            // Set once from the base's Filename, and empty when that is null.
            DisplayName = Filename ?? string.Empty;
        }

        public IReadOnlyArray<TRecord> Records { get; }

        public IExportContext ExportContext { get; }

        public IMediaContext MediaContext { get; }

        public string DisplayName { get; }

        public abstract IExportToFile Clone(string newOutputPath, bool deepCopy = false);

        public abstract Task Export(IExecutionStatus status);
    }
}
