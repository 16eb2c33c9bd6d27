/*
 * Modal splash window. On Microsoft WPF it removes the caption area with WindowChrome, so the user
 * drags it through HandleDrag. It can minimize the main window, and clicking a recent case opens
 * that file through the view model. On first render it activates itself and briefly goes topmost
 * to come to the front.
 */
namespace OblaRo.Views
{
  using OblaRo.ViewModels;
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using OblaRo.Windows.Views;

  /// <summary>
  /// Interaction logic for SplashScreenView.xaml
  /// </summary>
  [ServiceRegistration(ServiceInstanceScope.Transient)]
  [MvvmCross.Platforms.Wpf.Presenters.Attributes.MvxWindowPresentation(Modal = true)]
  public partial class SplashScreenView : SplashScreenViewBase
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public SplashScreenView()
    {
      // With CaptionHeight 0, no area acts as a title bar, which is why HandleDrag calls DragMove
      // itself.
      if (Globals.Platform.Runtime.IsMicrosoftWpf)
      {
        var chrome = new System.Windows.Shell.WindowChrome()
        {
          CaptionHeight = 0
        };

        System.Windows.Shell.WindowChrome.SetWindowChrome(this, chrome);
      }

      this.IsAutoScaleEnabled = false;

      this.InitializeComponent();
    }

    protected override void OnContentRendered(EventArgs e)
    {
      base.OnContentRendered(e);

      // Setting Topmost on and then off raises the window above the others once, without pinning
      // it there.
      this.Activate();
      this.Topmost = true;
      this.Topmost = false;
    }

    private void HandleDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // DragMove throws InvalidOperationException unless the left mouse button is down, so this
      // works only from a left-button press.
      this.DragMove();
    }

    private void HandleMinimizeClick(object sender, RoutedEventArgs e)
    {
      // Minimizes the application's main window rather than the splash, and does nothing if no
      // main window is found.
      if (WindowHelper.FindMainWindow() is Window main)
      {
        main.WindowState = WindowState.Minimized;
      }
    }

    private void HandleRecentCaseClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // Each recent-case row's DataContext should be the case file path string; any other sender
      // is ignored.
      if ((sender as Border)?.DataContext is string caseFile)
      {
        this.ViewModel?.OpenCase(caseFile);
      }
    }
  }

  /// <summary>
  /// Base class for <see cref="SplashScreenView"/>.
  /// </summary>
  public class SplashScreenViewBase : WindowViewBase<ISplashScreenViewModel>
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public SplashScreenViewBase() : base()
    {
    }
  }
}
