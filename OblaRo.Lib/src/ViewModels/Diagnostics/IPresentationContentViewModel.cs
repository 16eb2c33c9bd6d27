/*
 * Declares a dockable, closeable view model that exposes an observable list of content entries and
 * the currently selected entry, which callers may also set.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.ViewModels.Diagnostics
{
   public interface IPresentationContentViewModel : IDockableViewModel, ICloseableViewModel
   {
      ObservableList<PresentationContentViewModel.ContentViewModel> Content { get; }
      PresentationContentViewModel.ContentViewModel                 SelectedContent { get; set; }
   }
}
