using System.Runtime.CompilerServices;

namespace OblaRo;

/// <summary>
/// Holds a monitor lock until disposed. A lock that cannot be taken within <see cref="Timeout"/> is
/// taken to be a deadlock: it is logged and then either thrown as a <see cref="DeadlockException"/>
/// or sprung, so the caller goes on without the lock.
/// </summary>
public sealed class TimedLocker : IDisposable
{
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    private object? _syncRoot;

    private TimedLocker(object? syncRoot)
    {
        _syncRoot = syncRoot;
    }

    /// <summary>
    /// Whether the lock is held (false once disposed, or when it was sprung).
    /// </summary>
    public bool IsHeld => _syncRoot != null;

    public static TimedLocker Lock(object syncRoot, bool throwOnDeadlock = false, [CallerMemberName] string? sourceDescriptor = null)
    {
        return Lock(syncRoot, (int)Timeout.TotalMilliseconds, throwOnDeadlock, sourceDescriptor);
    }

    public static TimedLocker Lock(object syncRoot, int timeoutMilliseconds, bool throwOnDeadlock = false,
        [CallerMemberName] string? sourceDescriptor = null)
    {
        if (Monitor.TryEnter(syncRoot, timeoutMilliseconds))
        {
            return new TimedLocker(syncRoot);
        }

        var message = $"Could not take the lock of {syncRoot} in {sourceDescriptor} within {timeoutMilliseconds} ms.";
        System.Diagnostics.Debug.WriteLine(message);

        if (throwOnDeadlock)
        {
            throw new DeadlockException();
        }

        return new TimedLocker(null);
    }

    public void Dispose()
    {
        var syncRoot = Interlocked.Exchange(ref _syncRoot, null);
        if (syncRoot != null)
        {
            Monitor.Exit(syncRoot);
        }
    }
}

public static class TimedLockerExtensions
{
    public static TimedLocker Lock(this object syncRoot, bool throwOnDeadlock = false, [CallerMemberName] string? sourceDescriptor = null)
    {
        return TimedLocker.Lock(syncRoot, throwOnDeadlock, sourceDescriptor);
    }
}
