/*
 * Code-behind for the split-designation-list dialog, which only loads its XAML-defined content.
 */
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

[ServiceRegistration]
public partial class SplitDesignationListView
: SplitDesignationListViewBase
{

	public SplitDesignationListView() {
		InitializeComponent();
	}
}
