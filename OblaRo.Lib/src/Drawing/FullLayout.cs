/*
 * Gives a drawing its parent's whole layout size with an identity transform, so it covers the
 * parent exactly; any two instances are equivalent, and interpolation jumps to the final layout
 * only at percent 1.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class FullLayout : Layout<FullLayout>
    {
        public sealed override bool IsEquivalent(object other, Tolerance tolerance)
        {
            return other?.GetType() == this.GetType();
        }

        public override FullLayout Interpolate(float percent, FullLayout final)
        {
            return percent < 1 ? this : final;
        }

        public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
        {
            if (parentTransforms == null || parentTransforms.LayoutSize.IsEquivalentToZero())
            {
                return LayoutTransformChanges.None;
            }

            return result.Update(parentTransforms.LayoutSize, ScaleTranslateMatrix.Identity);
        }
    }
}
