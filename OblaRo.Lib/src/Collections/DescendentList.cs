/*
 * Keeps a flattened list of all descendents: the direct children plus each child's own descendents
 * or children. The list is rebuilt whenever the child list changes or any child reports that its
 * subtree changed. OnEndChanging adds a notifier suspension, rewires child event handlers and
 * rebuilds. OnCollectionChanged removes that suspension, so the two hooks work as a pair. The base
 * hooks are sealed, so subclasses extend through the Override methods. The Descendents setter
 * ignores equal sequences and otherwise raises DescendentsChanged with the computed difference,
 * then a property change.
 */
using System;
using System.Linq;

namespace OblaRo.Collections
{
    public class DescendentList<TOwner, TChild, TDescendent> : ChildList<TOwner, TChild>
        where TOwner : class, IParent
        where TChild : class, TDescendent
        where TDescendent : class, IChild
    {
        public event EventHandler<ItemsChangeEventArgs<TDescendent>> DescendentsChanged;

        /// <summary>
        /// Starts empty rather than null, because the setter compares the new sequence against this
        /// value.
        /// </summary>
        private IReadOnlyArray<TDescendent> _descendents = ReadOnlyArray<TDescendent>.Empty;

        public DescendentList(TOwner owner) : base(owner)
        { }

        public DescendentList(TOwner owner, Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory) : base(owner, indexFactory)
        { }

        protected DescendentList()
        { }

        protected DescendentList(Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory) : base(indexFactory)
        { }

        protected virtual void RebuildDescendents(IReadOnlyArray<TChild> children)
        {
            // One slot for the children themselves plus one per child; with 3 children, arrays[0]
            // holds the children and arrays[1] to arrays[3] hold each child's subtree.
            var arrays = new IReadOnlyArray<TDescendent>[children.Count + 1];

            arrays[0] = children;

            int i = 0;
            foreach (var child in children)
            {
                // Incremented before any check, so slot i always belongs to the child at position
                // i - 1.
                i++;
                if (!child.HasChildren)
                {
                    // this case is mainly because of "Media" which will throw NotSupportedException when
                    // trying to access Children and CollectionMode is lazy.
                    arrays[i] = ReadOnlyArray<TDescendent>.Empty;
                    continue;
                }

                // An ancestor's Descendents already spans its whole subtree, so it is preferred
                // over a plain parent's direct Children.
                if (child is IAncestor<TDescendent> ancestor)
                {
                    arrays[i] = ancestor.Descendents;
                    continue;
                }

                if (child is IParent<TDescendent> parent)
                {
                    arrays[i] = parent.Children;
                    continue;
                }
            }

            // Assigning through the setter is what raises change events, and only when the
            // contents actually differ.
            Descendents = new CompositeReadOnlyArray<TDescendent>(arrays);
        }

        protected virtual void OnBeginChangingOverride(ICollectionBuilder<TChild> items)
        { }

        protected virtual void OnEndChangingOverride(ICollectionChanges<TChild> changes)
        { }

        protected virtual void OnCollectionChangedOverride(ICollectionChanges<TChild> changes)
        { }

        /// <summary>
        /// Only forwards to the override hook; kept sealed so subclasses cannot skip the pairing
        /// logic below.
        /// </summary>
        protected sealed override void OnBeginChanging(ICollectionBuilder<TChild> items)
        {
            OnBeginChangingOverride(items);
        }

        protected sealed override void OnEndChanging(ICollectionChanges<TChild> changes)
        {
            // Removed again only in OnCollectionChanged, so it brackets the handler rewiring and
            // the rebuild.
            Notifier.AddSuspension();
            base.OnEndChanging(changes);
            foreach (var item in changes.Added)
            {
                // Ancestors are watched through DescendentsChanged so that deeper changes also
                // trigger a rebuild; plain parents can only report their direct children.
                if (item is IAncestor ancestor)
                {
                    ancestor.DescendentsChanged += HandleItemDescendentsChanged;
                }
                else if (item is IParent parent)
                {
                    parent.ChildrenChanged += HandleItemDescendentsChanged;
                }
            }

            // Removed items are unsubscribed so they no longer trigger rebuilds of this list.
            foreach (var item in changes.Removed)
            {
                if (item is IAncestor ancestor)
                {
                    ancestor.DescendentsChanged -= HandleItemDescendentsChanged;
                }
                else if (item is IParent parent)
                {
                    parent.ChildrenChanged -= HandleItemDescendentsChanged;
                }
            }

            // Ignore the changes, because we don't have any information
            // about what was added/removed, if we did then we wouldn't
            // need to rebuild the whole collection anyway.
            RebuildDescendents(ReadOnly);

            OnEndChangingOverride(changes);
        }

        protected sealed override void OnCollectionChanged(ICollectionChanges<TChild> changes)
        {
            // The suspension is lifted first, then the subclass hook runs, and only then does the
            // base raise the collection change.
            Notifier.RemoveSuspension();
            OnCollectionChangedOverride(changes);
            base.OnCollectionChanged(changes);
        }

        protected virtual void OnDescendentsChanged(ICollectionChanges<TDescendent> changes)
        { }

        public IReadOnlyArray<TDescendent> Descendents
        {
            get { return _descendents; }
            private set
            {
                var currentValue = _descendents;
                // Element-wise comparison: a rebuild that yields the same items in the same order
                // raises nothing.
                if (value.SequenceEqual(currentValue))
                {
                    return;
                }

                if (!Notifier.SetPropertyNotNull(ref _descendents, value, out _))
                {
                    return;
                }

                // currentValue was captured before assignment, so the difference is computed
                // between the new contents and the old ones.
                var changes = CollectionChanges.CreateFromDifference(value, currentValue);

                OnDescendentsChanged(changes);

                Notifier.RaiseEvent(DescendentsChanged, ItemsChangeEventArgs.Create(changes));
                OnPropertyChanged(nameof(Descendents));
            }
        }

        /// <summary>
        /// The event arguments are ignored; any child subtree change rebuilds everything from the
        /// current children.
        /// </summary>
        private void HandleItemDescendentsChanged(object sender, ItemsChangeEventArgs e)
        {
            RebuildDescendents(ReadOnly);
        }
    }
}
