namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines a pixelated transition between one visual and another.
/// </summary>
public class PixelateTransition : TimedTransition<PixelateTransition>
{
}
