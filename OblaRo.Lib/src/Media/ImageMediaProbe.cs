/*
 * Classifies image files by the extension of their path alone, without reading their contents. The
 * result carries only a format and no resolution.
 */
using System.IO;
using System.Threading;

namespace OblaRo.Media
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IImageProbe))]
    /// <summary>
    /// Determines information about image files.
    /// </summary>
    public class ImageMediaProbe : Services.ServiceBase, IImageProbe
    {
        public ImageMediaProbe(System.Lazy<OblaRo.Services.IOblaRoContext> oblaRoContext)
            : base(oblaRoContext)
        {
        }

        #region Methods: IImageDetector

        /// <summary>
        /// Delegates with forceRefresh set to false.
        /// </summary>
        public IImageInfo GetMediaInfo(IImageableFile file, CancellationToken token = default)
            => GetMediaInfo(file, false, token);

        public IImageInfo GetMediaInfo(IImageableFile file, bool forceRefresh, CancellationToken token = default)
        {
            var path = file.Path;
            // A null, empty or whitespace path returns the static Unknown instance rather than a
            // new object.
            if (string.IsNullOrWhiteSpace(path))
                // Invalid
                return ImageInfo.Unknown;

            // Any extension not listed below, including none at all, stays Other, which is
            // distinct from Unknown.
            var format = ImageFileFormat.Other;

            // The extension is lowercased with the current culture before comparison, so ".JPG"
            // maps to Jpeg. Only the last dot segment counts, so "a.tar.png" is Png.
            var extension = Path.GetExtension(path).ToLower();
            if (extension == ".bmp")
                format = ImageFileFormat.Bitmap;
            if (extension == ".png")
                format = ImageFileFormat.Png;
            if (extension == ".tif" || extension == ".tiff")
                format = ImageFileFormat.Tiff;
            if (extension == ".jpg" || extension == ".jpe" || extension == ".jpeg" || extension == ".jfif")
                format = ImageFileFormat.Jpeg;

            return new ImageInfo { Format = format };
        }

        #endregion Methods: IImageDetector
    }
}
