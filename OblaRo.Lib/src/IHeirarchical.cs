/*
 * Contract reporting whether an item has a parent and whether it has children.
 */
namespace OblaRo
{
    public interface IHeirarchical
    {
        bool HasParent { get; }
        bool HasChildren { get; }
    }
}
