/*
 * Extension helpers turning relative paths into absolute ones under the asset and install folders.
 */
using IOPath = System.IO.Path;

namespace OblaRo.Services;

public static class PathsExtensions
{
    public static string GetAssetPath (this IPaths p, string relativePath)
        => IOPath.Combine (p.AssetsFolder, relativePath);

    public static string GetLibraryPath (this IPaths p, string relativePath)
    {
        var installFolder = p.InstallFolder;
        // Drops an interior "/Libraries/" segment, e.g. "Plugins/Libraries/a.dll" becomes
        // "Plugins/a.dll".
        relativePath = relativePath.Replace ("/Libraries/", "/");
        return IOPath.Combine (installFolder, relativePath);
    }
}
