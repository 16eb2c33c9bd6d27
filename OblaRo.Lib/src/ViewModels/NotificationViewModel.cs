/*
 * Mirrors one work item from the work list as bindable notification state. Assigning Work
 * subscribes to the item's Progress notification, and each update runs OnWorkProgress.
 * OnWorkProgress recomputes the running, cancelled, failed and completed flags, the texts and the
 * percentage from the work item. Stopped work that was cancelled or produced no results dismisses
 * itself from the queue. The user can also cancel, dismiss, mark as read or open the first result
 * folder.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(INotificationViewModel))]
public class NotificationViewModel : ViewModelBase, INotificationViewModel {
  #region Initialization

  public NotificationViewModel(IWorkList workList, IViewModelContext viewModelContext) : base(viewModelContext) {
    Queue = workList;
  }

  #endregion
  #region Behaviors

  public void OpenOutputFolder() {
    // Takes the first path result that currently exists as a folder; if none does, nothing is
    // opened.
    var path = Work?.Results
        .OfType<WorkPathResult>()
        .Where(r => OblaRoContext.FileManager.IsFolder(r.Path))
        .FirstOrDefault()?.Path;

    if (path != null) {
      // The command's task is not awaited; faults are passed to HandleFaulted with the
      // background-operation log aspect.
      _ = Commands.OpenInFilesystem.Execute(path)
        .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }
  }

  public void MarkAsRead() => IsRead = true;
  public void Cancel() {
    // IsCancelling is set before the request so the view shows the cancelling state at once;
    // OnWorkProgress turns it into IsCancelled once the work stops running.
    IsCancelling = true;
    Work?.TryCancel();
  }
  public void Dismiss() {
    if (Work is { } work) {
      Queue.DismissInactiveWork(work);
    }

    IsDismissing = true;
  }

  #endregion
  #region Event Handling

  void OnWorkProgress() {
    var work = Work;
    // A cancel counts if it was requested here or if the work's own cancellation token was
    // triggered elsewhere.
    var isCancelling = IsCancelling || work?.CancellationToken.IsCancellationRequested is true;

    // IsRunning still holds the previous update's value here, since it is refreshed further down,
    // so IsCancelled first becomes true on the update after the one that sees the work stop.
    IsCancelling = IsRunning && isCancelling;
    IsCancelled = !IsRunning && isCancelling;

    // With no work item the percentage reads 1 and HasProgress is false.
    PercentComplete = work?.PercentComplete ?? 1f;

    HasProgress = work?.HasProgress ?? false;

    Title = work?.Title ?? string.Empty;
    Message = work?.Message ?? string.Empty;

    IsRunning = work?.IsRunning ?? false;
    // Failed and completed exclude each other, and both require stopped, non-cancelled work; with
    // no work item IsCompleted is true unless cancelled.
    IsFailed = !IsCancelled && !IsRunning && (work?.HasErrors ?? false);
    IsCompleted = !IsCancelled && !IsRunning && !IsFailed;

    HasOutputFolder = IsCompleted && (work?.Results.Any(r => r.ResultType == WorkResultType.Path) ?? false);

    MessageOrTitle = !string.IsNullOrWhiteSpace(Message) ? Message : Title;

    // Stopped work is dismissed automatically when it was cancelled or left no results, so only
    // finished work with results stays listed.
    if (!IsRunning && work != null) {
      if (IsCancelled || work.Results.Count == 0) {
        Dismiss();
      }
    }
  }

  void HandleWorkProgress(object? sender, EventArgs e)
    => OnWorkProgress();

  #endregion
  #region Bindable Properties

  public IWorkList Queue { get; }

  public bool HasWork => Work is not null;

  public string? Title {
    get => _title;
    set => Notifier.SetProperty(ref _title, value);
  }

  public string? Message {
    get => _message;
    set => Notifier.SetProperty(ref _message, value);
  }

  public string MessageOrTitle {
    get => _messageOrTitle;
    set => Notifier.SetProperty(ref _messageOrTitle, value);
  }

  public bool IsCancelling {
    get => _isCancelling;
    set => Notifier.SetProperty(ref _isCancelling, value);
  }

  public bool IsDismissing {
    get => _isDismissing;
    set => Notifier.SetProperty(ref _isDismissing, value);
  }

  public bool IsRemoved {
    get => _isRemoved;
    set => Notifier.SetProperty(ref _isRemoved, value);
  }

  public bool IsRead {
    get => _isRead;
    set => Notifier.SetProperty(ref _isRead, value);
  }

  public float PercentComplete {
    get => _percentComplete;
    set => Notifier.SetProperty(ref _percentComplete, value);
  }

  public bool IsCompleted {
    get => _isCompleted;
    set => Notifier.SetProperty(ref _isCompleted, value);
  }

  public bool IsCancelled {
    get => _isCancelled;
    set => Notifier.SetProperty(ref _isCancelled, value);
  }

  public bool IsFailed {
    get => _isFailed;
    set => Notifier.SetProperty(ref _isFailed, value);
  }

  public bool IsRunning {
    get => _isRunning;
    set => Notifier.SetProperty(ref _isRunning, value);
  }

  public bool HasProgress {
    get => _hasProgress;
    set => Notifier.SetProperty(ref _hasProgress, value);
  }

  public bool HasOutputFolder {
    get => _hasOutputFolder;
    set => Notifier.SetProperty(ref _hasOutputFolder, value);
  }

  public IWork? Work {
    get => _work;
    set {
      // Assigning the same work item returns here and keeps the existing subscription.
      if (!Notifier.SetProperty(ref _work, value, out _, true, nameof(Work)))
        return;

      if (value != null) {
        // A non-null assignment disposes the previous subscription and subscribes to the new
        // item's Progress notification.
        _workProgressSubscription?.Dispose();

        _workProgressSubscription = value.WeakSubscribe<IExecutionStatus>(nameof(IExecutionStatus.Progress), HandleWorkProgress);
      }

      // Syncs all state from the new item first, then clears IsCancelling so the item does not
      // inherit a pending cancel.
      OnWorkProgress();

      IsCancelling = false;

      OnPropertyChanged(nameof(HasWork));
      OnPropertyChanged(nameof(Work));
    }
  }

  #endregion
  #region Fields

  IDisposable? _workProgressSubscription;
  bool _isRemoved;
  bool _isRead;
  IWork? _work;

  bool _isCancelling;
  bool _isCancelled;
  float _percentComplete;
  bool _hasProgress;
  string? _title;
  string? _message;
  bool _isRunning;
  bool _isFailed;
  bool _isCompleted;
  bool _hasOutputFolder;
  bool _isDismissing;
  string? _messageOrTitle;

  #endregion
}
