/*
 * A license kept in a file, with a path and a bool-returning load method.
 */
namespace OblaRo.Licensing
{
    public interface IFileLicense
    {
        string LicenseFilePath { get; }

        bool LoadFile();
    }
}
