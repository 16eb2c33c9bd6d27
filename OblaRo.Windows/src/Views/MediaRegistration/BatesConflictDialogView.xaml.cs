/*
 * Dialog view whose code-behind only loads its markup; the base class fixes its view model type,
 * and it is registered per dependency.
 */
using System.Windows;

using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Windows.Views.MediaRegistration;

[ServiceRegistration(ServiceInstanceScope.PerDependency)]
public partial class BatesConflictDialogView : BatesConflictDialogViewBase
{ // CLASS: BatesConflictDialogView
    public BatesConflictDialogView()
    {
        InitializeComponent();
    }
} // CLASS: BatesConflictDialogView
