/*
 * Code-behind for the proxy settings dialog. Its only logic turns off auto-scaling before the XAML
 * content is loaded.
 */
namespace OblaRo.Views
{

  using OblaRo.ViewModels;
  using System.Runtime.ExceptionServices;
  using System.Windows;
  using System.Windows.Controls;
  using OblaRo.Windows.Views;

  /// <summary>
  /// Interaction logic for ProxySettingsView.xaml
  /// </summary>
  [ServiceRegistration(ServiceInstanceScope.Transient)]
  public partial class ProxySettingsView : ProxySettingsViewBase
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public ProxySettingsView()
    {
      // This is set before InitializeComponent so the flag is already off while the markup is
      // built and applied.
      this.IsAutoScaleEnabled = false;

      // Loads the XAML and connects its named elements and event handlers to this class.
      this.InitializeComponent();
    }

  }

  /// <summary>
  /// Base class for <see cref="ProxySettingsView"/>.
  /// </summary>
  public abstract class ProxySettingsViewBase : DialogViewBase<IProxySettingsViewModel>
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    protected ProxySettingsViewBase() : base()
    {
    }
  }
}
