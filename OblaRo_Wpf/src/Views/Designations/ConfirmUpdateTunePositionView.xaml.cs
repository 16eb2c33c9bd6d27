/*
 * Confirmation dialog view for IConfirmUpdateTunePositionViewModel. Its constructor loads the
 * XAML, then requests focus on the Message element.
 */
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient)]
public partial class ConfirmUpdateTunePositionView : ConfirmUpdateTunePositionViewBase
{
	public ConfirmUpdateTunePositionView()
	{
		InitializeComponent();
		// Must follow InitializeComponent, because the Message field is only assigned once the
		// XAML has loaded.
		this.AutoFocusChild(Message, 250);
	}
}

public partial class ConfirmUpdateTunePositionViewBase : DialogViewBase<IConfirmUpdateTunePositionViewModel>;
