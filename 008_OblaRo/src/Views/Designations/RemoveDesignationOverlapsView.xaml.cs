using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

[ServiceRegistration]
public partial class RemoveDesignationOverlapsView
: RemoveDesignationOverlapsViewBase {

	/// <summary>
	/// InitializeComponent builds the radio buttons and preview tree declared in XAML.
	/// </summary>
	public RemoveDesignationOverlapsView() {
		InitializeComponent();
	}
}
