/*
 * Returns media info for a file path; the second overload can force a refresh instead of reuse.
 */
using System.Threading;

namespace OblaRo.Media;

public interface IAudiovisualProbe
{
    IAudiovisualInfo GetMediaInfo(string filePath, CancellationToken token = default);
    IAudiovisualInfo GetMediaInfo(string filePath, bool forceRefresh, CancellationToken token = default);
}
