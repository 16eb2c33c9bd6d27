using OblaRo.Threading;

namespace OblaRo.Utils;

/// <summary>
/// The application's main thread, on which notifications are raised unless a sender asks for them
/// to be raised on the calling thread. Until <see cref="Initialize"/> runs, every thread counts as
/// the main thread.
/// </summary>
public static class Notifier
{
    public static void Initialize(IDispatcher mainThreadDispatcher)
    {
        MainThreadDispatcher = mainThreadDispatcher;
    }

    public static IDispatcher? MainThreadDispatcher { get; private set; }

    public static bool IsExecutingOnMainThread => MainThreadDispatcher?.IsSynchronized ?? true;
}
