using System;

namespace OblaRo.Settings;

/// <summary>
/// Settings of text that moves on its own, scrolling or counting down: the time its movement
/// takes.
/// </summary>
public class BehavioralTextSettings : Settings<BehavioralTextSettings>
{
    private TimeSpan _duration;

    public BehavioralTextSettings()
    {
        SetDefaults();
    }

    public TimeSpan Duration
    {
        get => _duration;
        set => Notifier.SetProperty(ref _duration, value);
    }

    public TimeSpan GetDuration() => Duration;

    public sealed override void SetDefaults()
    {
        Duration = TimeSpan.FromSeconds(0.3);
    }

    public override void CopyTo(BehavioralTextSettings destination, bool deepCopy = false)
    {
        destination.Duration = Duration;
    }
}
