using OblaRo.Diagnostics;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Media {
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(ITiffPage))]
    public class TiffPage : MediaFile<IImageMedia>, ITiffPage {
        public TiffPage(String path, IMediaContext mediaContext) : base(path, mediaContext) {
        }

        /// <summary>
        /// Rasterizes the whole file synchronously into memory; the caller owns the stream. A
        /// TIFF carries no stamps, so there are none to leave out.
        /// </summary>
        public Stream GetImage(IImageParameters parameters, Int32 maxVerticalResolution = Constants.MediaMaxVerticalResolutionDefault, CancellationToken token = default) {
            var timer = PerformanceTimer.StartNew();
            var stream = new MemoryStream();
            try {
                this.VerifyFile(token);

                this.MediaContext.TiffRasterizer.RasterizeTiff(this.Path, stream, new SizeI(maxVerticalResolution));

                stream.Position = 0;
                return stream;
            } catch (Exception) {
                stream.Dispose();
                throw;
            }
            finally {
                timer.Stop();
            }
        }

        public Size GetDimensions() {
            this.VerifyFile();
            // The first image's size, read by the library the TIFF rasterizer decodes with.
            using var tiff = TiffRasterizer.Open(this.Path);
            var size = TiffRasterizer.ReadSize(tiff);
            return this.MediaContext.GetMediaSizeInPoints(new Aspect(size.Width, size.Height));
        }

        // The image stamper stamps a TIFF page by rasterizing it to a PNG that takes the page's
        // place, so the stamps live in that PNG (an ImageFile) and never in a TIFF.

        public Task AddStamp(CanvasDrawing cd, string name, bool removePdfAnnotations = false, ExhibitStickerSettings settings = null)
            => throw new NotSupportedException("A TIFF page is stamped through its PNG rendition.");

        public ExhibitStickerSettings GetStampSettings(string name) {
            this.VerifyFile();
            return null;
        }

        public bool HasStamp(string name) {
            this.VerifyFile();
            return false;
        }

        public Task RemoveStamps(string name, bool removePdfAnnotations = false) {
            this.VerifyFile();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds an extension check after the base verification.
        /// </summary>
        protected override void VerifyFile(CancellationToken token = default) {
            base.VerifyFile(token);
            if (!FileManager.IsTiffPath(this.Path))
                throw new FileFormatException("Invalid image format.");
        }
    }
}
