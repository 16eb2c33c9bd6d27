/*
 * Image probe result: file format and pixel resolution.
 */
using OblaRo.Spatial;

namespace OblaRo.Media;

public interface IImageInfo : IMediaInfo
{
    ImageFileFormat Format { get; }
    SizeI Resolution { get; }
}
