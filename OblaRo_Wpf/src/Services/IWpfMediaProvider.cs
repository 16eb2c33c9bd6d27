using System.Windows.Media;

using OblaRo.Drawing;
using OblaRo.Spatial;

using Brush = System.Windows.Media.Brush;
using Effect = System.Windows.Media.Effects.Effect;

namespace OblaRo.Services;

/// <summary>
/// A media provider that also gives the WPF objects drawing the canvas' drawings, brushes,
/// strokes, shapes, transforms and effects.
/// </summary>
public interface IWpfMediaProvider : IMediaProvider
{
    Brush GetPlatformBrush(Drawing.Brush brush, CanvasDrawing owner, ICanvasContext canvasContext);

    Pen GetPlatformStroke(Stroke stroke, CanvasDrawing owner, ICanvasContext canvasContext);

    Geometry GetPlatformShape(Shape shape, CanvasDrawing owner, ICanvasContext canvasContext);

    System.Windows.Media.Drawing GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext);

    Transform GetPlatformTransform(ITransformationMatrix transform, ICanvasContext canvasContext);

    Effect GetPlatformEffect(Drawing.Effects.Effect effect, ICanvasContext canvasContext);
}
