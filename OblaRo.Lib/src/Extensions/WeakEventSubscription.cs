using System.Reflection;

namespace OblaRo.Extensions;

/// <summary>
/// A handler subscribed to an event of a source without the source keeping the handler's target
/// alive. Once the target is collected, the next event ends the subscription; disposing ends it
/// at once.
/// </summary>
public sealed class WeakEventSubscription<TSource, TArgs> : IDisposable
    where TSource : class
{
    private readonly TSource _source;
    private readonly EventInfo _eventInfo;
    private readonly MethodInfo _method;
    private readonly WeakReference? _target;
    private Delegate? _forwarder;

    internal WeakEventSubscription(TSource source, string eventName, Delegate handler)
    {
        _eventInfo = source.GetType().GetEvent(eventName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new ArgumentException($"{source.GetType().Name} has no event '{eventName}'.", nameof(eventName));

        _source = source;
        _method = handler.Method;
        _target = handler.Target is null ? null : new WeakReference(handler.Target);

        // The forwarder takes the event's own handler type; its TArgs parameter accepts the
        // event's arguments.
        var forward = typeof(WeakEventSubscription<TSource, TArgs>).GetMethod(nameof(Forward), BindingFlags.Instance | BindingFlags.NonPublic)!;
        _forwarder = Delegate.CreateDelegate(_eventInfo.EventHandlerType!, this, forward);
        _eventInfo.AddEventHandler(source, _forwarder);
    }

    public void Dispose()
    {
        var forwarder = Interlocked.Exchange(ref _forwarder, null);

        if (forwarder is not null)
        {
            _eventInfo.RemoveEventHandler(_source, forwarder);
        }
    }

    private void Forward(object? sender, TArgs e)
    {
        if (_target is null)
        {
            _method.Invoke(null, new object?[] { sender, e });
            return;
        }

        var alive = _target.Target;

        if (alive is null)
        {
            Dispose();
            return;
        }

        _method.Invoke(alive, new object?[] { sender, e });
    }
}

public static class WeakEventSubscriptionExtensions
{
    /// <summary>
    /// Subscribes the handler to the named event of the source weakly; dispose the result to
    /// unsubscribe.
    /// </summary>
    public static WeakEventSubscription<TSource, TArgs> WeakSubscribe<TSource, TArgs>(this TSource source, string eventName, EventHandler<TArgs> handler)
        where TSource : class
        => new(source, eventName, handler);

    /// <summary>
    /// Subscribes the handler to the named event of the source weakly; dispose the result to
    /// unsubscribe.
    /// </summary>
    public static WeakEventSubscription<TSource, EventArgs> WeakSubscribe<TSource>(this TSource source, string eventName, EventHandler handler)
        where TSource : class
        => new(source, eventName, handler);
}
