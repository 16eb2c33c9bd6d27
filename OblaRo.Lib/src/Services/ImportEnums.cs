/*
 * Enums that describe import choices: what happened to each imported id, how existing records are
 * handled, and what to do with media found in the import folder.
 */
namespace OblaRo.Services;

public enum IdImportStatus
{
    Unspecified,
    DoNotImport_UserCancelled,
    DoNotImport_MatchesExisting,
    Import_UsingOriginalId,
    Import_UsingUpdatedId
}

public enum ImportMode
{
    CreateNew,
    UpdateIfExisting,
    UpdateWithBackup
}

public enum ImportedMediaRemapping
{
    Unspecified,
    IgnoreMediaFoundInImportFolder,
    CopyMediaFoundInImportFolder
}
