using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Represents an interactive move operation for a canvas drawing
    /// </summary>
    public class MoveInteraction : DrawingInteraction
    {
        /// <summary>
        /// Translates the target drawing's <see cref="CanvasDrawing.Bounds"/> of the shape by the 
        /// specified amount and alters the <paramref name="offset"/> contained with the actual amount 
        /// translated
        /// </summary>
        /// <param name="offset">The amount, in device coordinates, to shift the shape</param>
        /// <returns>True if the shape was translated, otherwise false</returns>
        public bool Translate(ref Vector offset)
        {
            // The offset is recomputed from the translated bounds so the caller receives the
            // amount actually applied.
            var originalBounds = this.Target.Shape.Bounds;
            var intendedBounds = originalBounds.Translate(offset);
            offset = intendedBounds.TopLeft - originalBounds.TopLeft;
            // Movements under 0.01 in either axis are treated as no movement.
            if (offset.IsEquivalentToZeroVector(Tolerance.Offset(.01f)))
            {
                return false;
            }

            using var _ = this.Target.BeginNotifySynchronizationScope();
            if (this.Target.Layout is not FitLayout fitLayout)
            {
                return this.Target.Shape.Translate(ref offset);
            }

            var originalFitRange = fitLayout.FitRange.Bounds;
            if (originalFitRange.Size.IsEquivalentToZero())
            {
                return false;
            }

            var newFitRange = originalFitRange;
            // With a fit layout the drawing is moved by shifting the fit range the opposite way,
            // so the media pans within the shape rather than moving the shape.
            newFitRange = newFitRange.Translate(-offset);
            fitLayout.FitRange.Bounds = newFitRange;
            // Reports true only when the range actually moved.
            return !originalFitRange.IsEquivalent(newFitRange);
        }
    }
}
