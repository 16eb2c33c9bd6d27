/*
 * Base for XML file imports: it keeps the import context, takes the file manager from it for the
 * XmlFile base, and uses the file name as DisplayName, while subclasses implement Import.
 */
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.IO.Import
{
    public abstract class XmlImport : XmlFile, IFileImport
    {
        public abstract Task Import(IExecutionStatus status);

        protected XmlImport(string path, IImportContext importContext) : base(path, importContext.FileManager)
        {
            ImportContext = importContext;
            DisplayName = Filename;
        }

        public IImportContext ImportContext { get; }

        public string DisplayName { get; }
    }
}
