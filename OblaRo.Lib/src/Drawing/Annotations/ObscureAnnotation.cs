/*
 * Filled rectangle annotation, made empty, from an Extent converted to a Rectangle, or from a
 * shape.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class ObscureAnnotation : RectangleAnnotationBase<ObscureAnnotation, FilledStyle>
{
	public ObscureAnnotation() { }

	public ObscureAnnotation(Extent extent) : base(extent)
	{
	}

	public ObscureAnnotation(Shape shape) : base(shape)
	{ }
}
