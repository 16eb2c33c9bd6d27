namespace OblaRo.Views
{
  using OblaRo.ViewModels;
  using System.Runtime.ExceptionServices;
  using System.Windows;
  using System.Windows.Controls;
  using OblaRo.Windows.Views;
  using OblaRo.Extensions;

  /// <summary>
  /// Interaction logic for RemapMediaFilesView.xaml
  /// </summary>
  [ServiceRegistration(ServiceInstanceScope.Transient)]
  public partial class RemapMediaFilesView : RemapMediaFilesViewBase
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public RemapMediaFilesView()
    {
      // Creates the controls declared in RemapMediaFilesView.xaml. Handlers wired in markup are
      // attached here as well, so none fire before this call.
      this.InitializeComponent();
    }

    /// <summary>
    /// Each row's buttons act on the row's own file.
    /// </summary>
    private void HandleBrowseToFileClick(object sender, RoutedEventArgs e)
      => ((sender as FrameworkElement)?.DataContext as RemappedMediaFileViewModel)?.BrowseToFile().HandleFaulted(LogAspect.UI);

    private void HandleRevertClick(object sender, RoutedEventArgs e)
      => ((sender as FrameworkElement)?.DataContext as RemappedMediaFileViewModel)?.Revert();
  }

  /// <summary>
  /// Base class for <see cref="RemapMediaFilesView"/>.
  /// </summary>
  public abstract class RemapMediaFilesViewBase : DialogViewBase<IRemapMediaFilesViewModel>
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    protected RemapMediaFilesViewBase() : base()
    {
    }
  }
}
