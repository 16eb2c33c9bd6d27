/*
 * An export that writes to a path and can be cloned to a new output path.
 */
namespace OblaRo.IO.Export
{
    public interface IExportToFile : IExport, IHasPath
    {
        IExportToFile Clone(string newOutputPath, bool deepCopy = false);
    }
}
