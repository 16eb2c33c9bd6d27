/*
 * Filled rectangle annotation, made empty, from a shape, or from an Extent converted to a
 * Rectangle.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class InvertAnnotation : RectangleAnnotationBase<InvertAnnotation, FilledStyle>
{
	public InvertAnnotation() { }

	public InvertAnnotation(Shape shape) : base(shape)
	{ }

	public InvertAnnotation(Extent rectangle) : base(rectangle)
	{ }
}
