using System.Windows;

using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Windows.Views.MediaRegistration;

[ServiceRegistration(ServiceInstanceScope.PerDependency)]
public partial class IdConflictDialogView : IdConflictDialogViewBase
{ // CLASS: IdConflictDialogView
    /// <summary>
    /// InitializeComponent wires Cancel only; this dialog offers no way to proceed.
    /// </summary>
    public IdConflictDialogView()
    {
        InitializeComponent();
    }
} // CLASS: IdConflictDialogView
