using OblaRo.Media;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Represents the outward appearance of a drawn item, such as fill color, off-surface shadow, outlining or border and corner radius.
    /// </summary>
    public interface IStyle : ITransformable
    {
        /// <summary>
        /// Creates a <see cref="IStyle"/> using the specified fill.
        /// </summary>
        public IStyle WithFill(IBrush fill);

        /// <summary>
        /// Creates a style whose colors are derived from the given dominant color, leaving the
        /// receiver unchanged.
        /// </summary>
        public IStyle WithPredominantColor(Color color);
    }
}
