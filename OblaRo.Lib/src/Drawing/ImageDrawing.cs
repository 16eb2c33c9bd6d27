using OblaRo.Models;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Describes a special <see cref="MediaDrawing"/> that supports images
    /// </summary>
    public class ImageDrawing : MediaDrawing
    {
        public ImageDrawing(MediaRecordSet record) :
            base(record)
        {
            this.DisplayName = "Page";
            this.CanUserCrop = true;
        }

        /// <summary>
        /// Creates a clone of the current instance without extended state information
        /// </summary>
        /// <returns>An instance of <see cref="CanvasDrawing"/></returns>
        public override CanvasDrawing CloneEmpty()
        {
            return new ImageDrawing(this.RecordSet);
        }

        /// <summary>
        /// Returns a completed task; the enhancement itself runs synchronously, and a missing media
        /// yields false.
        /// </summary>
        public Task<bool> FitToResolution(SizeI resolution, CancellationToken token = default)
        {
            // Only the resolution height is passed to the media enhancement.
            if (this.Media?.Enhance(resolution.Height, token) ?? false) {
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }
    }
}
