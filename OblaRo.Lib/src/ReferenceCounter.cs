/*
 * Counts references to a resource and runs a callback when the count first rises from zero and
 * again when it falls back to zero. A private state machine tracks whether such a transition is in
 * progress. Every path takes _refLock before the base class's SyncLock, and the transition
 * callbacks run inside the _refLock scope of the AddReference or RemoveReference call with base
 * notifications suspended. A remove or add that arrives during the opposite transition is recorded
 * as a pending state and replayed in that transition's finally block. The extension methods probe
 * for a live reference by taking and releasing a temporary hold.
 */
using OblaRo.Extensions;
using OblaRo.Utils;

namespace OblaRo;

public class ReferenceCounter : ObservableObject, IReferenceCounter
{
    private readonly object _refLock = new();
    private readonly Action<CancellationToken>? _firstReferenceAddedCallback;
    private readonly Action? _lastReferenceRemovedCallback;
    private RefState _refState;
    /// <summary>
    /// Stays at 1 while the first-reference callback runs and is already 0 while the last-reference
    /// callback runs.
    /// </summary>
    private int _refCount;

    public ReferenceCounter()
    {
    }

    public ReferenceCounter(Action<CancellationToken>? firstReferenceAddedCallback, Action? lastReferenceRemovedCallback)
    {
        _firstReferenceAddedCallback = firstReferenceAddedCallback;
        _lastReferenceRemovedCallback = lastReferenceRemovedCallback;
    }

    // ###########################################################################################

    public IDisposable HoldReference(CancellationToken token = default)
    {
        AddReference(token);
        // Disposing the result calls RemoveReference. Two holds give a count of 2; disposing one
        // leaves 1 without a callback, and disposing the other triggers OnLastReferenceRemoved. If
        // AddReference throws, no disposable is returned.
        return new DeferredAction(RemoveReference);
    }

    public bool TryHoldReferenceIfAny(out IDisposable? held)
    {
        // Unlocked fast path for the zero case; the count is checked again under the lock because
        // the last reference may be released in between.
        if (_refCount == 0)
        {
            held = null;
            return false;
        }

        using (TimedLocker.Lock(_refLock, true))
        {
            if (_refCount == 0)
            {
                held = null;
                return false;
            }

            // Only the counter moves here, never the state, because a hold is granted only while a
            // reference already exists.
            _refCount++;
        }

        held = new DeferredAction(RemoveReference);
        return true;
    }

    public void AddReference(CancellationToken token = default)
    {
        using (TimedLocker.Lock(_refLock, true))
        {
            // If we already have an existing reference, then just increment the counter.
            if (_refCount > 0)
            {
                // It's possible during the removal of the last reference some other thread
                // attempts to add another reference. If that happens, then we DO NOT block
                // that thread, but allot it 'faith' that when the removal is complete, a new
                // reference will be added - thereby keeping the scene in synch with the counter.

                _refCount++;
                return;
            }

            ThrowIfAnyReferences();

            using (TimedLocker.Lock(SyncLock, true))
            {
                switch (_refState)
                {
                    case RefState.RemovingLastReference:
                        // The count is not incremented here; EndRemovingReference increments it
                        // and starts the first-reference transition once the removal callback
                        // finishes.
                        _refState = RefState.RemovingLastReferenceWithPendingAdd;
                        return;

                    case RefState.RemovingLastReferenceWithPendingAdd:
                        Guard.Throw(new InvalidOperationException("A pending add reference is already in process."));
                        return;

                    case RefState.NoReferences:
                    case RefState.NeverHadReferences:
                        _refState = RefState.AddingFirstReference;
                        _refCount++;
                        break;

                    default:
                        Guard.ThrowUnexpected();
                        return;
                }
            }

            // The first-reference transition runs inside this call's _refLock scope.
            EndAddingReference(token);
        }
    }

    public void RemoveReference()
    {
        using (TimedLocker.Lock(_refLock, true))
        {
            // Releasing any reference but the last only decrements; a count of 1 goes through the
            // state machine so the last-reference callback fires.
            if (_refCount > 1)
            {
                _refCount--;
                return;
            }

            ThrowIfNoReferences();

            using (TimedLocker.Lock(SyncLock, true))
            {
                switch (_refState)
                {
                    case RefState.AddingFirstReference:
                        // Recorded as pending without decrementing; EndAddingReference's finally
                        // block decrements and starts the removal once the first-reference
                        // callback returns.
                        _refState = RefState.AddingFirstReferenceWithPendingRemove;
                        return;

                    case RefState.AddingFirstReferenceWithPendingRemove:
                        Guard.Throw(new InvalidOperationException("A pending removal of the last reference is already in process."));
                        return;

                    case RefState.HasReference:
                        _refState = RefState.RemovingLastReference;
                        _refCount--;
                        break;

                    default:
                        Guard.ThrowUnexpected();
                        return;
                }
            }

            EndRemovingReference();
        }
    }

    // ###########################################################################################

    protected virtual void OnFirstReferenceAdded(CancellationToken token)
    {
        // Override points for derived types. The base versions invoke the constructor callbacks
        // when present, inside the notification suspension scope opened by the End methods.
        _firstReferenceAddedCallback?.Invoke(token);
    }

    protected virtual void OnLastReferenceRemoved()
    {
        _lastReferenceRemovedCallback?.Invoke();
    }

    // ###########################################################################################

    protected void ThrowIfNoReferences()
    {
        if (_refCount <= 0)
            throw new InvalidOperationException("This operation cannot be performed while no references are assigned.");
    }

    protected void ThrowIfAnyReferences()
    {
        if (_refCount > 0)
            Guard.Throw(new InvalidOperationException("This operation cannot be performed while references are assigned."));
    }

    // ###########################################################################################

    private void EndAddingReference(CancellationToken token)
    {
        // The state update sits in finally, so a throwing first-reference callback still leaves
        // HasReference with a count of 1, and a pending remove is still honoured before the
        // exception propagates.
        try
        {
            ThrowIfNoReferences();

            using (BeginNotifySuspensionScope(false))
            {
                OnFirstReferenceAdded(token);
            }
        }
        finally
        {
            bool didAddPending = false;

            using (TimedLocker.Lock(_refLock, true))
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    switch (_refState)
                    {
                        case RefState.AddingFirstReference:
                            _refState = RefState.HasReference;
                            break;

                        case RefState.AddingFirstReferenceWithPendingRemove:
                            _refState = RefState.RemovingLastReference;
                            _refCount--;

                            didAddPending = true;

                            break;

                        default:
                            _refState = RefState.HasReference;

                            Guard.ThrowUnexpected();
                            break;
                    }
                }
            }

            // Replays the recorded remove, which may in turn replay a pending add, so the two End
            // methods can alternate until nothing is pending.
            if (didAddPending)
                EndRemovingReference();
        }
    }

    private void EndRemovingReference()
    {
        try
        {
            ThrowIfAnyReferences();

            using (BeginNotifySuspensionScope(false))
            {
                OnLastReferenceRemoved();
            }
        }
        finally
        {
            bool dedAddPending = false;

            using (TimedLocker.Lock(_refLock, true))
            {
                using (TimedLocker.Lock(SyncLock, true))
                {
                    switch (_refState)
                    {
                        case RefState.RemovingLastReference:
                            _refState = RefState.NoReferences;
                            break;

                        case RefState.RemovingLastReferenceWithPendingAdd:
                            _refState = RefState.AddingFirstReference;
                            // The add recorded during removal is applied now, moving the count
                            // from 0 to 1.
                            _refCount++;

                            dedAddPending = true;

                            break;

                        default:
                            _refState = RefState.NoReferences;

                            Guard.ThrowUnexpected();
                            break;
                    }
                }
            }

            if (dedAddPending)
                EndAddingReference(default);
        }
    }

    // ###########################################################################################

    private enum RefState
    {
        NeverHadReferences,
        NoReferences,
        AddingFirstReference,
        AddingFirstReferenceWithPendingRemove,
        HasReference,
        RemovingLastReference,
        RemovingLastReferenceWithPendingAdd
    }
}

public static class ReferenceCounterExtensions
{
    /// <summary>
    /// True only if a reference existed at the moment of the call. The temporary hold is released
    /// at once, so with one holder the count goes from 1 to 2 and back without any callback; a null
    /// counter yields false.
    /// </summary>
    public static bool HasReference(this IReferenceCounter r)
    {
        if (r is not null && r.TryHoldReferenceIfAny(out var dispose))
        {
            dispose.Dispose();
            return true;
        }

        return false;
    }

    public static bool HasReference(this IReferenceCounterAsync r)
    {
        if (r is not null && r.TryHoldReferenceIfAny(out var dispose))
        {
            // The asynchronous release is not awaited; its task is handed to HandleFaulted with a
            // background-operation log aspect, and true is returned before the release completes.
            dispose.DisposeAsync().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            return true;
        }

        return false;
    }
}
