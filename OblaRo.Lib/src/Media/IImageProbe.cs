/*
 * Returns image info for an imageable file; one overload can force a refresh.
 */
using System.Threading;

namespace OblaRo.Media;

public interface IImageProbe
{
    IImageInfo GetMediaInfo(IImageableFile file, CancellationToken token = default);
    IImageInfo GetMediaInfo(IImageableFile file, bool forceRefresh, CancellationToken token = default);
}
