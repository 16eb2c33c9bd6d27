using OblaRo.Controls;
using OblaRo.Windows.Controls;

namespace OblaRo.Services;

/// <summary>
/// A canvas renderer that draws the canvas as a WPF visual tree.
/// </summary>
public interface IWpfCanvasRenderer : IBufferedCanvasRenderer
{
    /// <summary>
    /// The element that shows the rendered canvas.
    /// </summary>
    VisualElement VisualElement { get; }

    /// <summary>
    /// The root visual of the canvas' drawings.
    /// </summary>
    CanvasContainerVisual Visual { get; }
}
