/*
 * Code-behind for the dialog that removes designation overlaps; it is registered as transient, so
 * each request gets a new view, and its constructor only loads the XAML.
 */
using System.Windows.Controls;
using WpfExtensions = OblaRo.Windows.Extensions.WpfExtensions;

namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient, new Type[] { })]
public partial class RemoveDesignationOverlapsView : RemoveDesignationOverlapsViewBase
{
#region Constructors

    public RemoveDesignationOverlapsView()
    {
        this.InitializeComponent();
    }

#endregion
}
