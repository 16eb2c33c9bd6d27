/*
 * Code-behind for a notification panel that passes its button clicks to the view model.
 * Open-folder and dismiss clicks work only when the view model is a NotificationViewModel, while
 * cancel goes through the interface-typed ViewModel.
 */
namespace OblaRo.Views
{
  using OblaRo.ViewModels;
  using System.Windows;
  using OblaRo.Windows.Views;

  /// <summary>
  /// Interaction logic for NotificationView.xaml
  /// </summary>
  [ServiceRegistration(ServiceInstanceScope.Transient)]
  public partial class NotificationView : NotificationViewBase
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public NotificationView()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// This is null when no view model is attached or when it is a different INotificationViewModel
    /// implementation, so the handlers that use it do nothing in those cases.
    /// </summary>
    private NotificationViewModel? Notification => this.ViewModel as NotificationViewModel;

    private void HandleOpenOutputFolderClick(object sender, RoutedEventArgs e) => this.Notification?.OpenOutputFolder();

    /// <summary>
    /// Cancel is called on the base view model, so it still runs when the cast above yields null.
    /// </summary>
    private void HandleCancelClick(object sender, RoutedEventArgs e) => this.ViewModel?.Cancel();

    private void HandleDismissClick(object sender, RoutedEventArgs e) => this.Notification?.Dismiss();

  }
  /// <summary>
  /// Base class for <see cref="NotificationView"/>.
  /// </summary>
  public abstract class NotificationViewBase : ViewBase<INotificationViewModel>
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    protected NotificationViewBase() : base()
    {
    }
  }
}
