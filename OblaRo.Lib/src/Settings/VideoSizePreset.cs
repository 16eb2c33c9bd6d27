namespace OblaRo.Settings;

/// <summary>
/// Four size presets with fixed numbers; QuarterScreen is the zero default.
/// </summary>
public enum VideoSizePreset
{
    QuarterScreen       = 0,
    SixthScreen         = 1,
    EighthScreen        = 2,
    Invisible           = 3,
}
