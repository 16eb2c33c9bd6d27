using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

/// <summary>
/// Shows the designations wizard.
/// </summary>
[ServiceRegistration]
public partial class DesignationsWizardView : DesignationsWizardViewBase
{
    public DesignationsWizardView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Non-generic base for the XAML root element, typed to the view model.
/// </summary>
public abstract class DesignationsWizardViewBase : DialogViewBase<IDesignationsWizardViewModel>
{
}
