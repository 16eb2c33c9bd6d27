/*
 * Animates a PositionedLayout's Y through a boxed float. SetValue rejects a NaN or infinite value
 * before assigning it.
 */
namespace OblaRo.Drawing.Animation;

public class PositionedLayoutYProperty : AnimatablePropertyBase<PositionedLayout, IBoxed<float>>
{
	public override void SetValue(PositionedLayout instance, IBoxed<float> value)
	{
		Guard.IsNotNanOrInfinity(value.Value, nameof(value));
		instance.Y = value.Value;
	}

	public override IBoxed<float> GetValue(PositionedLayout instance) => instance.Y.Box();
}
