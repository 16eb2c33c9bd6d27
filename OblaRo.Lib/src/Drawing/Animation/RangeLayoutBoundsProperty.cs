/*
 * Animates a RangeLayout's whole normalized bounds as one boxed Extent, read from and written to
 * Range.NormalizedBounds.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Animation;

public class RangeLayoutBoundsProperty : AnimatablePropertyBase<RangeLayout, IBoxed<Extent>>
{
	public override void SetValue(RangeLayout instance, IBoxed<Extent> value)
	{
		instance.Range.NormalizedBounds = value.Value;
	}

	public override IBoxed<Extent> GetValue(RangeLayout instance) => instance.Range.NormalizedBounds.Box();
}
