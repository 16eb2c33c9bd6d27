/*
 * Adds a settable parent record to XML imports; the protected constructor leaves Parent null.
 */
using OblaRo.Models;

namespace OblaRo.IO.Import
{
    public abstract class XmlImport<TParent> : XmlImport where TParent : class, IParentRecord
    {
        protected XmlImport(string path, IImportContext importContext) : this(path, null, importContext)
        {
        }

        public XmlImport(string path, TParent parent, IImportContext importContext) : base(path, importContext)
            => Parent = parent;

        public TParent Parent { get; set; }
    }
}
