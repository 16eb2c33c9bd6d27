namespace OblaRo.Settings;

/// <summary>
/// Six position presets with fixed numeric values, TopLeft being zero.
/// </summary>
public enum VideoPositionPreset
{
    TopLeft      = 0,
    TopRight     = 1,
    MiddleLeft   = 2,
    MiddleRight  = 3,
    BottomRight  = 4,
    BottomLeft   = 5,
}
