namespace OblaRo.Drawing.Effects;

/// <summary>
/// Defines a transition that immediately flips from one visual to another (i.e., no transition at all).
/// </summary>
public class ImmediateTransition : Transition
{
    /// <inheritdoc />
    public override Effect CloneEmpty() => new ImmediateTransition();
}
