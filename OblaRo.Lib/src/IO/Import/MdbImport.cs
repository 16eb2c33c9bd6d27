using OblaRo.Data;
using OblaRo.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Import
{
  /// <summary>
  /// Represents an on-disk MDB file to import OblaRo records from.
  /// </summary>
  public abstract class MdbImport : FileBase, IFileImport
  {
    /// <summary>
    /// Initializes the importer.
    /// </summary>
    public MdbImport(string path, IImportContext importContext) : base(path, importContext.FileManager)
    {
      // The context is kept for subclasses, which read their repository and file manager through
      // it during Import.
      ImportContext = importContext;
      // The display name is the bare file name, taken once at construction, so later changes to
      // the path do not reach it.
      DisplayName = Filename;
    }

    /// <summary>
    /// Gets the context to use when importing.
    /// </summary>
    public IImportContext ImportContext { get; }

    /// <summary>
    /// Gets the display name of the file.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Imports based on the format.
    /// </summary>
    public abstract Task Import(IExecutionStatus status);
  }
}
