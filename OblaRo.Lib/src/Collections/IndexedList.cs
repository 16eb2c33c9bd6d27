/*
 * Keeps a list whose contents are published as a replaceable ReadOnly snapshot, with a lazily
 * built ListIndex for lookups and an optional sort order. Every mutating method follows one path:
 * take the lock on SyncRoot, create a builder from the list, apply the edit to the builder, and
 * call OnChanging. OnChanging sorts, updates or clears the index, swaps ReadOnly and raises
 * OnEndChanging. Once the lock is released, OnChanged reports the same changes through
 * OnCollectionChanged. Reads such as Count, the indexer getter and enumeration use the current
 * snapshot without locking. CollectionChanges sorts a change list into added, removed and
 * re-indexed items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OblaRo.Extensions;
using OblaRo.Utils;

namespace OblaRo.Collections {
    /// <summary>
    /// A list that routes all edits through a builder and swaps in a new snapshot, so readers see
    /// either the state before an edit or the state after it.
    /// </summary>
    public class IndexedList<T> : ListIndex<T>.IndexedListBase, IIndexedList<T> {
        public IndexedList() : this(EqualityComparer<T>.Default) { }

        public IndexedList(Func<IndexedList<T>, ListIndex<T>> indexFactory) : this(EqualityComparer<T>.Default, indexFactory) { }

        /// <summary>
        /// Without an index factory, the default index is a plain ListIndex built over this list.
        /// </summary>
        public IndexedList(IEqualityComparer<T> itemEqualityComparer)
            : this(itemEqualityComparer, l => new ListIndex<T>(l)) { }

        public IndexedList(IEqualityComparer<T> itemEqualityComparer,
                           Func<IndexedList<T>, ListIndex<T>> indexFactory) {
            // The index is wrapped in Lazy, so the factory runs on the first read of Index rather
            // than here. The factory receives this list.
            _index = new Lazy<ListIndex<T>>(() => indexFactory(this));
            _readOnly = ReadOnlyArray<T>.Empty;
            // A null comparer falls back to the default comparer, so ItemEqualityComparer is never
            // null.
            ItemEqualityComparer = itemEqualityComparer ?? EqualityComparer<T>.Default;
        }

        #region IList / IList<T>
        /// <summary>
        /// SyncRoot is the lock every mutating method takes, so external code locking on it is
        /// serialized with edits.
        /// </summary>
        public object SyncRoot => SyncLock;

        /// <summary>
        /// Count reads the current snapshot without the lock. A value read here can be stale by the
        /// time a later lock is taken, which is why the mutators re-read Count inside the lock.
        /// </summary>
        public int Count => ReadOnly.Count;

        public bool IsSynchronized => false;

        public bool IsEmpty => Count == 0;

        public bool IsReadOnly => false;

        public bool IsFixedSize => false;

        public IEqualityComparer<T> ItemEqualityComparer { get; }

        /// <summary>
        /// Assigning a non-null comparison sorts the list immediately. OnChanging also re-sorts it
        /// after later edits that add or move items.
        /// </summary>
        public Comparison<T> Sorter {
            get => _sorter;
            set {
                // SetProperty returns false when the value is unchanged, and the setter then
                // returns without sorting or raising notifications.
                if (!Notifier.SetProperty(ref _sorter, value, out var old)) return;
                // Setting null only drops the sorter. The items keep their current order.
                if (value != null) {
                    // _sorter is already set here, so Sort's guard sees IsSorted with the same
                    // comparison and lets the sort run.
                    Sort(value);
                }
                OnPropertyChanged(nameof(IsSorted));
                OnPropertyChanged(nameof(Sorter));
            }
        }

        object System.Collections.IList.this[int index] {
            get => this[index];
            // A value that is not a T, including null, is ignored silently rather than throwing.
            set { if (value is T item) this[index] = item; }
        }

        public T this[int index] {
            get {
                var readOnly = ReadOnly;
                // IsBetween is given the inclusive range 0 to Count - 1. For example, with 3
                // items, index 3 throws.
                return index.IsBetween(0, readOnly.Count - 1) ? readOnly[index] : throw new IndexOutOfRangeException();
            }
            set {
                // The bounds and CanSetItem are checked once on the snapshot without the lock.
                // This cheap exit avoids taking the lock when nothing would change.
                var readOnlyBefore = ReadOnly;

                if (!index.IsBetween(0, readOnlyBefore.Count - 1)) {
                    throw new IndexOutOfRangeException();
                }

                var item = readOnlyBefore[index];

                // Writing an item equal to the current one, by ItemEqualityComparer, is a no-op
                // and raises no events.
                if (ItemEqualityComparer.Equals(item, value)) {
                    return;
                }

                if (!CanSetItem(value, index)) {
                    return;
                }

                ReadOnlyArrayBuilder<T> builder;

                using (TimedLocker.Lock(SyncRoot)) {
                    // The bounds are checked again under the lock because another thread may have
                    // shrunk the list since the snapshot was read. For example, index 2 was valid
                    // with 3 items, but after a concurrent removal it throws.
                    if (!index.IsBetween(0, Count - 1)) {
                        throw new IndexOutOfRangeException();
                    }

                    builder = CreateBuilder();

                    // CanSetItem is checked again under the lock for the same reason, since the
                    // index it consults may have changed.
                    if (!CanSetItem(value, index)) {
                        return;
                    }

                    builder[index] = value;

                    OnChanging(builder); //also updates index
                }

                // OnChanged runs after the lock is released, so OnCollectionChanged handlers run
                // without holding SyncRoot.
                OnChanged(builder);
            }
        }
        #endregion

        #region Protected
        /// <summary>
        /// Item matching, and the set and insert checks below, delegate to the index. Subclasses
        /// can override the set and insert checks, and the nested builder calls them back through
        /// these members.
        /// </summary>
        protected bool ItemsMatch(T x, T y) => Index.ItemsMatch(x, y);

        protected virtual bool CanSetItem(T item, int index) => Index.CanSetAt(index, item);

        protected virtual bool CanInsertItem(T item, int index) => Index.CanInsertAt(index, item);

        protected virtual IReadOnlyArray<T> GetInsertableItems(IReadOnlyArray<T> items, int index,
                                                               IReadOnlyList<T> allItems) =>
            Index.GetInsertableItems(items, index, allItems);
        #endregion

        #region Overrides
        protected override IEnumerable<NotifySuspensionScope> PropagateSuspension() {
            // When T implements INotify, a suspension scope is also opened on every item in the
            // current snapshot, so suspending the list suspends its items as well.
            return typeof(INotify).IsAssignableFrom(typeof(T))
                ? base.PropagateSuspension().Concat(ReadOnly.OfType<INotify>().Select(v => v.BeginNotifySuspensionScope(true)))
                : base.PropagateSuspension();
        }
        #endregion

        #region Collection Events
        protected virtual void OnBeginChanging(ICollectionBuilder<T> items) { }

        protected virtual void OnEndChanging(ICollectionChanges<T> items) { }

        protected virtual void OnCollectionChanged(ICollectionChanges<T> changes) { }

        /// <summary>
        /// Runs under the lock. It raises OnBeginChanging with the builder, sorts the builder,
        /// updates the index, publishes the new snapshot and raises OnEndChanging, in that order.
        /// </summary>
        private void OnChanging(ReadOnlyArrayBuilder<T> builder, bool suppressSort = false, bool didRemoveAll = false) {
            OnBeginChanging(builder);

            var sorter = Sorter;

            // All returns true on an empty change list, so an edit with no changes counts as
            // removals-only.
            var hasOnlyRemovals = builder.Changes.All(c => c.Change == ItemChange.ItemChangeType.Remove);

            // Sorting is skipped when the caller asks, when nothing changed, or when the edit only
            // removed items, since removing items cannot break an existing order.
            suppressSort = (suppressSort || builder.Changes.Count == 0) | hasOnlyRemovals;

            if (sorter != null && !suppressSort) {
                builder.Sort(sorter);
            }

            // After a full removal the index is cleared rather than updated one change at a time.
            if (didRemoveAll) {
                ClearIndex();
            } else {
                // The index is updated from the builder's changes before ReadOnly is swapped, so
                // the index and the new snapshot are in step when the lock is released.
                UpdateIndex(builder.Changes);
            }

            ReadOnly = builder.ToReadOnly(out var result);

            OnEndChanging(result);
        }

        private void OnChanged(ReadOnlyArrayBuilder<T> builder) {
            // ToReadOnly is called again here only to read the change set for OnCollectionChanged.
            builder.ToReadOnly(out var result);
            OnCollectionChanged(result);
        }

        private ReadOnlyArrayBuilder<T> CreateBuilder() => new ReadOnlyArrayBuilderInternal<T>(this);
        #endregion

        #region IList Add Methods
        /// <summary>
        /// When T is not itself enumerable, an IEnumerable&lt;T&gt; argument is added as a range,
        /// and the result is the new Count minus one. A T is added singly and its last index is
        /// returned. Any other value, including null, adds default(T). A rejected add returns -1.
        /// </summary>
        int System.Collections.IList.Add(object item) {
            if (!typeof(System.Collections.IEnumerable).IsAssignableFrom(typeof(T)) &&
                item is IEnumerable<T> items) {
                return AddRange(items.ToReadOnly(), out var count) ? count - 1 : -1;
            }

            if (item is T value) {
                return AddRange(ReadOnlyArray.Create(value), out _) ? LastIndexOf(value) : -1;
            }

            return AddRange(ReadOnlyArray.Create(default(T)), out _) ? LastIndexOf(default(T)) : -1;
        }

        public void Add(T item) => TryAdd(item);

        public bool TryAdd(T item) => AddRange(ReadOnlyArray.Create(item));

        public bool AddRange(IReadOnlyArray<T> items) => AddRange(items, out _);

        bool IIndexedList.AddRange(IReadOnlyArray items) => AddRange(items.ToReadOnly<T>());

        /// <summary>
        /// Appends at the current Count inside the lock. The count output is the Count after the
        /// call, even when nothing was added.
        /// </summary>
        public bool AddRange(IReadOnlyArray<T> items, out int count) {
            items.IsNotNull(nameof(items));

            // An empty range returns false without taking the lock. count still reports the
            // current size.
            if (items.Count == 0) {
                count = Count;
                return false;
            }

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                // The builder returns false when none of the items may be inserted, for example
                // when the hooks reject them. In that case the list, its events and the index are
                // left untouched.
                if (!builder.InsertRange(Count, items)) {
                    count = Count;
                    return false;
                }

                OnChanging(builder);
                // OnChanging has already swapped ReadOnly, so Count here is the new size.
                count = Count;
            }

            OnChanged(builder);

            return true;
        }
        #endregion

        #region IList Insert Methods
        void System.Collections.IList.Insert(int index, object value) {
            if (value is T item) {
                Insert(index, item);
                return;
            }

            Insert(index, default);
        }

        public void Insert(int index, T item) => TryInsert(index, item);

        public bool TryInsert(int index, T item) => InsertRange(index, ReadOnlyArray.Create(item));

        bool IIndexedList.InsertRange(int index, IReadOnlyArray items) => InsertRange(index, items.ToReadOnly<T>());

        /// <summary>
        /// The index is not range-checked here. Validation is left to builder.InsertRange, whose
        /// false result makes this method return false.
        /// </summary>
        public bool InsertRange(int index, IReadOnlyArray<T> items) {
            items.IsNotNull(nameof(items));

            if (items.Count == 0) {
                return false;
            }

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                if (!builder.InsertRange(index, items)) {
                    return false;
                }

                OnChanging(builder);
            }

            OnChanged(builder);
            return true;
        }
        #endregion

        #region IList Set Methods
        bool IIndexedList.SetItems(IReadOnlyArray items, CancellationToken token) => SetItems(items.ToReadOnly<T>(), token);

        public bool SetItems(T item, CancellationToken token = default) => SetItems(ReadOnlyArray.Create(item), token);

        /// <summary>
        /// Replaces the whole content in one edit. An empty items array clears the list.
        /// </summary>
        public bool SetItems(IReadOnlyArray<T> items, CancellationToken token = default) {
            items.IsNotNull(nameof(items));

            // Cancellation is checked before the lock and again after the builder edit. A
            // cancellation inside the lock throws before OnChanging runs, so ReadOnly and the
            // index stay as they were.
            token.ThrowIfCancellationRequested();

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                var result = builder.ReplaceRange(0, Count, items);

                if (!result) {
                    return false;
                }

                token.ThrowIfCancellationRequested();

                // Clearing everything takes the ClearIndex path in OnChanging instead of updating
                // the index item by item.
                var didRemoveAll = items.Count == 0;

                OnChanging(builder, didRemoveAll: didRemoveAll);
            }

            OnChanged(builder);
            return true;
        }
        #endregion

        #region IList Shift Methods
        /// <summary>
        /// Returns false when the list already has a different Sorter, so an ad hoc sort cannot
        /// override a standing order. It also returns false when the builder reports no reordering.
        /// </summary>
        public bool Sort(Comparison<T> sorter) {
            if (IsSorted && sorter != Sorter) return false;

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                if (!builder.Sort(sorter)) {
                    return false;
                }

                // The builder is already sorted with this comparison, so OnChanging is told not to
                // sort it again.
                OnChanging(builder, suppressSort: true);
            }

            OnChanged(builder);
            return true;
        }

        IReadOnlyArray<object> IIndexedList.ShiftItems(IReadOnlyArray<int> indices, int shiftBy) =>
            ShiftItems(indices, shiftBy).Cast<object>().ToReadOnly();

        /// <summary>
        /// Moving items is refused on a sorted list, since the next sort would undo the move. The
        /// result holds the item of each change the builder recorded, or is empty when nothing
        /// moved.
        /// </summary>
        public IReadOnlyArray<T> ShiftItems(IReadOnlyArray<int> indices, int shiftBy) {
            if (shiftBy == 0 || IsSorted) {
                return ReadOnlyArray<T>.Empty;
            }

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                // shiftBy and IsSorted are checked again under the lock because Sorter may have
                // been set since the unlocked check.
                if (shiftBy == 0 || IsSorted || !builder.ShiftItems(indices, shiftBy)) {
                    return ReadOnlyArray<T>.Empty;
                }

                OnChanging(builder);
            }

            OnChanged(builder);
            return builder.Changes.Select(c => c.Item).ToReadOnly();
        }
        #endregion

        #region IList Replace Methods

        /// <summary>
        /// Only the first match, found through the index's IndexOf, is replaced. It is replaced as
        /// a one-item ReplaceRange, so the usual hooks and sorting apply.
        /// </summary>
        public bool ReplaceFirst(T item, T replaceWith) {
            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                var index = IndexOf(item);

                if (index == -1) {
                    return false;
                }

                if (!builder.ReplaceRange(index, 1, ReadOnlyArray.Create(replaceWith))) {
                    return false;
                }

                OnChanging(builder);
            }

            OnChanged(builder);
            return true;
        }

        public bool ReplaceRange(int index, int removeCount, IReadOnlyArray<T> insert) {
            insert.IsNotNull(nameof(insert));

            // Removing nothing and inserting nothing is a no-op that returns false without
            // locking.
            if (removeCount == 0 && insert.Count == 0) {
                return false;
            }

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                if (!builder.ReplaceRange(index, removeCount, insert)) {
                    return false;
                }

                OnChanging(builder);
            }

            OnChanged(builder);

            return true;
        }

        /// <summary>
        /// Overwrites items in place starting at index. With removeItemsAfterRange, every item
        /// after the overwritten span is also dropped, so the list ends with the new items.
        /// </summary>
        public bool ReplaceRange(int index, IReadOnlyArray<T> items,
                                                       bool removeItemsAfterRange = false) {
            items.IsNotNull(nameof(items));

            if (items.Count == 0 && !removeItemsAfterRange) {
                return false;
            }

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                // OverwriteRange returns the position after the last written item. If it equals
                // index, nothing was written.
                var lastIndex = builder.OverwriteRange(index, items);

                if (lastIndex == index && !removeItemsAfterRange) {
                    return false;
                }

                // Count is still the old size here, because ReadOnly is only swapped in
                // OnChanging. For example, with Count 6 and a lastIndex of 3, RemoveRange(3, 3)
                // drops the last three items.
                if (removeItemsAfterRange && lastIndex < Count) {
                    builder.RemoveRange(lastIndex, Count - lastIndex);
                }

                OnChanging(builder);
            }

            OnChanged(builder);

            return true;
        }
        #endregion

        #region IList Remove Methods
        /// <summary>
        /// Clearing removes from index 0, so it takes the didRemoveAll path and clears the index.
        /// </summary>
        public void Clear() => RemoveRange(0);

        public int RemoveAll(Func<T, bool> predicate) {
            predicate.IsNotNull(nameof(predicate));

            return this.RemoveAllOfType(predicate);
        }

        void System.Collections.IList.Remove(object value) {
            if (value is T item) {
                Remove(item);
                return;
            }

            // A non-T argument is removed as a range only when it is an IReadOnlyArray. Other
            // values are ignored.
            if (value is IReadOnlyArray readOnly) {
                RemoveRange(readOnly.ToReadOnly<T>());
            }
        }

        public void RemoveAt(int index) => RemoveRange(index, 1);

        int IIndexedList.RemoveRange(IReadOnlyArray items) => RemoveRange(items.ToReadOnly<T>());

        /// <summary>
        /// Removes every item from startIndex to the end and returns how many were removed, or 0
        /// when there is nothing to remove or the builder refuses.
        /// </summary>
        public int RemoveRange(int startIndex) {
            var removeCount = Count;

            if (removeCount == 0) {
                return 0;
            }

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                // The count read before the lock only served as a quick empty check. It is
                // recomputed under the lock against the live Count. For example, with Count 5 and
                // startIndex 2, removeCount is 3.
                removeCount = Count - startIndex;

                if (removeCount == 0) {
                    return 0;
                }

                builder = CreateBuilder();

                if (!builder.RemoveRange(startIndex, removeCount)) {
                    return 0;
                }

                var didRemoveAll = startIndex == 0;

                OnChanging(builder, didRemoveAll: didRemoveAll);
            }

            OnChanged(builder);
            return removeCount;
        }

        public int RemoveRange(int startIndex, int count) {
            if (count == 0 || Count == 0) {
                return 0;
            }

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                if (!builder.RemoveRange(startIndex, count)) {
                    return 0;
                }

                // Count still reflects the old snapshot here. For example, with 5 items,
                // RemoveRange(0, 5) sets didRemoveAll and clears the index.
                var didRemoveAll = startIndex == 0 && count == Count;

                OnChanging(builder, didRemoveAll: didRemoveAll);
            }

            OnChanged(builder);
            // The result is the requested count once the builder accepts the removal, not a count
            // taken from the change set.
            return count;
        }

        public int RemoveRange(IReadOnlyArray<T> items) {
            items.IsNotNull(nameof(items));

            if (items.Count == 0 || Count == 0) {
                return 0;
            }

            ReadOnlyArrayBuilder<T> builder;
            CollectionChanges<T> changes;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                var indices = new List<int>();

                // Every occurrence of every listed item is collected through IndicesOf, so an item
                // present three times contributes three indices.
                foreach (var item in items) {
                    indices.AddRange(IndicesOf(item));
                }

                if (indices.Count == 0 || !builder.RemoveIndices(indices.ToReadOnly())) {
                    return 0;
                }

                OnChanging(builder);
            }

            OnChanged(builder);

            // The number returned comes from the change set's Removed list, which
            // CollectionChanges builds after removing redundancies, rather than from the number of
            // indices collected.
            builder.ToReadOnly(out changes);
            return changes.Removed.Count;
        }

        public bool RemoveLast(T item) {
            if (Count == 0) {
                return false;
            }

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                // LastIndexOf comes from the index, so only the final occurrence is removed.
                var index = LastIndexOf(item);

                if (index < 0 || !builder.RemoveRange(index, 1)) {
                    return false;
                }

                OnChanging(builder);
            }

            OnChanged(builder);
            return true;
        }

        public bool Remove(T item) {
            if (Count == 0) {
                return false;
            }

            ReadOnlyArrayBuilder<T> builder;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                // IndexOf comes from the index, so only the first occurrence is removed.
                var index = IndexOf(item);

                if (index < 0 || !builder.RemoveRange(index, 1)) {
                    return false;
                }

                OnChanging(builder);
            }

            OnChanged(builder);
            return true;
        }

        public int RemoveAll(T item) {
            if (Count == 0) {
                return 0;
            }

            ReadOnlyArrayBuilder<T> builder;
            CollectionChanges<T> changes;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                var indices = IndicesOf(item);

                if (indices.Count == 0 || !builder.RemoveIndices(indices.ToReadOnly())) {
                    return 0;
                }

                OnChanging(builder);
            }

            OnChanged(builder);

            builder.ToReadOnly(out changes);
            return changes.Removed.Count;
        }

        /// <summary>
        /// Removes every item that is a TRemove and passes the predicate. A null predicate matches
        /// every TRemove. Null entries never match, because an is-pattern fails on null.
        /// </summary>
        public int RemoveAllOfType<TRemove>(Func<TRemove, bool> predicate = null) where TRemove : T {
            if (Count == 0) {
                return 0;
            }

            ReadOnlyArrayBuilder<T> builder;
            CollectionChanges<T> changes;

            using (TimedLocker.Lock(SyncRoot)) {
                builder = CreateBuilder();

                predicate ??= t => true;

                var indices = new List<int>();

                var i = 0;

                // The builder is enumerated under the lock, so i is each item's position in the
                // content being edited.
                foreach (var item in builder) {
                    if (item is TRemove tremove) {
                        if (predicate(tremove)) {
                            indices.Add(i);
                        }
                    }
                    i++;
                }

                if (indices.Count == 0 || !builder.RemoveIndices(indices.ToReadOnly())) {
                    return 0;
                }

                OnChanging(builder);
            }

            OnChanged(builder);

            builder.ToReadOnly(out changes);
            return changes.Removed.Count;
        }
        #endregion

        #region IIndexedList
        /// <summary>
        /// Sorted means only that a Sorter is set. It does not check the current order.
        /// </summary>
        public bool IsSorted => Sorter != null;
        #endregion

        #region IEnumerable
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => ((System.Collections.IEnumerable)ReadOnly).GetEnumerator();
        #endregion

        #region IReadOnlyIndexedList<T>
        /// <summary>
        /// ReadOnly is the published snapshot. Only OnChanging assigns it, under the lock, through
        /// Notifier.SetProperty with the property name.
        /// </summary>
        public IReadOnlyArray<T> ReadOnly {
            get => _readOnly;
            private set => Notifier.SetProperty(ref _readOnly, value, nameof(ReadOnly));
        }
        #endregion

        #region IReadOnlyIndexedList
        IReadOnlyArray IHasReadOnly.ReadOnly => ReadOnly;

        /// <summary>
        /// Reuses the non-generic snapshot's conversion to project the items to a reference type
        /// TResult.
        /// </summary>
        public IReadOnlyArray<TResult> ToReadOnly<TResult>() where TResult : class => ((IReadOnlyArray)ReadOnly).ToReadOnly<TResult>();
        #endregion

        #region System.Collections.ICollection
        public void CopyTo(Array array, int index) => ReadOnly.CopyTo(array, index);
        #endregion

        #region ICollection<T>
        /// <summary>
        /// Copying always starts at the first item of the snapshot. index is the destination offset
        /// in array.
        /// </summary>
        public void CopyTo(T[] array, int index, int count) => ReadOnly.CopyTo(0, array, index, count);

        public bool Contains(object value) {
            if (value == null) {
                // A null argument can never match when T is a value type. For a reference T, the
                // object overload of IndexOf looks up a null T.
                if (typeof(T).IsValueType) {
                    return false;
                }
                return IndexOf((object)null) != -1;
            }

            if (value is T item) {
                return Contains(item);
            }

            return false;
        }

        public virtual bool Contains(T item) => IndexOf(item) != -1;

        public void CopyTo(T[] array, int index) {
            // The snapshot is read once so that the count and the copied items come from the same
            // state.
            var readOnly = ReadOnly;
            readOnly.CopyTo(0, array, index, readOnly.Count);
        }
        #endregion

        #region IReadOnlyCollection<T>
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ReadOnly.GetEnumerator();
        #endregion

        #region IList<T>
        /// <summary>
        /// The first read of Index runs the factory given to the constructor.
        /// </summary>
        public override ListIndex<T> Index => _index.Value;

        public int IndexOf(object value) {
            if (value is T item) {
                return IndexOf(item);
            }

            // null is never a T for the is-pattern, so a null argument with a reference T is cast
            // and looked up explicitly.
            if (value == null && !typeof(T).IsValueType) {
                return IndexOf((T)value);
            }

            return -1;
        }

        /// <summary>
        /// All lookups go through the index, so IndexOf, LastIndexOf and IndicesOf depend on how
        /// the index factory compares items.
        /// </summary>
        public int IndexOf(T item) => Index.IndexOf(item);

        public int LastIndexOf(T item) => Index.LastIndexOf(item);

        public IReadOnlyArray<int> IndicesOf(T item) => Index.IndicesOf(item);
        #endregion


        #region Fields
        private Comparison<T> _sorter;
        private IReadOnlyArray<T> _readOnly;

        private readonly Lazy<ListIndex<T>> _index;
        #endregion

        #region ReadOnly Array Builder Internal
        /// <summary>
        /// A builder that sends its matching, set, insert and insertable-item decisions back to the
        /// owning list. Overrides in subclasses of IndexedList therefore apply to every builder
        /// edit.
        /// </summary>
        private class ReadOnlyArrayBuilderInternal<TBuilder> : ReadOnlyArrayBuilder<TBuilder> {
            public ReadOnlyArrayBuilderInternal(IndexedList<TBuilder> source) : base(source) {
                _source = source;
            }

            protected override bool ItemsMatch(TBuilder x, TBuilder y) => _source.ItemsMatch(x, y);

            protected override bool CanSetItem(TBuilder item, int index) => _source.CanSetItem(item, index);

            protected override bool CanInsertItem(TBuilder item, int index) => _source.CanInsertItem(item, index);

            /// <summary>
            /// The builder passes itself as allItems, so the insert filter sees the content being
            /// edited rather than the published snapshot.
            /// </summary>
            protected override IReadOnlyArray<TBuilder> GetInsertableItems(IReadOnlyArray<TBuilder> items, int index) =>
                _source.GetInsertableItems(items, index, this);

            /// <summary>
            /// IsSorted is read from the list, so the builder sees whether a Sorter is set.
            /// </summary>
            public override bool IsSorted => _source.IsSorted;

            private readonly IndexedList<TBuilder> _source;
        }
        #endregion
    }

    /// <summary>
    /// Turns a raw list of item changes into a change set with per-kind lists of added, removed and
    /// re-indexed items.
    /// </summary>
    public class CollectionChanges<T> : CollectionChanges, ICollectionChanges<T>, IEnumerable<ItemChange<T>> {
        public CollectionChanges(IReadOnlyCollection<ItemChange<T>> changes) {
            List<T>
                added = [],
                removed = [],
                indexChanged = [];

            // Redundancies are stripped before bucketing, so Changes and the three per-kind lists
            // all describe the same reduced set.
            var result = RemoveRedundancies(changes);

            foreach (var change in result) {
                switch (change.Change) {
                    case ItemChange.ItemChangeType.Remove:
                        removed.Add(change.Item);
                        break;
                    case ItemChange.ItemChangeType.Add:
                        added.Add(change.Item);
                        break;
                    case ItemChange.ItemChangeType.ChangeIndex:
                        indexChanged.Add(change.Item);
                        break;
                    // A change type other than Remove, Add or ChangeIndex throws
                    // ArgumentOutOfRangeException.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            base.Changes = result.ToReadOnly();
            base.Added = new ReadOnlyArray<T>(added, true);
            base.Removed = new ReadOnlyArray<T>(removed, true);
            base.IndexChanged = new ReadOnlyArray<T>(indexChanged, true);
        }

        /// <summary>
        /// Creates an empty change set whose four arrays are all empty, never null.
        /// </summary>
        public CollectionChanges() {
            base.Changes = ReadOnlyArray<ItemChange<T>>.Empty;
            base.Added = ReadOnlyArray<T>.Empty;
            base.Removed = ReadOnlyArray<T>.Empty;
            base.IndexChanged = ReadOnlyArray<T>.Empty;
        }

        /// <summary>
        /// The base properties hold the generic arrays assigned by the constructors, so these casts
        /// recover the typed views.
        /// </summary>
        public new IReadOnlyArray<ItemChange<T>> Changes => (IReadOnlyArray<ItemChange<T>>)base.Changes;

        public new IReadOnlyArray<T> Added => (IReadOnlyArray<T>)base.Added;

        public new IReadOnlyArray<T> Removed => (IReadOnlyArray<T>)base.Removed;

        public new IReadOnlyArray<T> IndexChanged => (IReadOnlyArray<T>)base.IndexChanged;

        public IEnumerator<ItemChange<T>> GetEnumerator() => Changes.GetEnumerator();

        IEnumerator<ItemChange> IEnumerable<ItemChange>.GetEnumerator() => Changes.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => ((System.Collections.IEnumerable)Changes).GetEnumerator();
    }
}
