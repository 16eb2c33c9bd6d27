using System.Windows.Media;

using OblaRo.Devices;

namespace OblaRo.Services;

/// <summary>
/// The navigation service of the WPF program, which knows the displays the views are shown on.
/// </summary>
public interface IWpfNavigationService : INavigationService
{
    /// <summary>
    /// The display the visual is shown on, or null when it is on none.
    /// </summary>
    IDisplay? GetDisplay(Visual visual);
}
