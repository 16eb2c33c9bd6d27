using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Implements the database backup dialog.
/// </summary>
[ServiceRegistration]
public partial class DatabaseBackupView : ViewBase<IDatabaseBackupViewModel>
{
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="DatabaseBackupView"/> class.
  /// </summary>
  public DatabaseBackupView()
  {
    // Loads the backup dialog layout declared in XAML.
    InitializeComponent();
  }

  #endregion
}
