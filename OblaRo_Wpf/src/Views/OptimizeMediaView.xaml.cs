/*
 * Code-behind for the media optimization dialog. When the re-encode box is unchecked and the view
 * model holds audiovisual parameters, it switches on edit-list offsetting, linking the two
 * options.
 */
namespace OblaRo.Views
{
  using OblaRo.Media;
  using OblaRo.ViewModels;
  using SkiaSharp;
  using System.Windows;
  using OblaRo.Media.Transcripts;
  using OblaRo.Windows.Views;

  /// <summary>
  /// Interaction logic for OptimizeMediaView.xaml
  /// </summary>
  [ServiceRegistration(ServiceInstanceScope.Transient)]
  public partial class OptimizeMediaView : OptimizeMediaViewBase
  {

    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public OptimizeMediaView()
    {
      this.InitializeComponent();
    }

    //--------------------------------------------------------------------------------
    // PRIVATE CALLBACKS
    //--------------------------------------------------------------------------------

    private void Reencode_Unchecked(object sender, RoutedEventArgs e)
    {
      // The pattern match skips everything when no view model is attached or its parameters are of
      // another type, so only AudiovisualOptimizerParameters are ever changed.
      if (this.ViewModel?.OptimizerParameters is AudiovisualOptimizerParameters parameters)
      {
        // This handler only turns the flag on. Nothing here sets it back to false when re-encode
        // is checked again.
        parameters.OffsetEditLists = true;
      }
    }
  }

  /// <summary>
  /// Base class for <see cref="OptimizeMediaView"/>.
  /// </summary>
  public class OptimizeMediaViewBase : DialogViewBase<IOptimizeMediaViewModel>
  {
    //--------------------------------------------------------------------------------
    // CONSTRUCTOR
    //--------------------------------------------------------------------------------

    /// <summary>
    /// Constructor
    /// </summary>
    public OptimizeMediaViewBase() : base()
    {
    }
  }
}
