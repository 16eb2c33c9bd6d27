namespace OblaRo.IO.Import
{
    /// <summary>
    /// An import that reads its records from one file.
    /// </summary>
    public interface IFileImport : IImport, IFile
    {
    }
}
