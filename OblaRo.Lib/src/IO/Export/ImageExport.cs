using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Writes the image of one media record (a page, a photo, an annotated treatment) to a PNG file
    /// through the export context's image writer, with the export's image settings.
    /// </summary>
    public class ImageExport : MediaExport<IMediaRecord>, IImageExport
    {
        public ImageExport(IMediaRecord record, string outputPath, IExportContext exportContext, IMediaContext mediaContext)
            : base(record, outputPath, exportContext, mediaContext)
        {
        }

        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            return new ImageExport(Records[0], newOutputPath, ExportContext, MediaContext);
        }

        public override async Task Export(IExecutionStatus status)
        {
            FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path));

            await ExportContext.ImageWriter.Write(Records[0], Path, ExportContext.Settings.ImageWriterSettings, status);
        }
    }
}
