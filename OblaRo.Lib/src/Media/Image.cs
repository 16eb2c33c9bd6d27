/*
 * Pairs an image's data stream with its metadata and owns that stream. The stream is disposed only
 * on the explicit dispose path, not from finalization.
 */
using System.IO;

namespace OblaRo.Media
{
    public class Image : Disposable
    {
        public Image(Stream stream, IImageInfo info)
        {
            Info = info;
            Stream = stream;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                Stream.Dispose();
        }

        public IImageInfo Info { get; }
        public Stream Stream { get; }
    }
}
