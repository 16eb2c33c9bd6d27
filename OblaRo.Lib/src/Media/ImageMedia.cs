/*
 * Base for image media that adds resolution upgrading, fill and save helpers on top of MediaBase.
 * Subclasses supply the pixel editing and encoding through Edit and Save(Stream). Clear and Fill
 * both go through Edit, and Save(string) wraps Save(Stream) in a file stream.
 */
using OblaRo.Threading;
using System.IO;
using OblaRo.Spatial;
using System;
using System.Threading;
using OblaRo.Drawing;
using OblaRo.Extensions;
using Colors = OblaRo.Graphics.Colors;

namespace OblaRo.Media
{
    public abstract class ImageMedia : MediaBase<IMediaFile<IImageMedia>, IImageParameters, IImageInfo, ImageInfo>, IImageMedia
    {
        public abstract void Save(Stream destination);

        public abstract void Edit(Action<IImageContext> edit);

        public ImageMedia(IImageParameters parameters, IMediaContext mediaContext)
            : base(parameters, mediaContext)
        {
        }

        public override string ToString()
        {
            return this.ToDiagnostic($"{Resolution.Width}x{Resolution.Height}");
        }

        public override bool Enhance(int verticalResolution, CancellationToken token = default)
        {
            if (verticalResolution <= 0)
                return false;

            // The requested height is snapped to the context's nearest media resolution and then
            // raised to at least the request, so the target never drops below what the caller
            // asked for.
            var nearest = MediaContext.GetNearestMediaResolution(new SizeI(1, verticalResolution));
            var height = nearest.Height;
            height = Math.Max(height, verticalResolution);

            // The new target is recorded before the reference and loaded-height checks. A later
            // smaller request is therefore refused even if this call ends up reopening nothing.
            if (DesiredVerticalResolution >= height)
                return false;
            DesiredVerticalResolution = height;

            // Without a held reference the method returns false, but the raised desired resolution
            // stays in place.
            if (!TryHoldReferenceIfAny(out var reference))
                return false;

            try
            {
                using (SyncLock.Lock(false))
                {
                    // The media is already loaded at or above the target height, so there is
                    // nothing to reopen.
                    if (Resolution.Height >= height)
                        return false;
                }

                var status = new ExecutionStatus(token);

                // Open is started but not awaited, and its faults are only logged. A true result
                // means a reload began, not that it succeeded.
                Open(status)
                    .HandleFaulted(LogAspect.Tasks_BackgroundOperation);

                return true;
            }
            finally
            {
                // The reference is released in finally on every path, including the early return
                // above. Its asynchronous dispose is not awaited either.
                reference.DisposeAsync().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        public void Clear()
            => Fill(Colors.Transparent);

        public void Fill(Color color)
        {
            Edit(e =>
            {
                e.SetAllPixels(color);
            });
        }

        public void Save(string path)
        {
            // FileMode.Create overwrites any existing file at the path.
            using (var fs = new FileStream(path, FileMode.Create))
                Save(fs);
        }

        #region Methods: Helpers

        /// <summary>
        /// Conditionally reduces the given size to constrain its aspect to the ratio defined by the old sizes.
        /// </summary>
        protected void ConstrainAspect(ref int newWidth, ref int newHeight, int oldWidth, int oldHeight)
        {
            var newAspect = new Aspect(newWidth, newHeight);
            var aspect = new Aspect(oldWidth, oldHeight);

            // Only one side is shrunk, and integer casts truncate. For example, with old size
            // 1920x1080 and new size 1000x1000, the height branch gives (int)(1000 / 1.777…) =
            // 562.
            if (newAspect < aspect)
                newHeight = (int)(newWidth / aspect.Ratio);
            else
                newWidth = (int)(newHeight * aspect.Ratio);
        }

        #endregion Methods: Helpers
    }
}
