/*
 * Filled annotation whose shape is a Polygon, made from a list of points, a general shape or a
 * Polygon.
 */
using OblaRo.Collections;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class PolygonAnnotation : Annotation<PolygonAnnotation, FilledStyle, Polygon>
{
	public PolygonAnnotation() { }

	public PolygonAnnotation(IReadOnlyArray<Point> points) : base(points)
	{
	}

	public PolygonAnnotation(Shape shape) : base(shape)
	{ }

	public PolygonAnnotation(Polygon shape) : base(shape)
	{ }
}
