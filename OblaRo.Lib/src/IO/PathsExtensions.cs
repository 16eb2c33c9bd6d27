/*
 * Builds full paths under the install and asset folders from relative paths, with a
 * per-architecture fallback for library folders.
 */
using System.IO;

namespace OblaRo.IO
{
    public static class PathsExtensions
    {
        public static string GetAssetPath(this IPaths p, string relativePath)
        {
            return Path.Combine(p.AssetsFolder, relativePath);
        }

        public static string GetLibraryPath(this IPaths p, string relativePath)
        {
            var result = Path.Combine(p.InstallFolder, relativePath.Replace("/Libraries/", "/"));
            if (!Directory.Exists(result))
            {
                // Used only when the plain folder is missing. Trailing separators are dropped and
                // a dash plus the architecture name is appended; that folder is used if it exists,
                // otherwise the plain path is returned.
                var archSuffix = "-" + Globals.Platform.Runtime.GetArchitectureName(true);
                var resultTrimmed = result.TrimEnd('\\', '/');
                if (!resultTrimmed.EndsWith(archSuffix))
                {
                    var archResult = resultTrimmed + archSuffix;
                    if (Directory.Exists(archResult))
                    {
                        result = archResult;
                    }
                }
            }

            return result;
        }
    }
}
