/*
 * Compares path strings as an IEqualityComparer<string>, reports whether it is case sensitive, and
 * checks same file, same volume and path prefix.
 */
using System.Collections.Generic;

namespace OblaRo.Services;

public interface IPathComparer : IEqualityComparer<string>
{
    bool IsCaseSensitive { get; }

    bool IsSameFile(string path1, string path2);
    bool IsSameVolume(string path1, string path2);
    bool PathBeginsWith(string path, string beginsWith);
}
