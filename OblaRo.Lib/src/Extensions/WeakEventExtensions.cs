using System.Reflection;

namespace OblaRo.Extensions;

public static class WeakEventExtensions
{
    /// <summary>
    /// Subscribes the handler to the named event of the source without the source keeping the
    /// handler's target alive; once the target is collected, the next event unsubscribes.
    /// </summary>
    public static void WeakSubscribe(this object source, string eventName, EventHandler handler)
    {
        var eventInfo = source.GetType().GetEvent(eventName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new ArgumentException($"{source.GetType().Name} has no event '{eventName}'.", nameof(eventName));

        var method = handler.Method;
        var target = handler.Target is null ? null : new WeakReference(handler.Target);
        EventHandler? forward = null;

        forward = (sender, e) =>
        {
            if (target is null)
            {
                method.Invoke(null, new[] { sender, e });
                return;
            }

            var alive = target.Target;
            if (alive is null)
            {
                eventInfo.RemoveEventHandler(source, forward);
                return;
            }

            method.Invoke(alive, new[] { sender, e });
        };

        eventInfo.AddEventHandler(source, forward);
    }
}
