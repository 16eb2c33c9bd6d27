// Stand-in for the Skia renderer base the WPF renderers derive from (no such renderer ships with
// the program): only the members the WPF renderers call or override.
using System.Collections.Generic;
using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Graphics;

/// <summary>
/// A render target that a Skia renderer draws into through a Skia surface.
/// </summary>
public interface ISkiaRenderTarget : IRenderTarget
{
    /// <summary>
    /// The surface of the frame being drawn, null before the first frame.
    /// </summary>
    SKSurface? Surface { get; }

    /// <summary>
    /// Readies the surface for a frame of the given size; false skips the frame.
    /// </summary>
    bool BeginRender(SizeI dimensions);

    /// <summary>
    /// Ends the frame begun by a successful BeginRender; dirty holds the areas drawn.
    /// </summary>
    void EndRender(IEnumerable<ExtentI> dirty);
}
