namespace OblaRo.Views
{
  using System.Windows;
  using OblaRo.ViewModels;
  using OblaRo.Windows.Views;
  /// <summary>
  /// Interaction logic for NewCaseView.xaml
  /// </summary>
  [ServiceRegistration(ServiceInstanceScope.Transient)]
  public partial class NewCaseView : NewCaseViewBase
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public NewCaseView()
    {
      // Builds the element tree from NewCaseView.xaml. Named elements stay null until this call
      // returns, so any constructor code that touches them must come after it.
      this.InitializeComponent();
    }
  }

  /// <summary>
  /// Base class for <see cref="NewCaseView"/>.
  /// </summary>
  public abstract class NewCaseViewBase : DialogViewBase<INewCaseViewModel>
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    protected NewCaseViewBase() : base()
    {
    }
  }
}
