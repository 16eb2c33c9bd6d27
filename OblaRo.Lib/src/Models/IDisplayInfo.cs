using OblaRo.Spatial;

namespace OblaRo.Models;

/// <summary>
/// A display as remembered between sessions: its name and its bounds on the desktop.
/// </summary>
public interface IDisplayInfo
{
    string Name { get; }

    ExtentI PixelBounds { get; }

    bool IsSelected { get; }
}
