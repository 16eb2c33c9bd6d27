using OblaRo.Devices;

namespace OblaRo.ViewModels;

/// <summary>
/// Closeable window model with a display, a settable DisplayName and an always-on-top flag.
/// </summary>
public interface IWindowViewModel : ICloseableViewModel, IHasDisplay
{
    string DisplayName { get; set; }

    bool IsAlwaysOnTop { get; set; }
}
