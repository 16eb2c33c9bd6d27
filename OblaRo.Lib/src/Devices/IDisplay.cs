using OblaRo.Spatial;

namespace OblaRo.Devices
{
    /// <summary>
    /// A monitor: its bounds in pixels on the desktop, its scaling and its names.
    /// </summary>
    public interface IDisplay : IEquivalence
    {
        /// <summary>
        /// Raised when any of the display's properties changes.
        /// </summary>
        event EventHandler Changed;

        Aspect Aspect { get; }

        ExtentI PixelBounds { get; set; }

        /// <summary>
        /// The pixel size divided by the DPI scale.
        /// </summary>
        Size ScaledSize { get; }

        string Name { get; set; }

        string DefaultName { get; }

        string DisplayName { get; }

        bool IsPrimary { get; set; }

        Vector DpiScale { get; set; }
    }
}
