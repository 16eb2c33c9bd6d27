/*
 * Supplies IOptimizeMediaViewModel as the DialogViewBase view model type for OptimizeMediaView.
 */
using OblaRo.ViewModels;

using System.Windows.Controls;

namespace OblaRo.Windows.Views {
  public class OptimizeMediaViewBase : DialogViewBase<IOptimizeMediaViewModel> {
    public OptimizeMediaViewBase() : base() {
    }
  }
}
