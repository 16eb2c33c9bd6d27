/*
 * Sealed filled rectangle annotation, made empty, from a shape, or from an Extent converted to a
 * Rectangle.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public sealed class RectangleAnnotation : RectangleAnnotationBase<RectangleAnnotation, FilledStyle>
{
	public RectangleAnnotation() { }

	public RectangleAnnotation(Shape shape) : base(shape)
	{ }

	public RectangleAnnotation(Extent rectangle) : base(rectangle)
	{ }
}
