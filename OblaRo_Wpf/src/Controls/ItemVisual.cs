/*
 * Applies the item-binding pattern of the view controls to CanvasVisual. The base stores a
 * non-null item and builds a settable Name, the typed level casts Item back, and the owner level
 * reuses its owner's item and canvas context.
 */
using System.Windows.Threading;
using OblaRo.Spatial;
using OblaRo.Extensions;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Windows.Controls;

namespace OblaRo.Controls;

public class ItemVisual<TItem, TOwner> : ItemVisual<TItem>, IHasOwner<TOwner> where TItem : class where TOwner : ItemVisual<TItem>
{
    protected ItemVisual(TOwner owner) : base(owner.Item, owner.CanvasContext)
    {
        Guard.IsNotNull(owner, nameof(owner));

        Owner = owner;
    }

    public override string ToString()
    {
        return this.ToDiagnostic(Item, Owner);
    }

    public TOwner Owner { get; }

    object IHasOwner.Owner => Owner;
}

public class ItemVisual<TItem> : ItemVisual, IItemVisual<TItem> where TItem : class
{
    public ItemVisual(TItem item, ICanvasContext canvasContext) : base(item, canvasContext)
    {
    }

    public TItem Item => (TItem)base.Item;
}

public class ItemVisual : CanvasVisual
{
    public ItemVisual(object item, ICanvasContext canvasContext) : base(canvasContext)
    {
        Guard.IsNotNull(item, nameof(item));

        Item = item;

        // The name is the prefix IP_, then the type name without backticks, then the hash code in
        // hex; for example, a Dictionary`2 whose hash is 31 gives IP_Dictionary2_1F.
        Name = $"IP_{item.GetType().Name.Replace("`", "")}_{item.GetHashCode():X}";
    }

    public override string ToString()
    {
        return this.ToDiagnostic(Item);
    }

    public object Item { get; }

    public string Name { get; set; }
}
