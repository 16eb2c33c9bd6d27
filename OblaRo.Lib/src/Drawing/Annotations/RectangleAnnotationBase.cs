/*
 * Two rectangle annotation bases. The three-parameter one takes any rectangular shape type; the
 * two-parameter one fixes that type to Rectangle. Both turn an Extent into a rectangle with
 * ToRectangle and pass it to the annotation base as a shape.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public abstract class RectangleAnnotationBase<TSelf, TStyle> : RectangleAnnotationBase<TSelf, TStyle, Rectangle>
	where TSelf : RectangleAnnotationBase<TSelf, TStyle, Rectangle>, new()
	where TStyle : Style, new()
{
	protected RectangleAnnotationBase() { }

	protected RectangleAnnotationBase(Shape shape) : base(shape)
	{ }

	protected RectangleAnnotationBase(Extent extent) : base(extent.ToRectangle())
	{ }
}

public abstract class RectangleAnnotationBase<TSelf, TStyle, TRectangle> : Annotation<TSelf, TStyle, TRectangle>
	where TSelf : RectangleAnnotationBase<TSelf, TStyle, TRectangle>, new()
	where TStyle : Style, new()
	where TRectangle : RectangularShape, new()
{
	protected RectangleAnnotationBase() { }

	protected RectangleAnnotationBase(Shape shape) : base(shape)
	{ }

	protected RectangleAnnotationBase(Extent extent) : base(extent.ToRectangle())
	{ }
}
