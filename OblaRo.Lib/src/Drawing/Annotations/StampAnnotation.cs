/*
 * Filled rectangle annotation whose shape is given as an Svg.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class StampAnnotation : RectangleAnnotationBase<StampAnnotation, FilledStyle>
{
	public StampAnnotation() { }

	public StampAnnotation(Svg shape) : base(shape)
	{ }
}
