/*
 * Sealed line annotation whose shape is a Line, made from head and tail points, a general shape or
 * a Line.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public sealed class LineAnnotation : LineAnnotationBase<LineAnnotation, Line>
{
	public LineAnnotation() { }

	public LineAnnotation(Point head, Point tail) : base(head, tail)
	{
	}

	public LineAnnotation(Shape shape) : base(shape)
	{ }

	public LineAnnotation(Line line) : base(line)
	{ }
}
