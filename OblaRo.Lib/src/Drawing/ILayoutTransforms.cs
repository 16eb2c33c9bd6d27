using System;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

/// <summary>
/// The transforms of a laid-out drawing: from its own space to its parent, to the canvas and to
/// the output resolution, with the size it was laid out at.
/// </summary>
public interface ILayoutTransforms : IObservableObject
{
    event EventHandler? TransformToParentChanging;
    event EventHandler? TransformToParentChanged;

    event EventHandler? TransformToCanvasChanging;
    event EventHandler? TransformToCanvasChanged;

    event EventHandler? TransformToResolutionChanging;
    event EventHandler? TransformToResolutionChanged;

    Size LayoutSize { get; }

    Extent LayoutBounds { get; }

    IScaleTranslateMatrix ToParent { get; }

    IScaleTranslateMatrix ToCanvas { get; }

    IScaleTranslateMatrix ToResolution { get; }

    /// <summary>
    /// The transform to the screen: to the canvas, then (optionally) the canvas's own transform,
    /// then the view's transform to the screen.
    /// </summary>
    IScaleTranslateMatrix ToScreen(ICanTransformToScreen? toScreen, bool includeResolutionTransform = false);
}
