#nullable disable
using OblaRo.Devices;

namespace OblaRo.ViewModels;

/// <summary>
/// Base window view model implementation.
/// </summary>
public abstract class WindowViewModelBase : CloseableViewModelInternal, IWindowViewModel
{
    private bool _isAlwaysOnTop;
    private IDisplay _shownOn;

    protected WindowViewModelBase(IViewModelContext viewModelContext) : base(viewModelContext)
    {
    }

    /// <summary>
    /// Gets or sets whether the window stays on top of other windows.
    /// </summary>
    public bool IsAlwaysOnTop
    {
        get => _isAlwaysOnTop;
        // Only stores the value and raises the change. Applying it to the window is up to whatever
        // binds to this property.
        set => Notifier.SetProperty(ref _isAlwaysOnTop, value);
    }

    /// <summary>
    /// Gets or sets the display device to display on.
    /// </summary>
    public IDisplay ShownOn
    {
        get => _shownOn;
        // May be null, in which case no display is chosen by this view model.
        set => Notifier.SetProperty(ref _shownOn, value);
    }
}
