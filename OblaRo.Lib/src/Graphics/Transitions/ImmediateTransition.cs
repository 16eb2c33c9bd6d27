using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics.Transitions
{
    /// <summary>
    /// Provides an immediate transition (no animations)
    /// </summary>
    public sealed class ImmediateTransition : Transition<ImmediateTransition>
    {
    }
}
