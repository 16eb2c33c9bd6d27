using OblaRo.ViewModels;
using OblaRo.Windows.Views;

namespace OblaRo.Views;

/// <summary>
/// Shows the program and its licence.
/// </summary>
[ServiceRegistration]
public partial class AboutView : AboutViewBase
{
    public AboutView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class AboutViewBase : DialogViewBase<IAboutViewModel>
{
}
