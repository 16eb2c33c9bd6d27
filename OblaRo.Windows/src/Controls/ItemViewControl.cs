using System;
using System.Windows;

using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Windows.Controls
{
	public class ItemViewControl<TItem, TOwner> : ItemViewControl<TItem>, IHasOwner<TOwner> where TItem : class where TOwner: class, IItemVisual<TItem> {
		protected ItemViewControl(TOwner owner) : base(owner.Item, owner.CanvasContext) {
			Guard.IsNotNull(owner, nameof(owner));
			Owner = owner;
		}

		public TOwner Owner { get; }

		object IHasOwner.Owner => Owner;

		/// <inheritdoc/>
		public override string ToString() {
			return this.ToDiagnostic(Item, Owner);
		}
	}

	/// <summary>
	/// Defines a base <see cref="ViewControl"/> that is associated with an item.
	/// </summary>
	public class ItemViewControl<TItem>: ItemViewControl, IItemVisual<TItem> where TItem : class {
		/// <summary>
		/// Initializes a new instance of the <see cref="ItemViewControl{TItem}"/> class.
		/// </summary>
		/// <param name="item">The item to render.</param>
		/// <param name="canvasContext">The associated canvas context.</param>
		public ItemViewControl(TItem item, ICanvasContext canvasContext) : base(item, canvasContext) {
		}

		/// <summary>
		/// This cast always succeeds because the only constructor accepts a TItem.
		/// </summary>
		public new TItem Item => (TItem)base.Item;
	}

	/// <summary>
	/// Defines a base <see cref="ViewControl"/> that is associated with an item.
	/// </summary>
	public class ItemViewControl : ViewControl {
		/// <summary>
		/// Initializes a new instance of the <see cref="ItemViewControl"/> class.
		/// </summary>
		/// <param name="item">The item to render.</param>
		/// <param name="canvasContext">The associated canvas context.</param>
		public ItemViewControl(object item, ICanvasContext canvasContext) : base(canvasContext) {
			Guard.IsNotNull(item, nameof(item));

			ClipToBounds = false;
			HorizontalAlignment = HorizontalAlignment.Left;
			VerticalAlignment = VerticalAlignment.Top;
			Item = item;
			// The backtick is removed from generic type names because an element name must be a
			// valid identifier. For example, an item of type List`1 with hash code 255 gets the
			// name IVC_List1_FF.
			Name = $"IVC_{item.GetType().Name.Replace("`","")}_{item.GetHashCode():X}";
		}

		public object Item {
			get;
		}

		/// <inheritdoc/>
		public override string ToString() {
			return this.ToDiagnostic(Item);
		}
	}
}
