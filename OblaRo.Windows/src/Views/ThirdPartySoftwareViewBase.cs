using OblaRo.ViewModels;

using System.Windows.Controls;


namespace OblaRo.Windows.Views {
  /// <summary>
  /// The base class for ThirdPartySoftwareView.
  /// </summary>
  public abstract class ThirdPartySoftwareViewBase : DialogViewBase<IThirdPartySoftwareViewModel> {
    /// <summary>
    /// Abstract, so only a derived view can be created; it fixes the view model to
    /// IThirdPartySoftwareViewModel.
    /// </summary>
    protected ThirdPartySoftwareViewBase() : base() {
    }
  }


}
