using System.Diagnostics.CodeAnalysis;


namespace OblaRo.Graphics.Layout
{
    /// <summary>
    /// Provides a basic layout class implementation
    /// </summary>
    /// <seealso cref="ILayout" />
    public abstract class Layout<TSelf> : Transformable<TSelf>, ILayout
        where TSelf : Layout<TSelf>, new()
    {
        /// <inheritdoc />
        public abstract ILayoutTransform GetTransform(ILayoutTransform parentTransform);
    }
}
