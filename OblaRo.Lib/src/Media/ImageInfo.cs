/*
 * Image metadata that adds a file format and pixel resolution. The static Unknown instance marks
 * an undetermined format.
 */
using OblaRo.Spatial;

namespace OblaRo.Media
{
    public class ImageInfo : MediaInfo<ImageInfo>, IImageInfo
    {
        public ImageFileFormat Format { get; set; }
        public SizeI Resolution { get; set; }

        public static IImageInfo Unknown { get; } = new ImageInfo
        {
            Format = ImageFileFormat.Unknown
        };
    }
}
