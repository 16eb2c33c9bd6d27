using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Represents an interactive vertex operation for a canvas drawing
    /// </summary>
    public class VertexInteraction : DrawingInteraction
    {
        /// <summary>
        /// Sets the position of the point at the desired <paramref name="index"/>
        /// </summary>
        /// <param name="index">The zero-based index of the point</param>
        /// <param name="point">The desired position, in local coordinates, of the point</param>
        /// <param name="isAngleConstraintPreferred"><c>true</c> to indicate that angular restraint will be
        /// automatically applied to the indicated point, otherwise <c>false</c>.  The user may be able 
        /// to override this behavior depending on the value <see cref="Shape.SupportsPointAngleConstraint(int)"/>
        /// <para>Default is <c>false</c></para></param>
        /// <param name="snapThreshold">The largest distance between the user requested value and
        /// candidate secondary snap targets that the shape will "snap" to, if necessary, in order
        /// to create a visually pleasing result.  Set this parameter to <c>null</c> to prevent
        /// the operation from snapping the point to a candidate snap target.
        /// <para>Default is <c>null</c></para></param>
        /// <returns><c>true</c> if the operation succeeded, otherwise <c>false</c></returns>
        public bool SetPoint(ref int index,
            Point point, 
            bool isAngleConstraintPreferred = false,
            Vector? snapThreshold = null)
        {
            // The index is passed by reference because the shape may change which point the
            // operation addresses.
            return this.Target.Shape.SetPoint(ref index, point, isAngleConstraintPreferred, snapThreshold);
        }
    }
}
