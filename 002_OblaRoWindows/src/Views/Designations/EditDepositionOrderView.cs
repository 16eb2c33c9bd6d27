namespace OblaRo.Windows.Views.Designations;

/// <summary>
/// Interaction logic for EditDepositionOrderView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class EditDepositionOrderView
    : EditDepositionOrderViewBase
{
    /// <summary>
    /// Loads the XAML and wires its buttons to HandleCancelClick and HandleYesClick.
    /// </summary>
    public EditDepositionOrderView() {
        InitializeComponent();
    }
}
    
/// <summary>
/// A non-generic base lets the XAML root name this type without x:TypeArguments.
/// </summary>
public abstract class EditDepositionOrderViewBase
    : DialogViewBase<OblaRo.ViewModels.Designations.IEditDepositionOrderViewModel>
{}
