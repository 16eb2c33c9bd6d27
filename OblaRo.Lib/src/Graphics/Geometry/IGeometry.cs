/*
 * A transformable, bounded shape described by a read-only, indexed list of points.
 */
using System.Collections.Generic;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Geometry
{
    public interface IGeometry : ITransformable, IBounded
    {
        public IReadOnlyList<Point> Points { get; }
    }
}
