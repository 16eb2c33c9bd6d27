/*
 * Holds the shared settings and services for a batch of imports. CreateImports turns paths of one
 * ImportFormat under a parent record into import jobs, and Import runs them with an execution
 * status. ConfirmId settles how one media record's ID is handled. IdConflictHandlingMode and
 * FoundMediaRemapping are settable, so a caller can store a choice on the context.
 */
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

namespace OblaRo.IO.Import
{
    public interface IImportContext
    {
        Task<IdImportStatus> ConfirmId(IL1Media record);

        IReadOnlyArray<IImport> CreateImports(ImportFormat format, IReadOnlyArray<string> paths, IParentRecord parent);

        /// <summary>
        /// Imports the specified files using the specified import context settings.
        /// </summary>
        Task Import(IReadOnlyArray<IImport> imports, IExecutionStatus status);

        /// <summary>
        /// An IdImportStatus value whose flags combine the import decision with ID and backup
        /// choices.
        /// </summary>
        IdImportStatus IdConflictHandlingMode { get; set; }

        /// <summary>
        /// Null means no remapping has been stored, which is distinct from the Unspecified value.
        /// </summary>
        ImportedMediaRemapping? FoundMediaRemapping { get; set; }

        #region Services Accessor Shortcuts

        ImportSettings Settings { get; }

        IAppSettings AppSettings { get; }

        ITranscriptToolkit TranscriptToolkit { get; }

        INavigationService NavigationService { get; }

        IBatesNumberingService BatesService { get; }

        IFileManager FileManager { get; }

        IRepository Repository { get; }

        IMediaProvider MediaProvider { get; }

        ICommandManager CommandManager { get; }

        ICasePaths CasePaths { get; }

        IAudiovisualProbe AudiovisualProbe { get; }

        #endregion
    }
}
