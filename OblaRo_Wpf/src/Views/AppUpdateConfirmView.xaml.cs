using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views;

/// <summary>
/// Shows the confirmation of an application update.
/// </summary>
[ServiceRegistration]
public partial class AppUpdateConfirmView : AppUpdateConfirmViewBase
{
    public AppUpdateConfirmView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class AppUpdateConfirmViewBase : DialogViewBase<IAppUpdateConfirmViewModel>
{
}
