/*
 * Sets IBatchEditViewModel as the DialogViewBase view model type for BatchEditView.
 */
using OblaRo.ViewModels;

using System.Windows.Controls;

namespace OblaRo.Windows.Views {
  public class BatchEditViewBase : DialogViewBase<IBatchEditViewModel> {
    public BatchEditViewBase() : base() {
    }
  }
}
