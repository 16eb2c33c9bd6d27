/*
 * Files that can yield an image stream, report dimensions and hold named stamps. AddStamp,
 * HasStamp, GetStampSettings and RemoveStamps all key stamps by the same name string, and the
 * stamp-changing calls can also touch PDF annotations. IImageFile adds clockwise rotation.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Media;

public interface IImageableFile : IMediaFile<IImageMedia>
{
    /// <summary>
    /// When no maximum vertical resolution is passed, the cap comes from the shared constant
    /// default.
    /// </summary>
    Stream GetImage(IImageParameters parameters, int maxVerticalResolution = Constants.MediaMaxVerticalResolutionDefault, CancellationToken token = default);
    Size GetDimensions();
    Task AddStamp(CanvasDrawing cd, string name, bool removePdfAnnotations = false, ExhibitStickerSettings settings = null);
    ExhibitStickerSettings GetStampSettings(string name);
    bool HasStamp(string name);
    Task RemoveStamps(string name, bool removePdfAnnotations = false);
}

public interface IImageFile : IImageableFile
{
    Task Rotate(Angle clockwise, CancellationToken token = default);
}
