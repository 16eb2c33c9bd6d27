using OblaRo.ViewModels.Diagnostics;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Shows the presentation content pane.
/// </summary>
[ServiceRegistration]
public partial class PresentationContentView : PresentationContentViewBase
{
    public PresentationContentView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class PresentationContentViewBase : DockableViewBase<IPresentationContentViewModel>
{
}
