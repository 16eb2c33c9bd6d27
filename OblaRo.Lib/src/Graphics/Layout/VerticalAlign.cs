namespace OblaRo.Graphics.Layout
{
    /// <summary>
    /// Vertical placement inside the available area; Fit also allows scaling beyond alignment.
    /// </summary>
    public enum VerticalAlign
    {
        /// <summary>
        /// The element is placed on the top of the layout's available display area.
        /// </summary>
        Top,

        /// <summary>
        /// The element is placed in the center of the layout's available display area.
        /// </summary>
        Middle,

        /// <summary>
        /// The element is placed on the bottom of the layout's available display area.
        /// </summary>
        Bottom,

        /// <summary>
        /// When scaling, stretch the object to completely cover the available space.
        /// <para>
        /// The object may be scaled with distortion to fill the available space or the object may be scaled on dimension and/or moved outside of the available space (clipping may occur).
        /// </para>
        /// </summary>
        Fit,
    }
}
