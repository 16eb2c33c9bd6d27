using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Implements the optimize database dialog.
/// </summary>
[ServiceRegistration]
public partial class DatabaseOptimizeView : ViewBase<IDatabaseOptimizeViewModel>
{
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="DatabaseOptimizeView"/> class.
  /// </summary>
  public DatabaseOptimizeView()
  {
    // Loads the optimize dialog layout declared in XAML.
    InitializeComponent();
  }

  #endregion
}
