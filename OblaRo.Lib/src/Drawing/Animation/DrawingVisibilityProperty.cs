/*
 * Animates a CanvasDrawing's IsVisible flag. The bool is boxed because the base class needs
 * reference-type values, and SetValue unboxes it.
 */
namespace OblaRo.Drawing.Animation;

public class DrawingVisibilityProperty : AnimatablePropertyBase<CanvasDrawing, IBoxed<bool>>
{
	private readonly IBoxed<bool> _default = false.Box();

	public override void SetValue(CanvasDrawing instance, IBoxed<bool> value)
	{
		instance.IsVisible = value.Value;
	}

	public override IBoxed<bool> GetValue(CanvasDrawing instance)
	{
		return instance.IsVisible.Box();
	}
}
