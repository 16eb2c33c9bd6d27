using OblaRo.Spatial;
using System.Collections.Generic;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Represents an interactive resize operation for a canvas drawing
    /// </summary>
    public class ResizeInteraction : BoundsInteraction
    {
        /// <summary>
        /// Resizes the shape of the underlying drawing to maximally fit within the indicated
        /// <see cref="ResizeInteraction.Target"/>'s <see cref="CanvasDrawing.Bounds"/>
        /// </summary>
        /// <param name="bounds">The desired <see cref="Extent"/></param>
        /// <param name="maintainAspect">True to maintain the original aspect ratio of the underlying drawing
        /// otherwise false to unconstrained the operation</param>
        /// <returns>True if the original shape of the underlying drawing is altered otherwise false</returns>
        public override bool SetBounds(Extent bounds, bool maintainAspect = false)
        {
            // Constrain the requested bounds to the layout bounds if requested
            if (this.Target.IsConstrainedToLayoutBounds &&
                !this.Target.ConstraintBounds.Size.IsEquivalentToZero())
            {
                // Requested bounds are clipped to the constraint bounds when constraint is on and
                // the constraint area is not empty.
                bounds = bounds.Truncate(this.Target.ConstraintBounds);
            }

            // A zero size request, including one clipped to nothing, changes nothing.
            if (bounds.Size.IsEquivalentToZero())
            {
                return false;
            }

            using (this.Target.BeginNotifySynchronizationScope())
            {
                // Translate the requested bounds to an equivalent bounds that correctly aligns the drawing with
                // the desired bounds.
                // Determine the scale factor and the required translation that must be applied to correctly align the
                // drawing with the desired bounds.
                if (maintainAspect)
                {
                    var oldBounds = this.Target.Shape.Bounds;
                    var scale = new Vector(bounds.Width / oldBounds.Width, bounds.Height / oldBounds.Height);

                    var tolerance = Tolerance.Offset(.001f);
                    // Finds the fixed point about which the old bounds scale onto the requested
                    // bounds; without one the resize is abandoned.
                    if (!oldBounds.TryFindScaleOrigin(bounds, out var scaleOrigin, tolerance))
                    {
                        return false;
                    }

                    // If there is a discernible way to resize the drawing to match the scale, identify how the 
                    // scale and origin match to our requirements such that when scaling the shape the resulting 
                    // scale and bounds offsets effectively match the requested scale & origin thus resulting in a 
                    // distinct appearance.
                    scale = scale.Constrain(.01f, 100f, true);

                    // scale the bounds about the scale origin rather than about zero
                    bounds = oldBounds.Transform(Matrix.CreateScaleMatrix(scale, scaleOrigin));
                }

                // Alter the shape of the drawing to match the given bounds
                return this.Target.Shape.FitWithinBounds(bounds);
            }
        }
    }
}
