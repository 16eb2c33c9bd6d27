using System.ComponentModel;
using System.Runtime.CompilerServices;
using OblaRo.Utils;

namespace OblaRo;

/// <summary>
/// Base of the observable models: raises property changes through its <see cref="Notifier"/>,
/// whose notifications can be suspended and synchronized, also for the objects it owns (see
/// <see cref="PropagateSuspension"/>), and guards its state with <see cref="SyncLock"/>.
/// </summary>
public abstract class ObservableObject : IObservableObject
{
    protected ObservableObject()
    {
        Notifier = new AsyncNotifier(this);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with <see cref="Tolerance.DefaultOffset"/>.
    /// </summary>
    public bool IsEquivalent(object? other) => IsEquivalent(other, Tolerance.DefaultOffset);

    /// <summary>
    /// The base compares by reference; subclasses compare their content.
    /// </summary>
    public virtual bool IsEquivalent(object? other, Tolerance tolerance) => ReferenceEquals(other, this);

    public NotifySuspensionScope BeginNotifySuspensionScope(bool propagate = false)
    {
        return BeginNotifySuspensionScopeInternal(propagate, false);
    }

    public NotifySynchronizationScope BeginNotifySynchronizationScope(bool propagate = false)
    {
        if (!propagate)
        {
            return Notifier.BeginSynchronizationScope();
        }

        var scopes = new List<NotifySynchronizationScope?>(PropagateSynchronization());
        scopes.Add(Notifier.BeginSynchronizationScope());
        return new NotifySynchronizationScope(scopes.ToArray());
    }

    /// <summary>
    /// Like <see cref="BeginNotifySuspensionScope"/>, and also holds <see cref="SyncLock"/> until
    /// the scope is disposed.
    /// </summary>
    protected NotifySuspensionScope BeginNotifySuspensionScopeLocked(bool propagate = false)
    {
        return BeginNotifySuspensionScopeInternal(propagate, true);
    }

    /// <summary>
    /// The scopes of the objects whose notifications are suspended along with this object's.
    /// </summary>
    protected virtual IEnumerable<NotifySuspensionScope> PropagateSuspension()
    {
        return Array.Empty<NotifySuspensionScope>();
    }

    /// <summary>
    /// The scopes of the objects whose notifications are synchronized along with this object's.
    /// </summary>
    protected virtual IEnumerable<NotifySynchronizationScope> PropagateSynchronization()
    {
        return Array.Empty<NotifySynchronizationScope>();
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        OnPropertyChanged(false, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// With <paramref name="sync"/> the change is raised on the calling thread.
    /// </summary>
    protected void OnPropertyChanged(bool sync, string? propertyName)
    {
        OnPropertyChanged(sync, new PropertyChangedEventArgs(propertyName));
    }

    protected void OnPropertyChanged(bool sync, PropertyChangedEventArgs e)
    {
        _ = Notifier.RaisePropertyChanged(e, sync);
    }

    public override string ToString() => GetType().Name;

    private NotifySuspensionScope BeginNotifySuspensionScopeInternal(bool propagate, bool doLock)
    {
        if (!propagate && !doLock)
        {
            return Notifier.BeginSuspensionScope();
        }

        IDisposable? held = null;

        try
        {
            if (doLock)
            {
                held = TimedLocker.Lock(SyncLock, true);
            }

            var scopes = new List<NotifySuspensionScope?>();

            if (propagate)
            {
                scopes.AddRange(PropagateSuspension());
            }

            scopes.Add(Notifier.BeginSuspensionScope());

            // The lock is released after the suspensions end.
            return new LockedNotifySuspensionScope(() => held?.Dispose(), scopes.ToArray());
        }
        catch (Exception)
        {
            held?.Dispose();
            throw;
        }
    }

    PropertyChangedEventHandler? ISender.PropertyChanged => PropertyChanged;

    bool ISender.IsNotifyingSynchronously => Notifier.IsNotifyingSynchronously;

    protected virtual object SyncLock { get; } = new();

    protected AsyncNotifier Notifier { get; }
}
