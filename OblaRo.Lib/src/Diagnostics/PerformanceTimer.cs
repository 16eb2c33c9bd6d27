using System.Diagnostics;
using System.Globalization;

namespace OblaRo.Diagnostics;

/// <summary>
/// Times a piece of work and writes the times to the debug log (<see cref="Log.DebugOut"/>): each
/// <see cref="Mark"/> writes the time since the start and since the previous mark. A timer made by
/// <see cref="StartNew"/> also writes its total when stopped, if it reached the threshold; one made
/// by <see cref="Create"/> with no stop logging only adds up the spans between Start and Stop, for
/// <see cref="MarkAccumulated"/>.
/// </summary>
public sealed class PerformanceTimer
{
    private readonly Stopwatch _stopwatch = new();
    private readonly bool _logOnStop;
    private readonly int _thresholdMilliseconds;
    private TimeSpan _lastMark;

    private PerformanceTimer(bool logOnStop, string? name, int thresholdMilliseconds)
    {
        _logOnStop = logOnStop;
        _thresholdMilliseconds = thresholdMilliseconds;
        Name = string.IsNullOrEmpty(name) ? nameof(PerformanceTimer) : name!;
    }

    public string Name { get; }

    public TimeSpan Elapsed => _stopwatch.Elapsed;

    /// <summary>
    /// A running timer that writes its total on <see cref="Stop"/> when it took at least
    /// <paramref name="thresholdMilliseconds"/>.
    /// </summary>
    public static PerformanceTimer StartNew(string? name = null, int thresholdMilliseconds = 0)
    {
        var timer = new PerformanceTimer(true, name, thresholdMilliseconds);
        timer.Start();
        return timer;
    }

    /// <summary>
    /// A timer that is not running yet.
    /// </summary>
    public static PerformanceTimer Create(bool logOnStop, string? name = null) => new(logOnStop, name, 0);

    public void Start() => _stopwatch.Start();

    /// <summary>
    /// With <paramref name="reset"/>, starts again from zero; without it, goes on adding up.
    /// </summary>
    public void Start(bool reset)
    {
        if (reset)
            _stopwatch.Restart();
        else
            _stopwatch.Start();
    }

    public void Stop()
    {
        _stopwatch.Stop();

        if (_logOnStop && _stopwatch.ElapsedMilliseconds >= _thresholdMilliseconds)
            Log.DebugOut($"{Name}: {Format(_stopwatch.Elapsed)} in all");
    }

    /// <summary>
    /// Writes the time since the start and since the previous mark, under <paramref name="label"/>.
    /// </summary>
    public void Mark(string label)
    {
        var now = _stopwatch.Elapsed;
        Log.DebugOut($"{Name}: {label} at {Format(now)} (+{Format(now - _lastMark)})");
        _lastMark = now;
    }

    /// <summary>
    /// Writes the time the timer has run, added up over each Start and Stop.
    /// </summary>
    public void MarkAccumulated() => Log.DebugOut($"{Name}: {Format(_stopwatch.Elapsed)} accumulated");

    public void MarkAccumulated(string label) => Log.DebugOut($"{Name}: {label} {Format(_stopwatch.Elapsed)} accumulated");

    private static string Format(TimeSpan span) =>
        span.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
}
