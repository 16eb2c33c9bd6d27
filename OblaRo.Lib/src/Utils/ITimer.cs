namespace OblaRo.Utils;

/// <summary>
/// Runs for Duration and raises IntervalElapsed every Interval.
/// </summary>
public interface ITimer
{
    event EventHandler<EventArgs>? Started;
    event EventHandler<EventArgs>? Stopped;
    event EventHandler<EventArgs>? DurationElapsed;
    event EventHandler<TimerEventArgs>? IntervalElapsed;

    /// <summary>
    /// Asynchronously reset the timer duration and start
    /// </summary>
    void Start();

    /// <summary>
    /// Asynchronously stop the timer this request.
    /// </summary>
    /// <remarks>Stop does not reset the duration.</remarks>
    void Stop();

    /// <summary>
    /// Continues from the current Elapsed value and runs until the Duration with
    /// the timer invoking events on Interval. Call this method instead of Start
    /// to support continuing the timer from previous measurements.
    /// </summary>
    /// <param name="token">Cancellation token to stop this work</param>
    Task Start(CancellationToken token);

    /// <summary>
    /// Stops the timer and resets all measurements.
    /// </summary>
    /// <remarks>
    /// Events may be emitted before the reset if the timer is running and has
    /// reached an elapsed or interval threshold.
    /// </remarks>
    Task Reset();

    /// <summary>
    /// Remaining is Duration minus Elapsed.
    /// </summary>
    TimeSpan Duration { get; }
    TimeSpan Elapsed { get; }
    TimeSpan Remaining { get; }
    TimeSpan Interval { get; }
    TimeSpan ElapsedInCurrentInterval { get; }
    TimeSpan RemainingInCurrentInterval { get; }
    TimeSpan LastInterval { get; }
    /// <summary>
    /// Name spelled as it stands; renaming breaks callers.
    /// </summary>
    int ElaspedIntervalCount { get; }
    float PercentElapsedInCurrentInterval { get; }

    bool IsRunning { get; }
    bool HasIntervalElapsed { get; }
    bool HasDurationElapsed { get; }
    float PercentElapsed { get;}
}
