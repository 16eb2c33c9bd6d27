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
        public Stream GetImage(IImageParameters parameters, Int32 maxVerticalResolution = 4096, CancellationToken token = default) {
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
            using var file = File.OpenRead(this.Path);
            var (width, height) = ReadFirstPageSize(file);
            return this.MediaContext.GetMediaSizeInPoints(new Aspect(width, height));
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
        /// Width and height of the first image in a TIFF: tags 256 and 257 of the first IFD.
        /// </summary>
        private static (int Width, int Height) ReadFirstPageSize(Stream file) {
            using var reader = new BinaryReader(file);
            var littleEndian = reader.ReadUInt16() == 0x4949;
            int Read(int bytes) {
                var b = reader.ReadBytes(bytes);
                if (littleEndian == !BitConverter.IsLittleEndian)
                    Array.Reverse(b);
                return bytes == 2 ? BitConverter.ToUInt16(b, 0) : (int)BitConverter.ToUInt32(b, 0);
            }
            if (Read(2) != 42)
                throw new FileFormatException("Invalid TIFF format.");
            file.Position = Read(4);
            int width = 0, height = 0;
            for (var count = Read(2); count > 0; count--) {
                var tag = Read(2);
                var type = Read(2);
                Read(4);
                var value = type == 3 ? Read(2) : Read(4);
                // A SHORT value sits in the first two bytes of the four-byte value field.
                if (type == 3) Read(2);
                if (tag == 256) width = value;
                if (tag == 257) height = value;
            }
            if (width <= 0 || height <= 0)
                throw new FileFormatException("Invalid TIFF format.");
            return (width, height);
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
