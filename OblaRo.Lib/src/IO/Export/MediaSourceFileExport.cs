using System;
using OblaRo.Models;
using OblaRo.Media;
using System.IO;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Copies the media attachment files for the given records.
    /// Records are currently limited to 1.
    /// 
    /// Files will be placed in the specified folder.
    /// The subfolder is expected to be handled outside of this class.
    /// </summary>
    public class MediaSourceFileExport : MediaExport<IMediaRecordWithFile>, IImageExport
    {
        public MediaSourceFileExport(IMediaRecordWithFile record, String outputPath, IExportContext exportContext, IMediaContext mediaContext) : base(record, outputPath, exportContext, mediaContext)
        {
        }


        /// <summary>
        /// Only the first record is carried into the clone, and deepCopy has no effect.
        /// </summary>
        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        {
            return new MediaSourceFileExport(Records[0], newOutputPath, ExportContext, MediaContext);
        }


        public override async Task Export(IExecutionStatus status)
        {
            String path = this.Path;
            // The destination folder is created before the copy so the copy has somewhere to
            // write.
            FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(path));

            // Only the first record is exported, so Records must hold at least one.
            var record = Records[0];
            // A missing source file fails the export with the record's label instead of a copy
            // error.
            if (!record.TryFindExistingMediaPath(out String sourcePath))
                throw new Exception($"Media file not found for record {record.GetLabel()}.");

            await FileManager.CopyFile(sourcePath, path, status);
        }
    }
}
