using OblaRo.Spatial;
using OblaRo.Extensions;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Represents an interactive resize operation for a canvas drawing
    /// </summary>
    public class StretchInteraction : BoundsInteraction
    {
        /// <summary>
        /// Resizes the shape of the underlying drawing's media to maximally fit within the indicated
        /// <see cref="StretchInteraction.Target"/>'s <see cref="CanvasDrawing.Bounds"/>
        /// </summary>
        /// <param name="bounds">The desired <see cref="Extent"/></param>
        /// <param name="maintainAspect">True to maintain the original aspect ratio of the underlying drawing
        /// otherwise false to unconstrained the operation</param>
        /// <returns>True if the underlying drawing's media is altered otherwise false</returns>
        public override bool SetBounds(Extent bounds, bool maintainAspect = false)
        {
            // A zero size request would produce infinite or zero scale factors, so it is ignored.
            if (bounds.Size.IsEquivalentToZero())
            {
                return false;
            }

            // If the target does not have a fit layout, simply fit the drawing's shape within the requested bounds
            if (this.Target.Layout is not FitLayout fitLayout)
            {
                return this.Target.Shape.FitWithinBounds(bounds, maintainAspect);
            }

            // Otherwise, apply the new bounds to the layout fit range to stretch the underlying drawing's media 
            // within the area indicated by the layout's fit range.

            // Determine the current bounds of the underlying drawing and identify the 
            // relative change in size that will be required to align it with the requested bounds.
            var oldBounds = this.Target.Shape.Bounds;
            // Per-axis ratio of requested to current size; for example 200 x 50 to 300 x 50 gives
            // (1.5, 1).
            var relativeChange = new Vector(bounds.Width / oldBounds.Width, bounds.Height / oldBounds.Height);

            var equalX = relativeChange.X.IsEquivalent(1f);
            var equalY = relativeChange.Y.IsEquivalent(1f);
            if (equalX && equalY)
            {
                return false;
            }

            var tolerance = Tolerance.Offset(.001f);
            // The origin is found from the requested bounds back to the old ones, the reverse of
            // the resize direction.
            if (!bounds.TryFindScaleOrigin(oldBounds, out var scaleOrigin, tolerance))
            {
                return false;
            }

            // If there is a discernible way to resize the drawing to match the scale, identify how the 
            // scale and origin match to our requirements such that when scaling the shape the resulting 
            // scale and bounds offsets effectively match the requested scale & origin thus resulting in a 
            // distinct appearance.
            relativeChange = relativeChange.Constrain(.01f, 100f, true);

            // Force the change to be the same along both axes even if only 1 axis changed
            if (maintainAspect)
            {
                // Both axes take the smaller factor, so (1.5, 1) becomes (1, 1).
                relativeChange = new Vector(relativeChange.SmallestDimension);
            }

            using (this.Target.BeginNotifySynchronizationScope())
            {
                var fitRange = fitLayout.FitRange.Bounds;

                // Reverse the effects of the relative change computed above by scaling it's inverse value so that
                // when the layout fit range is applied to the underlying drawing's media it's relative change results in 
                // the path being stretched (or squeezed) accordingly.
                var invScale = new ScaleTranslateMatrix(1 / relativeChange, scaleOrigin);
                fitRange = fitRange.Transform(invScale);
                // A collapsed range would make the layout fall back to identity, so it is
                // rejected.
                if (fitRange.Size.IsEquivalentToZero())
                {
                    return false;
                }

                // Update the fit layout's range, which results in the underly drawing's media fitting within the new 
                // bounds
                fitLayout.FitRange.Bounds = fitRange;
                return true;
            }
        }
    }
}
