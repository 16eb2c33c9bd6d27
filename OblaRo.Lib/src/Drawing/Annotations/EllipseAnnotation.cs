/*
 * Ellipse annotation with a filled style, built with no ellipse, from an existing Ellipse, or from
 * an Extent the ellipse fills.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public class EllipseAnnotation : RectangleAnnotationBase<EllipseAnnotation, FilledStyle, Ellipse>
    {
        public EllipseAnnotation()
        {
        }

        public EllipseAnnotation(Ellipse ellipse)
            : base(ellipse)
        {
        }

        public EllipseAnnotation(Extent rect)
            : base(new Ellipse(rect))
        {
        }
    }
}
