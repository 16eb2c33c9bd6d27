/*
 * Wraps a set of collection changes for change events. The non-generic class exposes the changes
 * untyped, and the generic class exposes typed Added, Removed and IndexChanged views. The two are
 * separate classes, not base and derived, while the selection variant derives from the generic
 * one.
 */
using OblaRo.Collections;
using System;
using System.Linq;

namespace OblaRo
{
    public class ItemsSelectionChangeEventArgs<TItem> : ItemsChangeEventArgs<TItem>
    {
        public ItemsSelectionChangeEventArgs(ICollectionChanges changes)
            : base(changes)
        {
        }
    }

    public class ItemsChangeEventArgs : EventArgs
    {
        public ItemsChangeEventArgs(ICollectionChanges changes)
        {
            Changes = changes;
        }

        public static ItemsChangeEventArgs<T> Create<T>(ICollectionChanges<T> changes)
        {
            return new ItemsChangeEventArgs<T>(changes);
        }

        public static ItemsChangeEventArgs Create(ICollectionChanges changes)
        {
            return new ItemsChangeEventArgs(changes);
        }

        /// <summary>
        /// True only when nothing was added or removed but at least one index moved. For example, 0
        /// added, 0 removed and 2 moved gives true, while 1 added and 2 moved gives false.
        /// </summary>
        public bool HasIndexChangesOnly => Added.Count == 0 && Removed.Count == 0 && IndexChanged.Count > 0;

        public ICollectionChanges Changes { get; }

        public IReadOnlyArray Added => Changes.Added;

        public IReadOnlyArray Removed => Changes.Removed;

        public IReadOnlyArray IndexChanged => Changes.IndexChanged;
    }


    public class ItemsChangeEventArgs<TItem> : EventArgs
    {
        public ItemsChangeEventArgs(ICollectionChanges changes)
        {
            // Typed changes are used as they are, with no copy.
            if (changes is ICollectionChanges<TItem> typedChanges)
            {
                Changes = typedChanges;
                return;
            }
            // Each item is cast to TItem, so an item of another type makes the cast throw
            // InvalidCastException. ToArray runs the conversion once instead of on every
            // enumeration.
            var converted = changes.Select(i => new ItemChange<TItem>((TItem)i.Item, i.Change, i.PreviousIndex, i.CurrentIndex));
            Changes = new CollectionChanges<TItem>(converted.ToArray());
        }

        public bool HasIndexChangesOnly => Added.Count == 0 && Removed.Count == 0 && IndexChanged.Count > 0;

        public ICollectionChanges<TItem> Changes { get; }

        public IReadOnlyArray<TItem> Added => Changes.Added;

        public IReadOnlyArray<TItem> Removed => Changes.Removed;

        public IReadOnlyArray<TItem> IndexChanged => Changes.IndexChanged;
    }
}
