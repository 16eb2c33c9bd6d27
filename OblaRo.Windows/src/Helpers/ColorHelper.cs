namespace OblaRo.Windows.Helpers
{
    /// <summary>
    /// Converts between System.Drawing colours and WPF colours.
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>
        /// Alpha and each channel are copied byte for byte; ToDrawingColor below maps the same four
        /// values back.
        /// </summary>
        public static System.Windows.Media.Color Convert(System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }

    public static class ColorExtensions
    {
        public static System.Drawing.Color ToDrawingColor(this System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
