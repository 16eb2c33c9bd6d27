/*
 * Reads media info of type TInfo for a file path, optionally cancellable, with a second overload
 * that takes a forceRefresh flag.
 */
using System.Threading;
using OblaRo.Media;

namespace OblaRo.Services;

public interface IMediaProbe<TInfo>
{
    TInfo GetMediaInfo(string filePath, CancellationToken token = default);
    TInfo GetMediaInfo(string filePath, bool forceRefresh, CancellationToken token = default);
}
