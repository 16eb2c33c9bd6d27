/*
 * Filled rectangle annotation; it adds only constructors to the rectangle annotation base.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class FocusAnnotation : RectangleAnnotationBase<FocusAnnotation, FilledStyle>
{
	public FocusAnnotation() { }

	public FocusAnnotation(Extent extent) : base(extent)
	{
	}

	public FocusAnnotation(Shape shape) : base(shape)
	{ }
}
