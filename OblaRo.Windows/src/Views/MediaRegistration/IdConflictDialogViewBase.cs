/*
 * Closes the generic dialog base over IIdConflictDialogViewModel for the XAML view.
 */
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Windows.Views.MediaRegistration;

public abstract class IdConflictDialogViewBase
    : DialogViewBase<IIdConflictDialogViewModel>
{ } // CLASS: IdConflictDialogViewBase
