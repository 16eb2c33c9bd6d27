using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services
{
    /// <summary>
    /// Combines the text, document, audiovisual and drawing providers into one media facade.
    /// </summary>
    public interface IMediaProvider : ITextMetricsProvider, IDocumentProvider, IAudiovisualProvider, IDrawingProvider
    {
        void ClearCache();

        IMedia CreateMedia(IMediaParameters parameters);

        /// <summary>
        /// The drawings prefetched for display, as the cache holds them.
        /// </summary>
        IReadOnlyObservableList<MediaDrawing> PrefetchCacheItems { get; }

        /// <summary>
        /// The media files held open in the cache.
        /// </summary>
        IReadOnlyObservableList<IMedia> MediaCacheItems { get; }
    }
}
