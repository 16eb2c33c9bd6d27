/*
 * Filled rectangle annotation, made empty, from an Extent converted to a Rectangle, or from a
 * shape.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class HighlightAnnotation : RectangleAnnotationBase<HighlightAnnotation, FilledStyle>
{
	public HighlightAnnotation() { }

	public HighlightAnnotation(Extent extent) : base(extent)
	{
	}

	public HighlightAnnotation(Shape shape) : base(shape)
	{ }
}
