/*
 * Filled rectangle annotation, made empty, from a shape, or from an Extent converted to a
 * Rectangle.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class RedactAnnotation : RectangleAnnotationBase<RedactAnnotation, FilledStyle>
{
	public RedactAnnotation() { }

	public RedactAnnotation(Shape shape) : base(shape)
	{ }

	public RedactAnnotation(Extent rectangle) : base(rectangle)
	{ }
}
