using OblaRo.ViewModels;

namespace OblaRo.Windows.Views {


  /// <summary>
  /// The base class for AddMediaRecordView.
  /// </summary>
  public abstract class AddMediaRecordViewBase : DialogViewBase<IAddMediaRecordViewModel> {
    /// <summary>
    /// Empty on purpose: the class only fixes the dialog's view model type to
    /// IAddMediaRecordViewModel.
    /// </summary>
    protected AddMediaRecordViewBase() : base() {
    }
  }


}
