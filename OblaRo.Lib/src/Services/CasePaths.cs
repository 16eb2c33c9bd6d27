/*
 * Resolves one case's on-disk locations from the path of its database file. The case folder is the
 * database's directory, and its parent is the folder that holds cases. The static paths are fixed
 * at construction. Each remappable folder is recomputed on every read by GetAbsoluteFolderPath,
 * which holds the current case and applies any folder remap stored in its settings. IsRemapped
 * compares that result with the default location using the file manager's path comparer.
 */
using Autofac;
using OblaRo.Data;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ICasePaths))]
public class CasePaths : CaseScopedService, ICasePaths
{
    public CasePaths(string caseDbPath, ICaseContextSource caseContext, IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext)
        : base(caseContext, oblaRoContext)
    {
        // For example, with a database at C:\Cases\Smith\case.db, CaseFolder becomes
        // C:\Cases\Smith and CaseFolderLocation becomes C:\Cases.
        CaseFolder = Path.GetDirectoryName(caseDbPath)!;
        CaseFolderLocation = Path.GetDirectoryName(CaseFolder)!;
        Database = caseDbPath;
        DataContext = dataContext;
    }

    protected IDataContext DataContext { get; }

    // Static paths
    public string BackupFolder => CaseFolder;
    public string CaseFolder { get; }
    public string CaseFolderLocation { get; }
    public string Database { get; }

    // Remappable paths
    public string AudiovisualsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Audiovisuals);
    public string SynchedVideosFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.SynchedVideos);
    public string TranscriptsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Transcripts);
    public string DocumentsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Documents);
    public string NativeFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Native);
    public string ExportsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Exports);
    public string ReportsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Reports);
    public string TreatmentsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Treatments);

    /// <summary>
    /// The comparison is made on absolute paths, so a relative remap that resolves to the default
    /// folder counts as not remapped.
    /// </summary>
    public bool IsRemapped(CaseFolder folder) => !DataContext.FileManager.Paths.Comparer.Equals(Path.Combine(CaseFolder, folder.GetDefaultRelativeFolderPath()), GetAbsoluteFolderPath(folder));

    public string GetAbsoluteFolderPath(CaseFolder folder)
    {
        // Every remappable folder property goes through here, so reading any of them throws
        // CaseNotAvailableException when the case context cannot be held.
        if (!CaseContext.TryHold(out var heldCase))
            throw new CaseNotAvailableException();

        // Disposing the held case releases the hold once the path has been computed.
        using var currentCase = heldCase;
        var defaultRelativePath = folder.GetDefaultRelativeFolderPath();
        var absolutePath = Path.Combine(currentCase.CasePaths.CaseFolder, defaultRelativePath);
        var remaps = currentCase.CaseProperties.Settings?.FolderPaths.ReadOnly;
        if (remaps is not null && remaps.Count > 0)
        {
            // Only the first remap entry for this folder is used, and an entry with a null Path
            // keeps the default location.
            var remap = remaps.FirstOrDefault(p => p.Folder == folder);
            var remapped = remap?.Path;
            if (remapped is not null)
            {
                // A relative remap such as "..\Media" is combined with the case folder, while an
                // absolute remap replaces the default path outright.
                if (remap!.IsRelative)
                    absolutePath = Path.Combine(currentCase.CasePaths.CaseFolder, remapped);
                else
                    absolutePath = remapped;
            }
        }

        return absolutePath;
    }
}
