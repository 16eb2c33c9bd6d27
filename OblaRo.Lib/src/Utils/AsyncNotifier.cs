using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OblaRo.Utils;

/// <summary>
/// Raises the property change notifications and events of one sender. Notifications are raised on
/// the main thread (see <see cref="Notifier"/>) unless they are asked for synchronously or the
/// sender is synchronized; while suspended they are held back, property changes once per name, and
/// raised in order when the last suspension ends.
/// </summary>
public class AsyncNotifier
{
    private readonly ISender _sender;
    private readonly object _lock = new();
    private readonly Dictionary<object, ThrottledInvocation> _throttled = new();
    private List<PendingNotification>? _pending;
    private int _suspensions;
    private int _synchronizations;
    private bool _isSynchronizedPermanently;

    public AsyncNotifier(ISender sender)
    {
        _sender = sender;
    }

    /// <summary>
    /// True while notifications are raised on the thread that causes them.
    /// </summary>
    public bool IsNotifyingSynchronously => _isSynchronizedPermanently || Volatile.Read(ref _synchronizations) > 0;

    public bool IsNotifySuspended => Volatile.Read(ref _suspensions) > 0;

    #region Properties

    /// <summary>
    /// Sets the field and raises the change of <paramref name="propertyName"/> when the value
    /// differs.
    /// </summary>
    public bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, out _, false, propertyName))
        {
            return false;
        }

        RaisePropertyChanged(new PropertyChangedEventArgs(propertyName), false);
        return true;
    }

    /// <summary>
    /// Sets the field when the value differs and hands back the value it held; raising the change
    /// is left to the caller. Values that are <see cref="IEquivalence"/> are compared by
    /// equivalence unless <paramref name="useEqualsComparison"/> is set.
    /// </summary>
    public bool SetProperty<T>(ref T field, T value, out T previous, bool useEqualsComparison = false,
        [CallerMemberName] string? propertyName = null)
    {
        previous = field;

        if (AreSame(previous, value, useEqualsComparison))
        {
            return false;
        }

        field = value;
        return true;
    }

    public bool SetPropertyNotNull<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        ThrowIfNull(value, propertyName);
        return SetProperty(ref field, value, propertyName);
    }

    public bool SetPropertyNotNull<T>(ref T field, T value, out T previous, bool useEqualsComparison = false,
        [CallerMemberName] string? propertyName = null)
    {
        ThrowIfNull(value, propertyName);
        return SetProperty(ref field, value, out previous, useEqualsComparison, propertyName);
    }

    /// <summary>
    /// Raises PropertyChanged on the sender; with <paramref name="sync"/> on the calling thread,
    /// otherwise on the main thread.
    /// </summary>
    public Task RaisePropertyChanged(PropertyChangedEventArgs e, bool sync)
    {
        return Raise(new PendingNotification(e.PropertyName, () => _sender.PropertyChanged?.Invoke(_sender, e)), sync);
    }

    #endregion

    #region Events

    public Task RaiseEvent(EventHandler? handler, bool sync = true)
    {
        if (handler == null)
        {
            return Task.CompletedTask;
        }

        return Raise(new PendingNotification(null, () => handler(_sender, EventArgs.Empty)), sync);
    }

    public Task RaiseEvent<TArgs>(EventHandler<TArgs>? handler, TArgs args, bool sync = true)
    {
        if (handler == null)
        {
            return Task.CompletedTask;
        }

        return Raise(new PendingNotification(null, () => handler(_sender, args)), sync);
    }

    /// <summary>
    /// Raises an event whose handlers return tasks; the returned task ends when all handlers have.
    /// </summary>
    public Task RaiseEvent<TArgs>(AsyncEventHandler<TArgs>? handler, TArgs args, bool sync = true)
        where TArgs : EventArgs
    {
        if (handler == null)
        {
            return Task.CompletedTask;
        }

        Task? handled = null;
        var raised = Raise(new PendingNotification(null, () =>
        {
            handled = Task.WhenAll(handler.GetInvocationList()
                .Cast<AsyncEventHandler<TArgs>>()
                .Select(h => h(_sender, args)));
        }), sync);

        return raised.ContinueWith(_ => handled ?? Task.CompletedTask, TaskScheduler.Default).Unwrap();
    }

    public Task RaiseEvent(AsyncEventHandler? handler, bool sync = true)
    {
        if (handler == null)
        {
            return Task.CompletedTask;
        }

        return RaiseEvent<EventArgs>((s, e) => handler(s, e), EventArgs.Empty, sync);
    }

    #endregion

    #region Suspension and synchronization

    public void AddSuspension()
    {
        Interlocked.Increment(ref _suspensions);
    }

    /// <summary>
    /// Ends one suspension; when it was the last, the held notifications are raised in the order
    /// they came.
    /// </summary>
    public Task RemoveSuspension()
    {
        List<PendingNotification>? pending;

        lock (_lock)
        {
            if (_suspensions <= 0)
            {
                throw new InvalidOperationException("There is no suspension to remove.");
            }

            if (--_suspensions > 0)
            {
                return Task.CompletedTask;
            }

            pending = _pending;
            _pending = null;
        }

        if (pending == null)
        {
            return Task.CompletedTask;
        }

        return Task.WhenAll(pending.Select(p => Raise(p, p.Sync)).ToArray());
    }

    public NotifySuspensionScope BeginSuspensionScope()
    {
        AddSuspension();
        return new NotifySuspensionScope(() => _ = RemoveSuspension());
    }

    public NotifySynchronizationScope BeginSynchronizationScope()
    {
        Interlocked.Increment(ref _synchronizations);
        return new NotifySynchronizationScope(() => Interlocked.Decrement(ref _synchronizations));
    }

    /// <summary>
    /// From now on every notification is raised on the thread that causes it.
    /// </summary>
    public void SynchronizeNotificationsPermanently()
    {
        _isSynchronizedPermanently = true;
    }

    #endregion

    #region Throttling

    /// <summary>
    /// Runs the action once after the delay, however often it is asked for meanwhile. With
    /// <paramref name="restartDelay"/>, each request starts the delay again, so the action runs
    /// that long after the last request.
    /// </summary>
    public Task InvokeThrottled(Action action, int millisecondsRepeatingTask = DefaultThrottleMilliseconds, bool restartDelay = true)
    {
        return InvokeThrottled(action, () =>
        {
            action();
            return Task.CompletedTask;
        }, millisecondsRepeatingTask, restartDelay);
    }

    public Task InvokeThrottled(Func<Task> action, int millisecondsRepeatingTask = DefaultThrottleMilliseconds, bool restartDelay = true)
    {
        return InvokeThrottled(action, action, millisecondsRepeatingTask, restartDelay);
    }

    /// <summary>
    /// Throttled like <see cref="InvokeThrottled(Action,int,bool)"/>; the action gets the
    /// arguments of the last request.
    /// </summary>
    public Task InvokeThrottled<TArgs>(TArgs args, Action<TArgs> action, int millisecondsRepeatingTask = DefaultThrottleMilliseconds,
        bool restartDelay = true)
    {
        ThrottledInvocation invocation;

        lock (_lock)
        {
            invocation = GetThrottled(action, millisecondsRepeatingTask, restartDelay);
            invocation.Run = () =>
            {
                action(args);
                return Task.CompletedTask;
            };
        }

        return invocation.Completion.Task;
    }

    private Task InvokeThrottled(object key, Func<Task> action, int milliseconds, bool restartDelay)
    {
        ThrottledInvocation invocation;

        lock (_lock)
        {
            invocation = GetThrottled(key, milliseconds, restartDelay);
            invocation.Run = action;
        }

        return invocation.Completion.Task;
    }

    private ThrottledInvocation GetThrottled(object key, int milliseconds, bool restartDelay)
    {
        if (_throttled.TryGetValue(key, out var invocation))
        {
            if (restartDelay)
            {
                invocation.Version++;
                _ = RunThrottled(key, invocation, invocation.Version, milliseconds);
            }

            return invocation;
        }

        invocation = new ThrottledInvocation();
        _throttled.Add(key, invocation);
        _ = RunThrottled(key, invocation, invocation.Version, milliseconds);
        return invocation;
    }

    private async Task RunThrottled(object key, ThrottledInvocation invocation, int version, int milliseconds)
    {
        if (milliseconds > 0)
        {
            await Task.Delay(milliseconds).ConfigureAwait(false);
        }

        Func<Task>? run;

        lock (_lock)
        {
            // A later request restarted the delay; its own run takes over.
            if (invocation.Version != version)
            {
                return;
            }

            _throttled.Remove(key);
            run = invocation.Run;
        }

        try
        {
            if (run != null)
            {
                await run().ConfigureAwait(false);
            }

            invocation.Completion.TrySetResult(true);
        }
        catch (OperationCanceledException)
        {
            invocation.Completion.TrySetCanceled();
        }
        catch (Exception ex)
        {
            invocation.Completion.TrySetException(ex);
        }
    }

    #endregion

    #region Raising

    private Task Raise(PendingNotification notification, bool sync)
    {
        lock (_lock)
        {
            if (_suspensions > 0)
            {
                notification.Sync = sync;
                _pending ??= new List<PendingNotification>();

                // A property change held back already is raised once, where it first came.
                if (notification.PropertyName != null)
                {
                    var held = _pending.Find(p => p.PropertyName == notification.PropertyName);
                    if (held != null)
                    {
                        return held.Raised.Task;
                    }
                }

                _pending.Add(notification);
                return notification.Raised.Task;
            }
        }

        var dispatcher = Notifier.MainThreadDispatcher;
        if (sync || IsNotifyingSynchronously || dispatcher == null || dispatcher.IsSynchronized)
        {
            notification.Invoke();
            return notification.Raised.Task;
        }

        return dispatcher.InvokeAsync(notification.Invoke);
    }

    private static bool AreSame<T>(T x, T y, bool useEqualsComparison)
    {
        if (!useEqualsComparison && x is IEquivalence equivalence && y is not null)
        {
            return equivalence.IsEquivalent(y);
        }

        return EqualityComparer<T>.Default.Equals(x, y);
    }

    private static void ThrowIfNull<T>(T value, string? propertyName)
    {
        if (value is null)
        {
            throw new ArgumentNullException(propertyName, $"The property '{propertyName}' cannot be set to null.");
        }
    }

    private const int DefaultThrottleMilliseconds = 100;

    private sealed class PendingNotification
    {
        private readonly Action _raise;

        public PendingNotification(string? propertyName, Action raise)
        {
            PropertyName = propertyName;
            _raise = raise;
        }

        public string? PropertyName { get; }

        public bool Sync { get; set; }

        public TaskCompletionSource<bool> Raised { get; } = new();

        public void Invoke()
        {
            try
            {
                _raise();
                Raised.TrySetResult(true);
            }
            catch (Exception ex)
            {
                Raised.TrySetException(ex);
                throw;
            }
        }
    }

    private sealed class ThrottledInvocation
    {
        public int Version;

        public Func<Task>? Run;

        public TaskCompletionSource<bool> Completion { get; } = new();
    }

    #endregion
}
