using System;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using OblaRo.Collections;

namespace OblaRo.Services;

/// <summary>
/// A canvas renderer that draws into a buffer, which can be captured as images and is shown
/// through a brush.
/// </summary>
public interface IBufferedCanvasRenderer : ICanvasRenderer
{
    event EventHandler BrushChanged;

    /// <summary>
    /// The brush that paints the rendered canvas.
    /// </summary>
    Brush Brush { get; }

    Task<IReadOnlyArray<ImageDrawing>> Capture(bool clearBackground, bool clipToMediaBounds, bool splitLayers);

    /// <summary>
    /// The whole canvas as one image.
    /// </summary>
    Task<ImageDrawing> Capture();

    Task<BitmapSource> CaptureBitmap();

    void InvalidateCache();
}
