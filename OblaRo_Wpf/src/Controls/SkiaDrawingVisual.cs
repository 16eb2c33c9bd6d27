using OblaRo.Spatial;

namespace OblaRo.Controls;

/// <summary>
/// The background layer of a canvas drawing, under its children.
/// </summary>
/// <remarks>
/// Stand-in for the Skia compositor: the layer drew its source drawing and composited the
/// drawing's blended children (highlighters) into it with their blend modes, caching the result
/// and redrawing only invalidated areas. No such compositor ships with the program, so the layer
/// draws its source drawing as <see cref="OwnedDrawingVisual"/> does, and invalidating its cache,
/// whole or an area, marks the layer for drawing again. Blended children show through their own
/// visuals, with normal blending.
/// </remarks>
public class SkiaDrawingVisual : OwnedDrawingVisual
{
    public SkiaDrawingVisual(CanvasDrawingVisual owner) : base(owner)
    {
    }

    public void InvalidateCache()
    {
        InvalidateRender();
    }

    public void InvalidateCache(Extent area)
    {
        InvalidateCache();
    }

    /// <summary>
    /// Marks the layer for drawing again; the layer keeps no cache apart from its drawing, so
    /// invalidating the cache asks for nothing more.
    /// </summary>
    public void InvalidateRender(bool invalidateCache)
    {
        InvalidateRender();
    }
}
