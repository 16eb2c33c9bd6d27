using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics.Transitions
{
    /// <summary>
    /// Provides information about frame transitions
    /// </summary>
    public static class Transitions
    {
        /// <summary>
        /// Gets a transition with no animations
        /// </summary>
        public static ITransition None { get; } = new ImmediateTransition();
    }
}
