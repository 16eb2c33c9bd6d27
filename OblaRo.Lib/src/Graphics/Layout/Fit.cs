namespace OblaRo.Graphics.Layout
{
    /// <summary>
    /// How an object is scaled to fill its available layout area.
    /// </summary>
    public enum Fit
    {
        /// <summary>
        /// Indicates that the object should be scaled as much as possible without distorting the image.
        /// </summary>
        Scaled,

        /// <summary>
        /// Indicates that the object should be scaled distorting its dimensions or aspect ratio to fit exactly.
        /// </summary>
        Stretched,
    }
}
