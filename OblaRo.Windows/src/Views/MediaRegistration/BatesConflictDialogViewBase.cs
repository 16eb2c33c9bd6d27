/*
 * Closes the generic dialog base over IBatesConflictDialogViewModel, so the XAML view derives from
 * a non-generic type.
 */
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Windows.Views.MediaRegistration;

public abstract class BatesConflictDialogViewBase
    : DialogViewBase<IBatesConflictDialogViewModel>
{ } // CLASS: BatesConflictDialogViewBase
