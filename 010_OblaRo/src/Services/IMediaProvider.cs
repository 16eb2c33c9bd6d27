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
    }
}
