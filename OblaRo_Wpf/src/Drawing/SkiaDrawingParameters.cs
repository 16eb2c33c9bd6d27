// Part of the stand-in for the Skia renderer (no such renderer ships with the program): the
// options callers pass to SKCanvas.Draw.
namespace OblaRo.Drawing;

/// <summary>
/// How a drawing is drawn into a Skia canvas.
/// </summary>
public class SkiaDrawingParameters
{
    /// <summary>
    /// Draw every drawing of the tree, not only those changed since the last draw. The stand-in
    /// always draws the whole tree.
    /// </summary>
    public bool ForceAll { get; set; }

    /// <summary>
    /// Place text by its layout offset within its box; false places it at the box's top left.
    /// </summary>
    public bool ApplyTextLayoutOffset { get; set; } = true;
}
