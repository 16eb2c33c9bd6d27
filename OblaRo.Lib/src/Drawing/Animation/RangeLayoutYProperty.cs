/*
 * Animates only the Y of a RangeLayout's normalized bounds. SetValue checks that the new Y is
 * finite, then builds a new Extent from the existing X, width and height with that Y.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Animation;

public class RangeLayoutYProperty : AnimatablePropertyBase<RangeLayout, IBoxed<float>>
{
	public override void SetValue(RangeLayout instance, IBoxed<float> value)
	{
		var existing = instance.Range.NormalizedBounds;

		Guard.IsNotNanOrInfinity(value.Value, nameof(value));
		instance.Range.NormalizedBounds = new Extent(existing.X, value.Value, existing.Width, existing.Height);
	}

	public override IBoxed<float> GetValue(RangeLayout instance) => instance.Range.NormalizedBounds.Y.Box();
}
