using OblaRo.ViewModels.Presentation;

namespace OblaRo.ViewModels.Diagnostics
{
    /// <summary>
    /// A presentation window that floats on the desktop instead of filling a display.
    /// </summary>
    public interface IFloatingPresentationDisplayViewModel : IPresentationDisplayViewModelBase
    {
    }
}
