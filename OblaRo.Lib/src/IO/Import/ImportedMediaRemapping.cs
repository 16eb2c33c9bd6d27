/*
 * Choices for media found in the import folder: ignore it or copy it.
 */
namespace OblaRo.IO.Import
{
    public enum ImportedMediaRemapping
    {
        Unspecified,
        IgnoreMediaFoundInImportFolder,
        CopyMediaFoundInImportFolder
    }
}
