/*
 * Stroked freehand annotation whose shape is a Polyline, made from a list of points, a general
 * shape or a Polyline.
 */
using OblaRo.Collections;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class FreehandAnnotation : LineAnnotationBase<FreehandAnnotation, Polyline>
{
	public FreehandAnnotation() { }

	public FreehandAnnotation(IReadOnlyArray<Point> points) : base(points)
	{
	}

	public FreehandAnnotation(Shape shape) : base(shape)
	{ }

	public FreehandAnnotation(Polyline shape) : base(shape)
	{ }
}
