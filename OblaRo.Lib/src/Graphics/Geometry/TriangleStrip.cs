using OblaRo.Spatial;

namespace OblaRo.Graphics.Geometry;

/// <summary>
/// Represents a geometric shape or figure that is composed of three vertices and includes the line segments between each node.
/// </summary>
public sealed class TriangleStrip : Polygonal<TriangleStrip>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TriangleStrip"/> class.
    /// </summary>
    public TriangleStrip() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TriangleStrip"/> class.
    /// </summary>
    /// <param name="points">A collection that specifies the desired points in the triangle strip.</param>
    /// <remarks><para>The specified coordinates never change. </para>
    /// <para>To synchronize changes, create a new <see cref="TriangleStrip"/> instance whenever a coordinate in the array changes.</para></remarks>
    public TriangleStrip(IReadOnlyList<Point> points)
        : base(points) { }

    /// <inheritdoc/>
    public override bool IsClosed
        => true;
}
