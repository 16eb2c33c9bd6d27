using System.Windows.Controls;
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Views.MediaRegistration;

/// <summary>
/// Interaction logic for IdConflictDialogView.xaml
/// </summary>
[ServiceRegistration]
public partial class IdConflictDialogView : IdConflictDialogViewBase
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="IdConflictDialogView"/> class.
    /// </summary>
    public IdConflictDialogView()
    {
      // Loads the XAML-defined layout; bindings resolve against the dialog's view model once it is
      // assigned.
      InitializeComponent();
    }

    #endregion
}

/// <summary>
/// Closes the generic base over the view model interface so the XAML root can name a non-generic
/// type.
/// </summary>
public abstract class IdConflictDialogViewBase : DialogViewBase<IIdConflictDialogViewModel>
{
}
