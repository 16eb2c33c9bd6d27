/*
 * Menu view model tied to the view model it was opened for; PrepareForShow decides whether the
 * menu may appear, and subclasses can veto through PrepareForShowOverride.
 */
using System;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IContextualMenuViewModel))]
    public class ContextualMenuViewModel : ViewModelBase, IContextualMenuViewModel
    {
        #region Construction

        public ContextualMenuViewModel(IViewModel target, IViewModelContext viewModelContext) : base(viewModelContext) => Target = target;

        #endregion

        #region Operations

        public bool PrepareForShow()
        {
            try
            {
                // True only when the view is not yet ready and the override agrees; any exception
                // is logged and the method returns false.
                if(!IsViewReady && PrepareForShowOverride()) return true;
            }
            catch(Exception ex)
            {
                Log.Handle(ex, LogAspect.ViewModel_Interaction);
            }

            return false;
        }

        #endregion

        #region Implementation

        protected virtual bool PrepareForShowOverride() => true;

        #endregion

        #region Properties

        public IViewModel Target { get; }

        #endregion
    }
}
