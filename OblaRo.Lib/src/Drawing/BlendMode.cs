namespace OblaRo.Drawing;

/// <summary>
/// How a drawing's colours are combined with what lies beneath it; Normal paints over it.
/// </summary>
public enum BlendMode
{
    Normal,
    Multiply,
    Screen,
    Overlay,
    Darken,
    Lighten,
    ColorDodge,
    ColorBurn,
    HardLight,
    SoftLight,
    Difference,
    Exclusion
}
