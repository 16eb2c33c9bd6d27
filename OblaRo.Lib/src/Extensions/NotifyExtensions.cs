using OblaRo.Utils;

namespace OblaRo.Extensions;

public static class NotifyExtensions
{
    /// <summary>
    /// Suspends the notifications of every item that raises them (an <see cref="INotify"/>) until
    /// the returned scope is disposed.
    /// </summary>
    public static NotifySuspensionScope BeginNotifySuspensionScopeOnEach<T>(this IEnumerable<T> items, bool propagate = false)
    {
        return new NotifySuspensionScope(items.OfType<INotify>().Select(i => i.BeginNotifySuspensionScope(propagate)).ToArray());
    }
}
