using OblaRo.Collections;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Geometry;

/// <summary>
///     A geometric shape as a circles and ellipses.
/// </summary>
public sealed class Ellipse : Rectangular<Ellipse>
{
    private const float TwoPi = Constants.Tau;

    /// <summary>
    ///     Initializes a new instance of the <see cref="Ellipse" /> class.
    /// </summary>
    public Ellipse()
    {
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="Ellipse" /> class.
    /// </summary>
    /// <param name="x"> The x-coordinate of the ellipse. </param>
    /// <param name="y"> The y-coordinate of the ellipse. </param>
    /// <param name="width">The width of the ellipse.</param>
    /// <param name="height">The height of the ellipse.</param>
    public Ellipse(float x, float y, float width, float height)
        : base(x, y, width, height)
    {
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="Ellipse" /> class.
    /// </summary>
    /// <param name="rect">An extent defining the location and size of the rectangle.</param>
    public Ellipse(Extent rect)
        : base(rect)
    {
    }
    
    /// <summary>Converts a ellipse to an outlined polygon.</summary>
    /// <param name="segments">The number of segments for the resulting polygon.</param>
    /// <returns>A outlined polygon.</returns>
    public Polygon ToOutline(int segments) => ToFlattened(0, segments);
    
    /// <summary>Converts a ellipse to an flattened polygon.</summary>
    /// <param name="strokeThickness">The thickness of the ellipse, if it was an outline.</param>
    /// <param name="segments">The number of segments for the resulting polygon.</param>
    /// <returns>A flattened polygon.</returns>
    public Polygon ToFlattened(float strokeThickness, int segments)
    {
        var points = new List<Point>();
        // With segments of zero the step is infinite and the loop runs once at angle 0, giving a
        // single point; a negative count gives a negative step and the loop never ends.
        var angle = TwoPi / segments;
        var centerX = Center.X;
        var centerY = Center.Y;
        // Half the stroke is added on each side, so a 100 wide ellipse with a 10 stroke gets an x
        // radius of 55, reaching the outer edge of the stroke.
        var xRadius = (Width + strokeThickness) / 2.0;
        var yRadius = (Height + strokeThickness) / 2.0;
        // The float step rarely divides TwoPi exactly, so rounding can add one extra point just
        // short of 2π; the start point is never repeated at the end.
        for (var s = 0d; s < TwoPi; s += angle)
        {
            var x = centerX + xRadius * Math.Cos(s);
            // Y is subtracted so that, with y growing downwards, the points run counter-clockwise
            // on screen from the rightmost point.
            var y = centerY - yRadius * Math.Sin(s);
            points.Add(new Point((float) x, (float) y));
        }
        return new Polygon(points.ToReadOnly());
    }
}
