/*
 * Abstract base for closeable view models that can be docked; every such view model reports that
 * it can take input focus.
 */
using OblaRo.Devices;
using OblaRo.Services;

namespace OblaRo.ViewModels
{
    public abstract class DockableViewModelBase : CloseableViewModelBase, IDockableViewModel
    {
        #region Construction

        protected DockableViewModelBase(IViewModelContext viewModelContext) : base(viewModelContext)
        {
        }

        #endregion

        #region Properties

        public override bool IsInputFocusable => true;

        #endregion
    }
}
