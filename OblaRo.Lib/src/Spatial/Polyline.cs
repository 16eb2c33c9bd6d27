using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Spatial
{
    /// <summary>
    /// A shape with at least two points and all points are connected sequentially.
    /// </summary>
    public class Polyline : FreeformShape<Polyline>
    {
        /// <summary>
        /// A polyline stays open: its last point is not joined back to the first.
        /// </summary>
        public Polyline() : base() { }

        /// <summary>
        /// Two points are the minimum for a polyline, making a single segment.
        /// </summary>
        public Polyline(Point point1, Point point2) : base(point1, point2) { }

        public Polyline(IReadOnlyArray<Point> points) : base(points) { }
    }
}
