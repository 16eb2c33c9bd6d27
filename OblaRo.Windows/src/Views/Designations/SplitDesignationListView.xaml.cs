/*
 * Code-behind for the dialog that splits a designation list. The constructor loads the XAML, and
 * OnLoaded runs the base loading logic before scheduling a callback delayed by 100, whose failed
 * task goes to HandleFaulted.
 */
using OblaRo.Extensions;
using OblaRo.Windows.Extensions;
using WpfExtensions = OblaRo.Windows.Extensions.WpfExtensions;

namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient, new Type[] { })]
public partial class SplitDesignationListView : SplitDesignationListViewBase
{
    public SplitDesignationListView()
    {
        this.InitializeComponent();
    }

    public override void OnLoaded()
    {
        base.OnLoaded();
        this.InvokeDelayed(() =>
                           {
                           }, 100).HandleFaulted();
    }
}
