using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics.Layout
{
    /// <summary>
    /// Provides information about the size of the container area and how it is used
    /// </summary>
    /// <seealso cref="OblaRo.Graphics.Layout.ILayout" />
    public sealed class BasicLayout : Layout<BasicLayout>
    {
        /// <inheritdoc />
        public override ILayoutTransform GetTransform(ILayoutTransform parentTransform)
            => new LayoutTransform(parentTransform?.LayoutSize ?? default);
    }
}
