/*
 * Holds back work while one or more suspensions are active and runs it once the count returns to
 * zero. InvokeOrSuspend either runs an item at once or, under a shared lock, parks it in a list.
 * The release that brings the count to zero drains that list, keeps one of each group of
 * equivalent items and replays the rest. Callers await the item's InvocationTask, so a parked
 * caller finishes only when its item finally runs. Every AddSuspension or Begin scope needs
 * exactly one matching RemoveSuspension.
 */
using OblaRo.Services;
using OblaRo.Extensions;
using OblaRo.Threading;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace OblaRo;

public class SuspendableAction : ISuspendable<SuspendableAction>, ICanCoalesce<SuspendableAction>
{
    private readonly Action      _action;
    private readonly TaskCompletionSource _tcs = new();

    public SuspendableAction(Action action)
    {
        _action = action;
    }

    /// <summary>
    /// Failures are stored in InvocationTask instead of escaping Invoke, and an
    /// OperationCanceledException marks that task canceled.
    /// </summary>
    public Task Invoke()
    {
        try
        {
            if (_action is not null)
            {
                _action.InvokeAndReturnAsTask();

                _tcs.TrySetResult();
            }
            else
            {
                Guard.ThrowUnexpected();
            }
        }
        catch (OperationCanceledException)
        {
            _tcs.TrySetCanceled();
        }
        catch (Exception ex)
        {
            _tcs.TrySetException(ex);
        }

        return _tcs.Task;
    }

    public bool Coalesce(SuspendableAction other)
    {
        return false;
    }

    public Task InvocationTask { get => _tcs.Task; }
}

public class Suspender : Suspender<SuspendableAction>
{
    public Task InvokeOrSuspend(Action a)
    {
        return InvokeOrSuspend(new SuspendableAction(a));
    }
}

public class Suspender<T>
where T : class, ISuspendable<T>
{
    private readonly object _syncRoot = new();
    private int                  _suspensions;
    private List<T>?             _suspended;

    public bool IsSuspended => _suspensions > 0;

    public void AddSuspension()
    {
        lock (_syncRoot)
        {
            _suspensions++;
        }
    }

    public Task RemoveSuspension()
    {
        List<T>? toNotify = null;

        lock (_syncRoot)
        {
            _suspensions--;

            if (_suspensions > 0) return Task.CompletedTask;
            Guard.IsTrue(_suspensions == 0);
            // Only the release that brings the count down to zero replays parked items.
            if (_suspended is null or { Count: 0 }) return Task.CompletedTask;

            // The list is copied and cleared under the lock but replayed outside it through
            // InvokeOrSuspend, so any suspension added in the meantime parks the items again.
            toNotify = new List<T>(_suspended);
            _suspended.Clear();
        }

        Guard.IsNotNull(toNotify);

        Coalesce(toNotify);

        return Task.WhenAll(toNotify.SelectToArray(InvokeOrSuspend));
    }

    public async Task InvokeOrSuspend(T s)
    {
        var suspended = false;

        lock (_syncRoot)
        {
            if (IsSuspended)
            {
                _suspended ??= new List<T>();
                _suspended.Add(s);

                suspended = true;
            }
        }

        try
        {
            if (suspended is false)
            {
                await s.Invoke();
            }
            // For a parked item this await completes only when a later RemoveSuspension replays
            // it.
            await s.InvocationTask;
        }
        catch (Exception e)
        {
            Log.Handle(e, LogAspect.App_Events);
            throw;
        }
    }

    public SuspensionScope BeginSuspensionScope()
    {
        AddSuspension();

        // The synchronous scope starts RemoveSuspension without awaiting it and only logs any
        // fault.
        return new SuspensionScope(()=> RemoveSuspension().HandleFaulted(LogAspect.Tasks_BackgroundOperation));
    }

    public SuspensionScopeAsync BeginSuspensionScopeAsync()
    {
        AddSuspension();

        return new SuspensionScopeAsync(RemoveSuspension);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Coalesce(List<T> operations)
    {
        // Keeps the first of each group of equivalent items, in their original order.
        if (operations.Count <= 1) return;

        List<T> compacted = [];

        foreach (var op in operations)
        {
            if (compacted.ContainsEquivalent(op) is false)
                compacted.Add(op);
        }

        operations.Clear();
        operations.AddRange(compacted);
    }
}
