using OblaRo.Drawing.Effects;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Collections;

namespace OblaRo.Drawing;

/// <summary>
/// A drawing on a canvas: a node of the drawing tree with a style, effects and child drawings.
/// </summary>
public interface ICanvasDrawing : IObservableObject, IReferenceCounter, IChild<CanvasDrawing>, IParent<CanvasDrawing>, IAncestor<CanvasDrawing>, IHeirarchical
{
    ICanvasContext CanvasContext { get; }

    DrawingChildList Children { get; }

    Style Style { get; }

    ObservableList<Effect> Effects { get; }

    Shape Shape { get; set; }

    Shape Mask { get; set; }

    bool IsInteracting { get; }

    /// <summary>
    /// Whether the drawing is being taken off its parent (for example while a transition runs).
    /// </summary>
    bool IsRemoving { get; set; }

    bool CanArrangeForward { get; }

    bool CanArrangeBackward { get; }

    /// <summary>
    /// Moves the drawing one place up among its arranged siblings, or to the front.
    /// </summary>
    CanvasChange BringForward(bool toFront = false);

    /// <summary>
    /// Moves the drawing one place down among its arranged siblings, or to the back.
    /// </summary>
    CanvasChange SendBackward(bool toBack = false);
}

/// <summary>
/// A <see cref="ICanvasDrawing"/> whose style has a known type.
/// </summary>
public interface ICanvasDrawing<out TStyle> : ICanvasDrawing
    where TStyle : Style
{
    new TStyle Style { get; }
}
