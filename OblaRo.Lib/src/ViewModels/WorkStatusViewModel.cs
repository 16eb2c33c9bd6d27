/*
 * View model, with a new instance per dependent, that tracks one piece of queued work and its
 * cancellation state. Assigning a different Work clears IsCancelling, so the flag describes only
 * the current work.
 */
using OblaRo.Threading;
namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IWorkStatusViewModel))]
public class WorkStatusViewModel : ViewModelBase, IWorkStatusViewModel
{
    private IWork? _work;
    private bool _isCancelling;


    public WorkStatusViewModel(IWorkQueue workQueue, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        Queue = workQueue;
    }


    public void CancelWork()
    {
        // The flag is set before TryCancel, so IsCancelling becomes true even when Work is null.
        IsCancelling = true;
        Work?.TryCancel();
    }


    public IWorkQueue      Queue       { get; }
    public bool            IsCancelling
    {
        get { return _isCancelling; }
        set { Notifier.SetProperty(ref _isCancelling, value); }
    }
    public IWork?          Work
    {
        get { return _work; }
        set
        {
            if (!Notifier.SetProperty(ref _work, value, out var _, useEqualsComparison: true)) return;

            IsCancelling = false;

            OnPropertyChanged();
        }
    }
}
