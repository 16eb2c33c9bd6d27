using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Describes an interaction that alters a drawing's bounds
    /// </summary>
    public abstract class BoundsInteraction : DrawingInteraction
    {
        /// <summary>
        /// Sets the desired bounds of the non-transformed shape of target drawing
        /// </summary>
        /// <param name="bounds">The desired bounds</param>
        /// <param name="maintainAspect">True if bounds are adjusted to maintain current aspect ratio</param>
        /// <returns>True if the bounds were altered, otherwise false</returns>
        public abstract bool SetBounds(Extent bounds, bool maintainAspect = false);
    }
}
