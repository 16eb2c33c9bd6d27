using OblaRo.ViewModels.Diagnostics;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Shows the media cache pane.
/// </summary>
[ServiceRegistration]
public partial class MediaCacheView : MediaCacheViewBase
{
    public MediaCacheView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class MediaCacheViewBase : DockableViewBase<IMediaCacheViewModel>
{
}
