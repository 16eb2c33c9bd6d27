/*
 * Code-behind for the add-link dialog view: the constructor loads the XAML, and the abstract base
 * ties DialogViewBase to IAddLinkViewModel.
 */
using System.Windows.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class AddLinkView : AddLinkViewBase
{
	public AddLinkView()
	{
		InitializeComponent();
	}
}

public abstract partial class AddLinkViewBase : DialogViewBase<IAddLinkViewModel>;
