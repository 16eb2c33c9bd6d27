namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines a twirl transition between one visual and another.
/// </summary>
public class TwirlTransition : TimedTransition<TwirlTransition>
{
}
