/*
 * Base lifecycle for closeable view models that coordinates a close attempt with the view's appear
 * and close notifications and with case messages from the app messenger. TryClose first waits
 * until the view has appeared since it was attached, then asks CanClose, runs OnClosing and asks
 * the navigation service to close. IsCloseRequested and IsClosing track this progress and are
 * cleared when the attempt is refused, when the view appears again, or when ViewClosed runs. The
 * appeared completion source is completed on each appearance and replaced after each close, so a
 * later close attempt waits for the next appearance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Messaging;

namespace OblaRo.ViewModels
{
    public abstract class CloseableViewModelInternal : ViewModelBase, ICloseableViewModel
    {
        protected CloseableViewModelInternal(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            // Each handler ignores the sender and the cancellation token and simply forwards the
            // message to an overridable hook.
            ViewModelContext.AppMessenger.Register<CaseCloseRequestedMessage>(this, HandleCaseCloseRequested);
            ViewModelContext.AppMessenger.Register<CaseCloseCancelledMessage>(this, HandleCaseCloseCancelled);
            ViewModelContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
            ViewModelContext.AppMessenger.Register<CaseOpenedMessage>(this, HandleCaseOpened);
            AppearedCompletionSource = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Clears both flags only after the closing hooks have run, so the hooks still see the
        /// model as closing.
        /// </summary>
        public void ViewClosed()
        {
            OnViewClosing();
            OnViewClosed();
            IsCloseRequested = false;
            IsClosing = false;
        }

        public virtual Task<bool> TryClose()
            => TryCloseInternal(null);

        /// <summary>
        /// Because isClosing starts as true, a swallowed OperationCanceledException or a logged
        /// exception makes the method return true, with the flags left as they were when the
        /// exception was thrown.
        /// </summary>
        protected async Task<bool> TryCloseInternal(object parameter)
        {
            var isClosing = true;
            try
            {
                IsCloseRequested = true;
                // A repeated call made while a close is in progress returns true at once, without
                // waiting or asking CanClose again.
                if (IsClosing)
                    return true;
                
                // Waits until OnViewAppeared completes the current completion source, so a close
                // is never requested for a view that has not appeared yet.
                if (!HasShownSinceAttached)
                    await AppearedCompletionSource.Task;

                if (!await CanClose(parameter))
                {
                    IsCloseRequested = false;
                    return false;
                }

                // Setting IsClosing before OnClosing makes IsViewReady false for the rest of the
                // close.
                IsClosing = true;
                await OnClosing(parameter);
                isClosing = await RequestClose(parameter);

                // When navigation declines to close, both flags are cleared so a later TryClose
                // starts fresh.
                if (!isClosing)
                {
                    IsClosing = false;
                    IsCloseRequested = false;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception err)
            {
                Log.Handle(err, LogAspect.ViewModel_Lifecycle);
            }

            return isClosing;
        }


        protected virtual Task<bool> RequestClose(object parameter)
            => NavigationService.Close(this);

        protected virtual Task<bool> CanClose(object parameter)
            => Task.FromResult(true);

        protected virtual Task OnClosing(object parameter)
            => Task.CompletedTask;

        protected override void OnViewAppearing()
        {
            // Appearing again cancels the state of any earlier close attempt.
            IsCloseRequested = false;
            IsClosing = false;
            base.OnViewAppearing();
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            // TrySetResult ignores repeated appearances while the same completion source is still
            // in use.
            AppearedCompletionSource.TrySetResult(true);
        }

        protected virtual void OnViewClosing()
        {
        }

        protected virtual void OnViewClosed()
        {
            var tcs = CloseCompletionSource;
            // A close completion source that is still pending is cancelled when the view closes.
            if (tcs != null && !tcs.Task.IsCompleted && !tcs.Task.IsFaulted)
                tcs?.TrySetCanceled();

            // A fresh completion source makes the next TryClose wait for the next appearance.
            AppearedCompletionSource = new TaskCompletionSource<bool>();
        }

        protected virtual Task OnCaseCloseRequested(CaseCloseRequestedMessage msg)
            => Task.CompletedTask;

        protected virtual Task OnCaseCloseCancelled(CaseCloseCancelledMessage msg)
            => Task.CompletedTask;

        protected virtual Task OnCaseClosed(CaseClosedMessage msg)
            => Task.CompletedTask;

        protected virtual Task OnCaseOpened(CaseOpenedMessage msg)
            => Task.CompletedTask;

        private Task HandleCaseCloseRequested(
            object sender,
            CaseCloseRequestedMessage message,
            CancellationToken token)
            => OnCaseCloseRequested(message);

        private Task HandleCaseCloseCancelled(
            object sender,
            CaseCloseCancelledMessage message,
            CancellationToken token)
            => OnCaseCloseCancelled(message);

        private Task HandleCaseClosed(
            object sender,
            CaseClosedMessage message,
            CancellationToken token)
            => OnCaseClosed(message);

        private Task HandleCaseOpened(
            object sender,
            CaseOpenedMessage message,
            CancellationToken token)
            => OnCaseOpened(message);

        private TaskCompletionSource<bool> AppearedCompletionSource { get; set; }

        /// <summary>
        /// Gets a flag indicating whether the model is closing.
        /// </summary>
        public bool IsClosing { get; private set; }

        /// <summary>
        /// Gets a flag indicating whether a request to close the model has been requested.
        /// </summary>
        public bool IsCloseRequested { get; private set; }

        /// <summary>
        /// Sealed so that derived types cannot drop the IsClosing check.
        /// </summary>
        public sealed override bool IsViewReady => base.IsViewReady && !IsClosing;
        public sealed override string DisplayName
        {
            get => base.DisplayName;
            set => base.DisplayName = value;
        }
        /// <summary>
        /// Set from outside; within this class it is only ever cancelled, in OnViewClosed.
        /// </summary>
        public TaskCompletionSource<object> CloseCompletionSource { get; set; }

        public Task AppearedTask => AppearedCompletionSource.Task;
    }
}
