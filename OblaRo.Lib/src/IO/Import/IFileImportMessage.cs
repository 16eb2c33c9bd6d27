/*
 * An import message tied to a file import and its file status.
 */
namespace OblaRo.IO.Import
{
    public interface IFileImportMessage : IImportMessage, IFileStatus
    {
        IFileImport Import { get; }
    }
}
