namespace OblaRo.Services;

/// <summary>
/// Absolute folder paths for an open case.
/// </summary>
public interface ICasePaths
{
    /// <summary>
    /// Resolves a case folder and takes any remapping into account.
    /// </summary>
    string GetAbsoluteFolderPath(CaseFolder folder);
    /// <summary>
    /// True when the folder points somewhere other than its default location.
    /// </summary>
    bool IsRemapped(CaseFolder folder);

    string AudiovisualsFolder { get; }
    string SynchedVideosFolder { get; }
    string TranscriptsFolder { get; }
    string DocumentsFolder { get; }
    string ExportsFolder { get; }
    string NativeFolder { get; }
    string ReportsFolder { get; }
    string TreatmentsFolder { get; }
    /// <summary>
    /// Gets the absolute path to the case folder's backup folder, where all backup
    /// files for the case are stored.
    /// </summary>
    string BackupFolder { get; }
    /// <summary>
    /// Gets the absolute path to the case folder.
    /// </summary>
    string CaseFolder { get; }
    /// <summary>
    /// Gets the folder path that the case folder is located in. This is one directory
    /// up from <see cref="CaseFolder" />.
    /// </summary>
    string CaseFolderLocation { get; }
    /// <summary>
    /// Gets the absolute path to the case's database file.
    /// </summary>
    string Database { get; }
}
