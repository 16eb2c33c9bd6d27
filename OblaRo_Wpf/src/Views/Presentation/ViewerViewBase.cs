using OblaRo.ViewModels.Presentation;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Presentation
{
    /// <summary>
    /// Base class for viewers that fit within a dockable pane presentation
    /// </summary>
    public abstract class ViewerViewBase : DockableViewBase<IViewerViewModel>
    {
        /// <summary>
        /// Protected so only derived viewers can construct it; the view model type is fixed to
        /// IViewerViewModel.
        /// </summary>
        protected ViewerViewBase()
        {
        }
    }
}
