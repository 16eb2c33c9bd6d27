/*
 * Code-behind for the dialog confirming a tune position update; after loading its XAML it asks for
 * focus to move to Message after a 250 delay.
 */
using OblaRo.Extensions;

namespace OblaRo.Windows.Views.Designations;

using OblaRo.ViewModels.Designations;

[ServiceRegistration(ServiceInstanceScope.Transient, new Type[] { })]
public partial class ConfirmUpdateTunePositionView : ConfirmUpdateTunePositionViewBase
{
    public ConfirmUpdateTunePositionView()
    {
        this.InitializeComponent();
        this.AutoFocusChild(this.Message, 250);
    }
}
