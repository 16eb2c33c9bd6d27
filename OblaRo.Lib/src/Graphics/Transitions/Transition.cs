using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics.Transitions
{
    /// <summary>
    /// Provides a basic transition class implementation
    /// </summary>
    public abstract class Transition<TSelf> : Transformable<TSelf>, ITransition
        where TSelf : Transition<TSelf>, new()
    {
    }
}
