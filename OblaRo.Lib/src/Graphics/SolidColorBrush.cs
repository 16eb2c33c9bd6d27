using System.Diagnostics.CodeAnalysis;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Provides a solid color brush
    /// </summary>
    public sealed class SolidColorBrush : ColorBrush<SolidColorBrush>, ISolidColorBrush
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SolidColorBrush" /> class.
        /// </summary>
        public SolidColorBrush()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:OblaRo.Graphics.ColorBrush`1" /> class.
        /// </summary>
        /// <param name="blendColor">Color of the blend.</param>
        public SolidColorBrush(Color blendColor) : base(blendColor)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:OblaRo.Graphics.ColorBrush`1" /> class
        /// using the hex data value.
        /// </summary>
        /// <param name="hexAaRrGgBb">The hexadecimal string in the format aarrggbb
        /// e.g. 99ffccee, ffccee, cee, 9fc</param>
        public SolidColorBrush(string hexAaRrGgBb) : base(new Color(hexAaRrGgBb))
        {
        }
    }
}
