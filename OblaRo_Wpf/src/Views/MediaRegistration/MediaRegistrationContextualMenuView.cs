using System.Windows;
using OblaRo.ViewModels.MediaRegistration;

namespace OblaRo.Views.MediaRegistration;

/// <summary>
/// Interaction logic for MediaRegistrationContextualMenuView.xaml
/// </summary>
[ServiceRegistration]
public partial class MediaRegistrationContextualMenuView : ContextualMenuViewBase<IMediaRegistrationContextualMenuViewModel>
{
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="MediaRegistrationContextualMenuView"/> class.
  /// </summary>
  public MediaRegistrationContextualMenuView()
  {
    // Builds the menu items declared in XAML, which route their clicks to the handler below.
    InitializeComponent();
  }

  #endregion


  #region EventHandler Routines

  /// <summary>
  /// Intentionally empty; menu actions are expected to run through bindings rather than this click
  /// handler.
  /// </summary>
  private void MenuItem_Click(object sender, RoutedEventArgs e)
  {
  }

  #endregion
}
