using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using System.Threading.Tasks;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Turns records into export jobs and runs them, sharing the services they need.
    /// </summary>
    public interface IExportContext
    {
        /// <summary>
        /// outputFilename applies when no default output name is wanted; null keeps the default.
        /// </summary>
        Task<IReadOnlyArray<IExport>> CreateExports(ExportFormat format, IReadOnlyArray<IRecord> records, string outputFilename = null);

        Task Export(IReadOnlyArray<IExport> exports, IExecutionStatus status);

        /// <summary>
        /// The path in the export folder (or the rooted path given) that a new output file may
        /// take, asking the user what to do when a file is there already.
        /// </summary>
        Task<string> ConfirmOutputFilePath(string filename, bool showApplyToAll);

        /// <summary>
        /// Gives the media of the scripts unique media IDs before they are exported; false when the
        /// user declines.
        /// </summary>
        Task<bool> ConfirmUniqueBarcodes(System.Collections.Generic.IReadOnlyList<IScriptRecord> records);

        #region Services Accessor Shortcuts

        /// <summary>
        /// Shortcuts that expose shared services to each export.
        /// </summary>
        ExportSettings Settings { get; }

        IAppSettings AppSettings { get; }

        IFileManager FileManager { get; }

        INavigationService NavigationService { get; }

        IRepository Repository { get; }

        IMediaContext MediaContext { get; }

        IMediaProvider MediaProvider { get; }

        ITranscriptLineRenderer TranscriptRenderer { get; }

        IImageWriter ImageWriter { get; }

        ICasePaths CasePaths { get; }

        IReadOnlyArray<Highlighter> Highlighters { get; }

        #endregion
    }
}
