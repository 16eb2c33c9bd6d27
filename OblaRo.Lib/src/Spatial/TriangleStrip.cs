using OblaRo.Collections;

namespace OblaRo.Spatial
{
    /// <summary>
    /// Provides a set of points for connecting a lines to make a closed triangular
    /// shape.
    /// </summary>
    /// <remarks>
    /// A triangle strip is a series of points connected in the following pattern:
    /// (point[0], point[1], point[2]), (point[2], point[1], point[3]),
    /// (point[2], point[3], point[4]), (point[4], point[3], point[5]), etc.
    /// </remarks>
    public class TriangleStrip : FreeformShape<TriangleStrip>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TriangleStrip"/> class.
        /// </summary>
        public TriangleStrip() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TriangleStrip"/> class
        /// from the specified list of <paramref name="points"/>.
        /// </summary>
        /// <param name="points">The points to populate this instance with.</param>
        public TriangleStrip(IReadOnlyArray<Point> points) : base(points)
        {
            // nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TriangleStrip"/> class
        /// from the specified list of <paramref name="points"/>.
        /// </summary>
        /// <param name="points">The points to populate this instance with.</param>
        public TriangleStrip(PointList points) : base(points.ReadOnly)
        {
            // nop
        }

        /// <summary>
        /// Gets a value indicating whether this shape is closed.
        /// </summary>
        /// <value>Always <c>true</c> for this shape type.</value>
        public override bool IsClosed => true;
    }
}
