/*
 * An equality comparer for path strings that also tests same file, same volume and path prefix.
 */
using System.Collections.Generic;

namespace OblaRo.IO
{
    public interface IPathComparer : IEqualityComparer<string>
    {
        bool IsSameFile(string path1, string path2);

        bool IsSameVolume(string path1, string path2);

        bool PathBeginsWith(string path, string beginsWith);

        bool IsCaseSensitive { get; }
    }
}
