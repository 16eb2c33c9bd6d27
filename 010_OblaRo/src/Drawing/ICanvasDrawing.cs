using OblaRo.Drawing.Effects;
using OblaRo.Services;
using OblaRo.Collections;

namespace OblaRo.Drawing;

/// <summary>
/// A drawing on a canvas: a node of the drawing tree with a style, effects and child drawings.
/// </summary>
public interface ICanvasDrawing : IObservableObject, IReferenceCounter, IChild<CanvasDrawing>, IParent<CanvasDrawing>, IHasDescendants, IHeirarchical
{
    ICanvasContext CanvasContext { get; }

    DrawingChildList Children { get; }

    Style Style { get; }

    ObservableList<Effect> Effects { get; }

    bool IsInteracting { get; }
}

/// <summary>
/// A <see cref="ICanvasDrawing"/> whose style has a known type.
/// </summary>
public interface ICanvasDrawing<out TStyle> : ICanvasDrawing
    where TStyle : Style
{
    new TStyle Style { get; }
}
