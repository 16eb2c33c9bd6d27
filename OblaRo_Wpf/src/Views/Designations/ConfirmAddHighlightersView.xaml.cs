/*
 * Dialog view for IConfirmAddHighlightersViewModel, registered with transient scope. Its
 * constructor loads the XAML, and the abstract base fixes the view model type.
 */
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class ConfirmAddHighlightersView : ConfirmAddHighlightersViewBase
{
	public ConfirmAddHighlightersView()
	{
		InitializeComponent();
	}
}

public abstract partial class ConfirmAddHighlightersViewBase : DialogViewBase<IConfirmAddHighlightersViewModel>;
