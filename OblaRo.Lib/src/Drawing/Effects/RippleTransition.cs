namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines a ripple transition between one visual and another.
/// </summary>
public class RippleTransition : TimedTransition<RippleTransition>
{
}
