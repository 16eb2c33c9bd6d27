/*
 * Canvas visuals that wrap a non-null item and give it a diagnostic name, with generic variants
 * for a typed item and for a child visual owned by another item visual.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Windows.Controls {
    public class ItemVisual : CanvasVisual {
        public object Item { get; }
        public string Name { get; set; }

        public ItemVisual(object item, ICanvasContext canvasContext)
            : base(canvasContext) {
            Guard.IsNotNull(item, nameof(item));
            Item = item;
            // Built from the type name with backticks removed and the hash in uppercase hex. For
            // example, a List`1 whose hash is 255 gives "IP_List1_FF".
            Name = string.Format(
                "IP_{0}_{1:X}", item.GetType()
                .Name.Replace("`", ""), item.GetHashCode());
        }

        public override string ToString() =>
            this.ToDiagnostic(Item);
    }

    public class ItemVisual<TItem>
        : ItemVisual, IItemVisual<TItem>
        where TItem : class {
        public new TItem Item => (TItem)base.Item;

        public ItemVisual(TItem item, ICanvasContext canvasContext)
            : base(item, canvasContext) { }
    }

    public class ItemVisual<TItem, TOwner>
        : ItemVisual<TItem>, IHasOwner<TOwner>
        where TItem : class
        where TOwner : ItemVisual<TItem> {

        public TOwner Owner { get; }

        object IHasOwner.Owner => Owner;

        protected ItemVisual(TOwner owner)
            : base(owner.Item, owner.CanvasContext) {
            Guard.IsNotNull(owner, nameof(owner));
            Owner = owner;
        }

        public override string ToString() =>
            this.ToDiagnostic(Item, Owner);
    }
}
