/*
 * Reads and writes a CanvasDrawing's Layout and blends values with the base class's default
 * interpolator.
 */
namespace OblaRo.Drawing.Animation;

public class DrawingLayoutProperty : AnimatablePropertyBase<CanvasDrawing, Layout>
{
	public override void SetValue(CanvasDrawing instance, Layout value) => instance.Layout = value;

	public override Layout GetValue(CanvasDrawing instance) => instance.Layout;
}
