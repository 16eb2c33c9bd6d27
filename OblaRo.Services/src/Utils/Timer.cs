using System.Diagnostics;

namespace OblaRo.Utils;

/// <summary>
/// Once started, raises <see cref="IntervalElapsed"/> every <see cref="Interval"/> until
/// <see cref="Duration"/> has passed; each event carries the time since the previous one.
/// </summary>
public class Timer
{
    private readonly Stopwatch _stopwatch = new();
    private System.Threading.Timer? _timer;
    private TimeSpan _interval;
    private TimeSpan _lastElapsed;

    public Timer(TimeSpan duration, TimeSpan interval)
    {
        Duration = duration;
        _interval = interval;
    }

    public event EventHandler<TimerEventArgs>? IntervalElapsed;

    public TimeSpan Duration { get; }

    /// <summary>
    /// A new interval applies from now on when the timer runs.
    /// </summary>
    public TimeSpan Interval
    {
        get => _interval;
        set
        {
            _interval = value;
            if (_stopwatch.IsRunning)
                _timer?.Change(value, value);
        }
    }

    /// <summary>
    /// Starts again from zero.
    /// </summary>
    public void Start()
    {
        _lastElapsed = TimeSpan.Zero;
        _stopwatch.Restart();
        _timer ??= new System.Threading.Timer(HandleTick);
        _timer.Change(_interval, _interval);
    }

    private void HandleTick(object? state)
    {
        var elapsed = _stopwatch.Elapsed;
        var actual = elapsed - _lastElapsed;
        _lastElapsed = elapsed;

        if (elapsed >= Duration)
        {
            _stopwatch.Stop();
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        IntervalElapsed?.Invoke(this, new TimerEventArgs(actual));
    }
}
