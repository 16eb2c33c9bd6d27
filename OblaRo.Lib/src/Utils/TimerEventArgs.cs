namespace OblaRo.Utils;

/// <summary>
/// Raised when a timer interval elapses; the time measured may run a little over the interval.
/// </summary>
public class TimerEventArgs : EventArgs
{
    public TimerEventArgs(TimeSpan actualElapsed)
    {
        ActualElapsed = actualElapsed;
    }

    public TimeSpan ActualElapsed { get; }
}
