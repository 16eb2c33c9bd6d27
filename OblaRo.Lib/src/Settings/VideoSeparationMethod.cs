namespace OblaRo.Settings;

/// <summary>
/// Three separation choices; None, at zero, is the default value.
/// </summary>
public enum VideoSeparationMethod
{
    None                = 0,
    ByAutoAdvanceGroup  = 1,
    ByRecord            = 2,
}
