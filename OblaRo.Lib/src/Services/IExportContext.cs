/*
 * Turns case records into export jobs for a format and runs them, reporting through an
 * IExecutionStatus. It also exposes the services that the exports draw on: settings, files,
 * navigation, the repository, media, transcript rendering, image writing, case paths and
 * highlighters.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.IO.Export;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IExportContext
{
    /// <summary>
    /// outputFilename defaults to null, and the jobs come back as an array that is then passed to
    /// Export.
    /// </summary>
    Task<IReadOnlyArray<IExport>> CreateExports(ExportFormat format, IReadOnlyArray<ICaseRecord> records, string? outputFilename = null);

    Task Export(IReadOnlyArray<IExport> exports, IExecutionStatus status);

    IAppSettings AppSettings { get; }
    ExportSettings Settings { get; }
    IFileManager FileManager { get; }
    INavigationService NavigationService { get; }
    IRepository Repository { get; }
    IMediaContext MediaContext { get; }
    IMediaProvider MediaProvider { get; }
    ITranscriptLineRenderer TranscriptRenderer { get; }
    IImageWriter ImageWriter { get; }
    ICasePaths CasePaths { get; }
    IReadOnlyArray<Highlighter> Highlighters { get; }
}
