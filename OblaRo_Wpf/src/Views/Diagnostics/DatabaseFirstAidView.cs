using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Implements the database first aid dialog.
/// </summary>
[ServiceRegistration]
public partial class DatabaseFirstAidView : ViewBase<IDatabaseFirstAidViewModel>
{
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="DatabaseFirstAidView"/> class.
  /// </summary>
  public DatabaseFirstAidView()
  {
    // Loads the first aid dialog layout declared in XAML.
    InitializeComponent();
  }

  #endregion
}
