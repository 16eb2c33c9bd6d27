/*
 * A file status message that names the import it came from.
 */
namespace OblaRo.IO.Import
{
    public interface IImportMessage : IFileStatus
    {
        IImport Import { get; }
    }
}
