namespace OblaRo.Windows.Views.Diagnostics;

/// <summary>
/// Interaction logic for MonkeyView.xaml
/// </summary>
[OblaRo.ServiceRegistration(OblaRo.ServiceInstanceScope.Shared)]
public partial class MonkeyView : MonkeyViewBase
{
    /// <summary>
    /// Loads the XAML, which creates the Agreed check box.
    /// </summary>
    public MonkeyView() {
        InitializeComponent();
    }
}
    
/// <summary>
/// A non-generic base lets the XAML root name this type without x:TypeArguments.
/// </summary>
public abstract class MonkeyViewBase
    : WindowViewBase<OblaRo.ViewModels.Diagnostics.IMonkeyViewModel>
{ }
