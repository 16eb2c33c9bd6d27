namespace OblaRo.Drawing;

/// <summary>
/// A brush that paints a single solid colour.
/// </summary>
public class SolidColorBrush : ColorBrush<SolidColorBrush>
{
    public SolidColorBrush() { }

    public SolidColorBrush(Color blendColor) : base(blendColor) { }

    /// <summary>
    /// Takes the colour as hexadecimal text (aarrggbb, rrggbb, argb or rgb, with or without '#').
    /// </summary>
    public SolidColorBrush(string hexAaRrGgBb) : base(new Color(hexAaRrGgBb)) { }
}
