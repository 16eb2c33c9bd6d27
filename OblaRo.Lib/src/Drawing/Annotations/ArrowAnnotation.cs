/*
 * Arrow annotation whose constructors forward head and tail points, a shape or an Arrow to
 * LineAnnotationBase.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class ArrowAnnotation : LineAnnotationBase<ArrowAnnotation, Arrow>
{
    public ArrowAnnotation() { }
    public ArrowAnnotation(Point head, Point tail) : base(head, tail) { }
    public ArrowAnnotation(Shape shape) : base(shape) { }
    public ArrowAnnotation(Arrow arrow) : base(arrow) { }
}
