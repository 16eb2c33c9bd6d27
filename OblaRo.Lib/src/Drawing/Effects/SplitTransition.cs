namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines a split transition between one visual and another.
/// </summary>
public class SplitTransition : TimedTransition<SplitTransition>
{
}
