/*
 * Three-level hierarchy of ViewControls tied to a non-null item. The non-generic level stores the
 * item as object, anchors itself top-left without clipping, and names itself from the item's type
 * and hash code. The typed level casts Item back, and the owner level takes its item and canvas
 * context from an owning item visual.
 */
using OblaRo.Spatial;
using OblaRo.Extensions;
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Windows.Controls;

namespace OblaRo.Controls;

public class ItemViewControl<TItem, TOwner> : ItemViewControl<TItem>, IHasOwner<TOwner>
    where TItem : class where TOwner : class, IItemVisual<TItem>
{
    protected ItemViewControl(TOwner owner) : base(owner.Item, owner.CanvasContext)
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

public class ItemViewControl<TItem> : ItemViewControl, IItemVisual<TItem> where TItem : class
{
    public ItemViewControl(TItem item, ICanvasContext canvasContext) : base(item, canvasContext)
    {
    }

    public TItem Item => (TItem)base.Item;
}

public class ItemViewControl : ViewControl
{
    public ItemViewControl(object item, ICanvasContext canvasContext) : base(canvasContext)
    {
        Guard.IsNotNull(item, nameof(item));

        ClipToBounds = false;

        this.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        this.VerticalAlignment = System.Windows.VerticalAlignment.Top;

        Item = item;

        // Backticks are stripped from generic type names: a List`1 item whose hash code is 42 is
        // named IVC_List1_2A.
        Name = $"IVC_{item.GetType().Name.Replace("`", "")}_{item.GetHashCode():X}";
    }

    public override string ToString()
    {
        return this.ToDiagnostic(Item);
    }

    public object Item { get; }

    public new ICanvasContext CanvasContext => base.CanvasContext;
}
