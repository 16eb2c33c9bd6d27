/*
 * Two-level dialog base. The generic layer keeps one result per showing: closing stores the first
 * result under SyncLock and only then runs OnResult. Each appearance clears a stored result unless
 * a close is already requested. The non-generic layer fixes the result type to DialogResult,
 * routes validation and completion to separate Yes, No and Cancel hooks, and adds bindable button
 * captions.
 */
using System.Threading.Tasks;
using OblaRo.Properties;

namespace OblaRo.ViewModels
{
    public abstract class DialogViewModelBase : DialogViewModelBase<DialogResult>, IDialogViewModel
    {
        #region Fields

        private string _yesCaption;
        private string _noCaption;
        private string _cancelCaption;
        #endregion

        #region Construction

        protected DialogViewModelBase(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            IsAlwaysOnTop = true;

            // The yes button starts with the OK caption, not a yes caption.
            _yesCaption = Resources.Caption_OK;
            _noCaption = Resources.Caption_No;
            _cancelCaption = Resources.Caption_Cancel;
        }

        #endregion

        #region Base Overrides

        protected virtual Task<bool> ValidateYesResult() => Task.FromResult(true);

        protected virtual Task<bool> ValidateNoResult() => Task.FromResult(true);

        protected virtual Task<bool> ValidateCancelResult() => Task.FromResult(true);

        /// <summary>
        /// Any result other than Yes or No, Cancel included, goes to the cancel validation.
        /// </summary>
        protected sealed override async Task<bool> ValidateResult(DialogResult result)
        {
            if(result == DialogResult.Yes) return await ValidateYesResult   ();
            if(result == DialogResult.No ) return await ValidateNoResult    ();
                                           return await ValidateCancelResult();
        }

        /// <summary>
        /// Routed the same way as ValidateResult; OnClosing calls this only when its result was the
        /// first one stored, so each hook runs at most once per showing.
        /// </summary>
        protected sealed override Task OnResult(DialogResult result)
        {
            if(result == DialogResult.Yes) return OnYesResult   ();
            if(result == DialogResult.No ) return OnNoResult    ();
                                           return OnCancelResult();
        }

        protected virtual Task OnYesResult   () => Task.CompletedTask;

        protected virtual Task OnNoResult    () => Task.CompletedTask;

        protected virtual Task OnCancelResult() => Task.CompletedTask;

        #endregion

        #region Properties

        public string YesOkCaption { get => _yesCaption;
                                     set => Notifier.SetProperty(ref _yesCaption, value);}

        public string NoCaption    { get => _noCaption;
                                     set => Notifier.SetProperty(ref _noCaption, value);}

        public string CancelCaption{ get => _cancelCaption;
                                     set => Notifier.SetProperty(ref _cancelCaption, value);}

        #endregion
    }

    public abstract class DialogViewModelBase<TResult> : WindowViewModelBase, IDialogViewModel<TResult> where TResult : struct
    {
        protected DialogViewModelBase(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            IsAlwaysOnTop = true;
        }
        #region Operations

        public virtual Task<TResult> ShowDialog() => NavigationService.Show(this);

        #endregion

        #region Overrides
        /// <summary>
        /// Closing without an explicit result closes with default(TResult).
        /// </summary>
        public override Task<bool> TryClose() => TryClose(default);

		public Task<bool> TryClose(TResult result) => TryCloseInternal(result);

		protected sealed override Task<bool> RequestClose(object parameter)
        {
			// A parameter of any other type, or null, becomes default(TResult).
			var result = parameter is TResult ? (TResult)parameter : default;
			return NavigationService.Close(this, result);
		}

        protected virtual Task<bool> ValidateResult(TResult result) => Task.FromResult(true);

        /// <summary>
        /// The close parameter is mapped to a result the same way, so ValidateResult always
        /// receives a TResult.
        /// </summary>
        protected override Task<bool> CanClose(object parameter) => ValidateResult(parameter is TResult ? (TResult)parameter : default);

        protected virtual Task OnResult(TResult result) => Task.CompletedTask;

        protected sealed override async Task OnClosing(object parameter)
        {
            var result = parameter is TResult ? (TResult)parameter : default;
            // TrySetResult keeps the first result; a later close during the same showing stores
            // nothing and skips OnResult.
            if(TrySetResult(result)) await OnResult(result);
        }

        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();
            // Clearing the result here lets the same instance be shown again and record a new
            // result.
            ResetResult();
        }
        #endregion

        #region Implementation

        private void ResetResult(TResult result = default)
        {
            using(TimedLocker.Lock(SyncLock, true))
            {
                // A result is kept when a close has already been requested, so a pending close
                // does not lose it.
                if(HasResult && !IsCloseRequested)
                {
                    Result = result;
                    HasResult = false;
                }
            }
        }

        private bool TrySetResult(TResult result)
        {
            using(TimedLocker.Lock(SyncLock, true))
            {
                if(!HasResult)
                {
                    Result = result;
                    HasResult = true;
                    return true;
                }

                return false;
            }
        }

        #endregion

        #region Properties

        private bool HasResult { get; set; }

        public TResult Result { get; private set; }

        #endregion
    }
}
