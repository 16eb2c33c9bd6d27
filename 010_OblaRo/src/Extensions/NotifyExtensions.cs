using OblaRo.Utils;

namespace OblaRo.Extensions;

public static class NotifyExtensions
{
    /// <summary>
    /// Suspends the notifications of every item until the returned scope is disposed.
    /// </summary>
    public static NotifySuspensionScope BeginNotifySuspensionScopeOnEach<T>(this IEnumerable<T> items, bool propagate = false)
        where T : INotify
    {
        return new NotifySuspensionScope(items.Select(i => i.BeginNotifySuspensionScope(propagate)).ToArray());
    }
}
