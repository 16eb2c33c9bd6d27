/*
 * Confirmation dialog for removing highlighters, bound through its abstract base to
 * IConfirmRemoveHighlightersViewModel. The constructor does nothing beyond loading the XAML.
 */
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class ConfirmRemoveHighlightersView : ConfirmRemoveHighlightersViewBase
{
	public ConfirmRemoveHighlightersView()
	{
		InitializeComponent();
	}
}

public abstract partial class ConfirmRemoveHighlightersViewBase : DialogViewBase<IConfirmRemoveHighlightersViewModel>;
