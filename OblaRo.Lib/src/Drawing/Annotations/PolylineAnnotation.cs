/*
 * Stroked annotation whose shape is a Polyline, made from a list of points, a general shape or a
 * Polyline.
 */
using OblaRo.Collections;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class PolylineAnnotation : Annotation<PolylineAnnotation, StrokedStyle, Polyline>
{
	public PolylineAnnotation() { }

	public PolylineAnnotation(IReadOnlyArray<Point> points) : base(points)
	{
	}

	public PolylineAnnotation(Shape shape) : base(shape)
	{ }

	public PolylineAnnotation(Polyline line) : base(line)
	{ }
}
