/*
 * Event argument types that carry one struct value, a read-only array of struct values, one
 * reference item, or a read-only array of items, plus a cancelable variant of the item array. Each
 * has an IsEquivalent(object, Tolerance) method. It returns false unless the other argument is the
 * same type, and otherwise compares payloads in its own way. The static Create helpers build
 * instances without spelling out the type arguments.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo;

public class ValuesEventArgs<T> : EventArgs where T : struct
{
    public IReadOnlyArray<T> Values { get; }

    public ValuesEventArgs(IReadOnlyArray<T> values) => Values = values;

    public bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is not ValuesEventArgs<T> that)
        {
            return false;
        }

        // The same array instance matches at once; otherwise the arrays are compared element by
        // element with SequenceEqual, without applying the tolerance.
        return ReferenceEquals(Values, that.Values) || Values.SequenceEqual(that.Values);
    }

    public static ValuesEventArgs<T> Create(IReadOnlyArray<T> items) => new ValuesEventArgs<T>(items);
    public static ValuesEventArgs<T> Create(T item) => new ValuesEventArgs<T>(item.AsReadOnlyArrayOf());
}

public class ValueEventArgs<T> : EventArgs where T : struct
{
    public T Value { get; }

    public ValueEventArgs(T value) => Value = value;

    public bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is not ValueEventArgs<T> that)
        {
            return false;
        }

        // If the value type supports a tolerance-aware comparison, that comparison gives the
        // answer; otherwise the code falls back to ordinary Equals.
        if (Value.TryCheckEquivalence(that.Value, tolerance, out var isEquivalent))
        {
            return isEquivalent;
        }
        return Value.Equals(that.Value);
    }

    public static ValueEventArgs<T> Create(T item) => new ValueEventArgs<T>(item);
}

public class ItemEventArgs<TItem> : ItemEventArgs where TItem : class
{
    /// <summary>
    /// Casts the object stored by the base class; it holds a TItem because the only constructor
    /// takes one.
    /// </summary>
    public new TItem Item => (TItem)base.Item;
    public ItemEventArgs(TItem item) : base(item) { }
}

public class ItemEventArgs : EventArgs
{
    public object Item { get; }

    public ItemEventArgs(object item) => Item = item;

    public bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is not ItemEventArgs that)
        {
            return false;
        }

        // A null Item skips the tolerance check; Equals(object, object) then treats two nulls as
        // equal and null against non-null as different.
        if (Item != null && Item.TryCheckEquivalence(that.Item, tolerance, out var itemEquivalent))
        {
            return itemEquivalent;
        }

        return Equals(Item, that.Item);
    }

    public static ItemEventArgs<T> Create<T>(T item) where T : class => new ItemEventArgs<T>(item);
}

public class ItemsEventArgs : ItemsEventArgs<object>
{
    public ItemsEventArgs(IReadOnlyArray items) : base(items.ToReadOnly<object>()) { }

    public static new ItemsEventArgs<T> Create<T>(IReadOnlyArray<T> items) => new ItemsEventArgs<T>(items);
}

public class ItemsEventArgs<TItem> : EventArgs
{
    public IReadOnlyArray<TItem> Items { get; }

    public ItemsEventArgs(TItem item) : this(item.AsReadOnlyArrayOf()) { }

    public ItemsEventArgs(IReadOnlyArray<TItem> items) => Items = items;

    public bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is not ItemsEventArgs<TItem> that)
        {
            return false;
        }

        // When the elements offer no tolerance-aware comparison, only the very same array instance
        // counts as equivalent, so two separate arrays with equal contents give false.
        if (Items.TryCheckSequenceEquivalence<TItem>(that.Items, tolerance, out var isEquivalent))
        {
            return isEquivalent;
        }
        return ReferenceEquals(Items, that.Items);
    }
}

public class CancelableItemsEventArgs<TItem> : ItemsEventArgs<TItem> {
    public bool IsCanceled { get; set; }

    public CancelableItemsEventArgs(TItem item): base(item) { }

    public CancelableItemsEventArgs(IReadOnlyArray<TItem> items): base(items)
    {
        
    }
}
