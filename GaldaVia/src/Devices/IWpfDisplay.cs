using OblaRo.Spatial;

namespace OblaRo.Devices;

/// <summary>
/// A display as WPF windows are placed on it.
/// </summary>
public interface IWpfDisplay : IDisplay
{
    /// <summary>
    /// The part of <see cref="IDisplay.PixelBounds"/> that windows may use (without the task bar).
    /// </summary>
    ExtentI WorkingArea { get; }
}
