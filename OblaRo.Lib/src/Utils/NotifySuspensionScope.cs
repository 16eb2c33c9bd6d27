using System;

namespace OblaRo.Utils;

/// <summary>
/// While open, the notifications of one or more objects are held back; they are raised when the
/// scope (and every other scope on the same object) is disposed.
/// </summary>
public class NotifySuspensionScope : SuspensionScope
{
    public NotifySuspensionScope(params NotifySuspensionScope?[] suspensions)
        : this(null, suspensions)
    {
    }

    public NotifySuspensionScope(Action? resumeCallback, params NotifySuspensionScope?[] suspensions)
        : base(resumeCallback, Array.FindAll(suspensions, s => s != null)!)
    {
    }
}

/// <summary>
/// A suspension scope that also holds a lock until it is disposed; the lock is released after the
/// suspensions end.
/// </summary>
public class LockedNotifySuspensionScope : NotifySuspensionScope
{
    readonly Action? _unlock;

    public LockedNotifySuspensionScope(Action? unlock, params NotifySuspensionScope?[] suspensions)
        : base(suspensions)
    {
        _unlock = unlock;
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            base.Dispose(disposing);
        }
        finally
        {
            if (disposing)
                _unlock?.Invoke();
        }
    }
}

/// <summary>
/// While open, the notifications of one or more objects are raised on the thread that causes them,
/// and not handed to another thread.
/// </summary>
public class NotifySynchronizationScope : SuspensionScope
{
    public NotifySynchronizationScope(params NotifySynchronizationScope?[] scopes)
        : this(null, scopes)
    {
    }

    public NotifySynchronizationScope(Action? endCallback, params NotifySynchronizationScope?[] scopes)
        : base(endCallback, Array.FindAll(scopes, s => s != null)!)
    {
    }
}
