using System.Linq;
using OblaRo.Drawing;

namespace OblaRo.Extensions;

/// <summary>
/// Which drawings the Skia background layer of a canvas drawing takes part in.
/// </summary>
public static class SkiaExtensions
{
    /// <summary>
    /// An image drawing, whose background layer is the image that blended children are drawn over.
    /// </summary>
    public static bool IsSkiaImage(this CanvasDrawing drawing) => drawing is ImageDrawing;

    /// <summary>
    /// A drawing with a shape of at least one point, which can be drawn into a background layer.
    /// </summary>
    public static bool IsSkiaRenderable(this CanvasDrawing drawing) => drawing.Shape?.Points.Any() == true;
}
