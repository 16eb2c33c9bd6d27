using OblaRo.Media;
using System.IO;

namespace OblaRo.Graphics
{
    /// <summary>
    /// Represents a container that can display drawing.
    /// </summary>
    /// <remarks>
    /// This is typically a window in a UI. In a UI, the widget can hold an canvas whose coordinate system may differ from the drawing's coordinate system.
    /// Also, the widget is typically in actual pixels while the drawing is usually defined in device-independent units.
    /// </remarks>
    public interface IRenderTarget
    {
        /// <summary>
        /// Encodes the current visual scene as raw image data, including all transparency.
        /// </summary>
        void EncodeAsImage(Stream destination, ImageEncoding encoding = ImageEncoding.Png);
    }
}
