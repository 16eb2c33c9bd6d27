/*
 * Builds import jobs from paths under an optional parent record and runs them with an
 * IExecutionStatus. It also holds the ID conflict mode and any media remapping found, both
 * settable, along with the services the imports use.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Services;

public interface IImportContext
{
    IdImportStatus IdConflictHandlingMode { get; set; }
    ImportedMediaRemapping? FoundMediaRemapping { get; set; }

    /// <summary>
    /// Asynchronous, and returns an IdImportStatus for the record, the same type as
    /// IdConflictHandlingMode.
    /// </summary>
    Task<IdImportStatus> ConfirmId(IL1Media record);
    ImportMode GetImportMode();
    /// <summary>
    /// Unlike Import below, creating the jobs is synchronous, and parent may be null.
    /// </summary>
    IReadOnlyArray<IImport> CreateImports(ImportFormat format, IReadOnlyArray<string> paths, IParentRecord? parent);
    Task Import(IReadOnlyArray<IImport> imports, IExecutionStatus status);
    
    IDesignationHelper DesignationHelper { get; }
    INavigationService NavigationService { get; }
    IBatesNumberingService BatesService { get; }
    IFileManager FileManager { get; }
    IRepository Repository { get; }
    IMediaProvider MediaProvider { get; }
    ICommandManager CommandManager { get; }
    ICasePaths CasePaths { get; }
    ImportSettings Settings { get; }
    IAppSettings AppSettings { get; }
}
