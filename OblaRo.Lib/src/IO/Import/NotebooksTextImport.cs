using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import
{
  /// <summary>
  /// A notebook import source that opens text files containing lists media ids
  /// (i.e tape numbers), and imports each tape number's records into a notebook named
  /// after the media id.
  /// </summary>
  /// <remarks>
  /// The format for a text-formatted notebook import is:
  /// media_id,line_number,text
  /// </remarks>
  public class NotebooksTextImport : TextMediaIdImport<Notebook, Notebook>
  {
    /// <summary>
    /// Initializes the instance.
    /// </summary>
    public NotebooksTextImport(string path, IImportContext importContext) : base(path, importContext) { }

    /// <summary>
    /// Initializes the instance with a parent.
    /// </summary>
    public NotebooksTextImport(string path, Notebook parent, IImportContext importContext) : base(path, parent, importContext) { }

    /// <summary>
    /// Called to initialize a parent when one does not already exist, or is unknown.
    /// </summary>
    protected override Notebook CreateParent()
    {
      // The new notebook is named after the media ID of the line being read, so each media ID gets
      // its own notebook.
      var n = ImportContext.Repository.CreateRecord<Notebook>();
      n.Name = CurrentMediaId;

      return n;
    }
  }
}
