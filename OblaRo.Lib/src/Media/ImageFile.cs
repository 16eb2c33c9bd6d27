using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Settings;
using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Media {
    /// <summary>
    /// A media file instance.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IImageFile) })]
    public class ImageFile : MediaFile<IImageMedia>, IImageFile {

		/// <summary>
		/// Initializes a new <see cref="ImageFile"/>.
		/// </summary>
		public ImageFile(string path, IMediaContext mediaContext) : base(path, mediaContext) { }

        // maxVerticalResolution and token are not used; the whole file is read into memory
        // unscaled. Stamps named by the parameters are left out (their pixels put back).
        public Stream GetImage(IImageParameters parameters, int maxVerticalResolution = Constants.MediaMaxVerticalResolutionDefault, CancellationToken token = default) {
            var bytes = File.ReadAllBytes(Path ?? throw new Exception("No path specified."));
            if (parameters?.SuppressStampsWithName is string suppressed) {
                var stamps = ImageStamps.Read(bytes);
                if (stamps.Remove(suppressed))
                    bytes = stamps.Image;
            }
            return new MemoryStream(bytes)
                       { Position = 0 };
		}

        public Size GetDimensions() {
            VerifyFile();
            using var codec = SKCodec.Create(Path) ?? throw new FileFormatException("Invalid image format.");
            return MediaContext.GetMediaSizeInPoints(new Aspect(codec.Info.Width, codec.Info.Height));
        }

        public async Task AddStamp(CanvasDrawing cd, string name, bool removePdfAnnotations = false, ExhibitStickerSettings settings = null) {
            VerifyFile();
            var stamps = ImageStamps.Read(File.ReadAllBytes(Path));
            // As on a PDF page: an earlier stamp of the name (or every stamp) comes off first, and
            // the file keeps one set of sticker settings.
            stamps.Remove(removePdfAnnotations ? "*" : name);
            stamps.Add(cd, name);
            stamps.Settings = MediaContext.PdfContentSerializer.Serialize(settings);
            await Write(stamps.ToPng());
        }

        public ExhibitStickerSettings GetStampSettings(string name) {
            VerifyFile();
            // Settings are stored once per file, so the name does not affect the result.
            var data = ImageStamps.Read(File.ReadAllBytes(Path)).Settings;
            if (data is null)
                return null;
            var dataValue = MediaContext.PdfContentSerializer.Deserialize(data);
            return dataValue.TryCreateInstanceAs(typeof(ExhibitStickerSettings), out object instance)
                ? instance as ExhibitStickerSettings
                : null;
        }

        public bool HasStamp(string name) {
            VerifyFile();
            return ImageStamps.Read(File.ReadAllBytes(Path)).Has(name);
        }

        public async Task RemoveStamps(string name, bool removePdfAnnotations = false) {
            VerifyFile();
            var stamps = ImageStamps.Read(File.ReadAllBytes(Path));
            // Any call clears the sticker settings, whatever name is given (as on a PDF page).
            stamps.Remove(removePdfAnnotations ? "*" : name);
            stamps.Settings = null;
            await Write(stamps.ToPng());
        }

        /// <summary>
        /// Turns the pixels; the file keeps its format.
        /// </summary>
        public async Task Rotate(Angle clockwise, CancellationToken token = default) {
            VerifyFile(token);
            using var source = SKBitmap.Decode(Path) ?? throw new FileFormatException("Invalid image format.");
            var radians = clockwise.Degrees * Math.PI / 180;
            var cos = Math.Abs(Math.Cos(radians));
            var sin = Math.Abs(Math.Sin(radians));
            var width = (int)Math.Round(source.Width * cos + source.Height * sin);
            var height = (int)Math.Round(source.Width * sin + source.Height * cos);

            using var rotated = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(rotated)) {
                canvas.Clear(SKColors.Transparent);
                canvas.Translate(width / 2f, height / 2f);
                canvas.RotateDegrees(clockwise.Degrees);
                canvas.DrawBitmap(source, -source.Width / 2f, -source.Height / 2f);
            }
            token.ThrowIfCancellationRequested();

            var format = System.IO.Path.GetExtension(Path).ToLowerInvariant() switch {
                ".jpg" or ".jpeg" or ".jpe" or ".jfif" => SKEncodedImageFormat.Jpeg,
                ".bmp" => SKEncodedImageFormat.Bmp,
                _ => SKEncodedImageFormat.Png
            };
            using var data = rotated.Encode(format, 100);
            await Write(data.ToArray());
        }

        /// <summary>
        /// Writes beside the file first and replaces it only after the new file is closed.
        /// </summary>
        private async Task Write(byte[] bytes) {
            string sourceFolder = System.IO.Path.GetDirectoryName(Path);
            string tempPath = FileManager.GetFirstAvailableFilePath(System.IO.Path.Combine(sourceFolder, System.IO.Path.ChangeExtension(Filename, ".stamping" + System.IO.Path.GetExtension(Path))));
            File.WriteAllBytes(tempPath, bytes);
            await MediaContext.UnloadMedia(Path);
            await FileManager.ReplaceWithRetries(tempPath, Path);
        }

        protected override void VerifyFile(CancellationToken token = default) {
            base.VerifyFile(token);
            // Beyond the base checks, the path must be recognized as an image type.
            if (!FileManager.IsImagePath(Path)) {
                throw new FileFormatException("Invalid image format.");
            }
        }
    }
}
