/*
 * Turns canvas drawings into platform objects, and turns media records into cached media drawings,
 * either fetched for use now or prefetched ahead of display under a PrefetchMode.
 */
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Services
{
    public interface IDrawingProvider
    {
        /// <summary>
        /// Returns object because the platform type is not named at this level.
        /// </summary>
        object GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext);

        Task<ReferenceHoldingList<MediaDrawing>> GetMediaDrawings(IReadOnlyArray<IRecord> records, bool doNotRemoveFromCache, ICanvasContext canvasContext, CancellationToken token = default);

        Task PrefetchMediaDrawings(IMediaRecord record, ICanvasContext canvasContext);

        /// <summary>
        /// Overload that names which neighbours to prefetch besides, or instead of, the record
        /// itself.
        /// </summary>
        Task PrefetchMediaDrawings(IMediaRecord record, PrefetchMode mode, ICanvasContext canvasContext);
    }
}
