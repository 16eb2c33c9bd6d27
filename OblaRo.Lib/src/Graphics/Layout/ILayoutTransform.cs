/*
 * A transform that also carries the size of its layout.
 */
using OblaRo.Spatial;

namespace OblaRo.Graphics.Layout
{
    public interface ILayoutTransform : ITransform
    {
        Size LayoutSize { get; }
    }
}
