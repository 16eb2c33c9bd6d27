namespace OblaRo.Graphics.Layout
{
    /// <summary>
    /// Horizontal placement inside the available area; Fit also allows scaling beyond alignment.
    /// </summary>
    public enum HorizontalAlign
    {
        /// <summary>
        /// The element is placed on the left of the available display area.
        /// </summary>
        Left,

        /// <summary>
        /// The element is placed in the center of the available display area.
        /// </summary>
        Center,

        /// <summary>
        /// The element is placed on the right of the available display area.
        /// </summary>
        Right,

        /// <summary>
        /// When scaling or anchoring, stretch the object to completely cover the available space.
        /// <para>
        /// The object may be scaled with distortion to fill the available space or the object may be scaled on dimension and/or moved outside of the available space (clipping may occur).
        /// </para>
        /// </summary>
        Fit,
    }
}
