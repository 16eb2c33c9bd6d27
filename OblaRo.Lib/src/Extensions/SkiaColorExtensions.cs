using OblaRo.Drawing;
using SkiaSharp;

namespace OblaRo.Extensions;

/// <summary>
/// Colours for SkiaSharp.
/// </summary>
public static class SkiaColorExtensions
{
    public static SKColor ToSKColor(this Color color) => new(color.R, color.G, color.B, color.A);
}
