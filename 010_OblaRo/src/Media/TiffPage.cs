using OblaRo.Diagnostics;
using OblaRo.IO;
using OblaRo.Services;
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
        /// Rasterizes the whole file synchronously into memory; the returned task is already
        /// complete and the caller owns the stream.
        /// </summary>
        public Task<Stream> GetImageStream(Int32 maxVerticalResolution = 4096, CancellationToken token = default) {
            var timer = PerformanceTimer.StartNew();
            var stream = new MemoryStream();
            try {
                this.VerifyFile(token);

                this.MediaContext.TiffRasterizer.RasterizeTiff(this.Path, stream, new SizeI(maxVerticalResolution));

                return Task.FromResult((Stream)stream);
            } catch (Exception) {
                stream.Dispose();
                throw;
            }
            finally {
                timer.Stop();
            }
        }

        /// <summary>
        /// Adds an extension check after the base verification.
        /// </summary>
        protected override void VerifyFile(CancellationToken token) {
            base.VerifyFile(token);
            if (!FileManager.IsTiffPath(this.Path))
                throw new FileFormatException("Invalid image format.");
        }
    }
}
