/*
 * Dock view model registered as a single shared instance for IDockViewModel; it adds no state, and
 * its view-appeared override only defers to the base class.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Services;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IDockViewModel))]
    public class DockViewModel : ViewModelBase, IDockViewModel
    {
        #region Construction

        public DockViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
        { 
        }

        #endregion

        #region Base Overrides

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
        }
        #endregion
    }
}
