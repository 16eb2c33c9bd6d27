using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Interaction logic for FileStatusView.xaml
/// </summary>
[ServiceRegistration]
public partial class FileStatusView : FileStatusViewBase
{
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="FileStatusView"/> class.
  /// </summary>
  public FileStatusView()
  {
    // Loads the file status dialog layout declared in XAML.
    InitializeComponent();
  }

  private void HandleSaveErrorsClick(object sender, RoutedEventArgs e) => (ViewModel as FileStatusViewModel)?.SaveErrors().HandleFaulted(LogAspect.UI);

  #endregion
}

#region Related types

/// <summary>
/// Closes the generic dialog base over the file status view model for use as the XAML root.
/// </summary>
public class FileStatusViewBase : DialogViewBase<IFileStatusViewModel>
{
}

#endregion
