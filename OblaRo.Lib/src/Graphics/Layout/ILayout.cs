/*
 * A layout that derives its own transform from its parent's transform.
 */
using OblaRo.Data;

namespace OblaRo.Graphics.Layout
{
    public interface ILayout : ITransformable
    {
        ILayoutTransform GetTransform(ILayoutTransform parentTransform);
    }
}
