/*
 * Holds one shared instance of each built-in animatable property. Each is created once when the
 * class is first used, so key frames can refer to it without making their own.
 */
namespace OblaRo.Drawing.Animation;

public static class AnimatableProperty
{
	public static DrawingLayoutProperty DrawingLayout { get; } = new DrawingLayoutProperty();
	public static DrawingVisibilityProperty DrawingVisibility { get; } = new DrawingVisibilityProperty();

	public static RangeLayoutYProperty RangeLayoutY { get; } = new RangeLayoutYProperty();
	public static PositionedLayoutYProperty PositionedLayoutY { get; } = new PositionedLayoutYProperty();

	public static RangeLayoutBoundsProperty RangeLayoutBounds { get; } = new RangeLayoutBoundsProperty();
}
