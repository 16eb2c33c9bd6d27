using System.Threading.Tasks;
using OblaRo.Messaging;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Compatibility wrapper used to prevent breaking downstream compilation as the changes take place over time.
    /// (Note that the base class being abstract is meant to draw attention to the required null checking.)
    /// </summary>
    public abstract class CloseableViewModelBase : CloseableViewModelInternal
    {
        protected CloseableViewModelBase(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
        }

        /// <summary>
        /// Derived types cannot override the parameterized close steps. They override only the
        /// parameterless CanClose and OnClosing below, which receive no close parameter.
        /// </summary>
        public sealed override Task<bool> TryClose()
            => base.TryClose();

        protected sealed override Task<bool> RequestClose(object parameter)
            => base.RequestClose(parameter);

        protected virtual Task<bool> CanClose()
            => Task.FromResult(true);

        /// <summary>
        /// The close parameter is dropped here.
        /// </summary>
        protected sealed override Task<bool> CanClose(object parameter)
            => CanClose();

        protected virtual Task OnClosing()
            => Task.CompletedTask;

        protected sealed override Task OnClosing(object parameter)
            => OnClosing();
    }
}
