using System;
using System.IO;
using System.Threading;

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
        // unscaled.
        public Stream GetImage(int maxVerticalResolution = 4096, CancellationToken token = default) {
            return new MemoryStream(File.ReadAllBytes(Path ?? throw new Exception("No path specified.")))
                       { Position = 0 };
		}

        protected override void VerifyFile(CancellationToken token) {
            base.VerifyFile(token);
            // Beyond the base checks, the path must be recognized as an image type.
            if (!FileManager.IsImagePath(Path)) {
                throw new FileFormatException("Invalid image format.");
            }
        }
    }
}
