/*
 * Base for stroked annotations over a line-like shape type. The head-and-tail constructor puts the
 * two points into a read-only array and passes it to the points constructor. All constructors pass
 * straight through to the generic annotation base.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public abstract class LineAnnotationBase<TSelf, TLine> : Annotation<TSelf, StrokedStyle, TLine>
	where TSelf : LineAnnotationBase<TSelf, TLine>, new()
	where TLine : Shape, new()
{
	protected LineAnnotationBase() { }

	protected LineAnnotationBase(Point head, Point tail) : this(ReadOnlyArray.Create(head, tail))
	{ }

	protected LineAnnotationBase(IReadOnlyArray<Point> points) : base(points)
	{ }

	protected LineAnnotationBase(Shape shape) : base(shape)
	{ }

	protected LineAnnotationBase(Line line) : base(line)
	{ }
}
