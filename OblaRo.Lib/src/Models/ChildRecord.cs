/*
 * Provides a base for records owned by a parent, plus extension methods that navigate between
 * siblings. The base keeps the parent reference, copies the parent's primary key into
 * ParentPrimaryKey, and serializes DisplayOrder. The extensions find a child's position in its
 * parent's Children list, loading the children from the repository once if the child is missing.
 * Siblings are fetched either by position through that list, with GetChildAt querying and caching
 * one missing slot at a time, or straight from the database by parent key and display order. A
 * child without a parent is required to be a Notebook and is treated as having no siblings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Models
{
    [Serializable]
    public abstract class ChildRecord<TSelf, TParent> : CaseRecord<TSelf>, IChildRecord<TSelf, TParent>
        where TSelf : ChildRecord<TSelf, TParent>, new()
        where TParent : class, IParentRecord
    {
        private TParent _parent;
        private int _displayOrder;

        /// <summary>
        /// Kept in step with the parent by SetParentInternal, so the key survives when only the
        /// key, not the parent object, is persisted.
        /// </summary>
        public abstract int ParentPrimaryKey { get; set; }

        public override void CopyTo(TSelf destination, bool doNotCopyPrimaryKey, bool deepCopy)
        {
            base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
            // The parent reference is shared rather than cloned, whatever deepCopy says, and the
            // assignment goes through SetParentInternal so the destination's ParentPrimaryKey
            // follows the parent.
            destination.Parent = Parent;
        }

        protected virtual bool SetParentInternal(TParent parent)
        {
            // TParent is a reference type, so this is reference equality; reassigning the same
            // parent raises no notification and returns false.
            if (_parent == parent) return false;

            _parent = parent;
            // Clearing the parent leaves ParentPrimaryKey at its old value.
            if (parent != null)
                ParentPrimaryKey = parent.PrimaryKey;

            OnPropertyChanged(nameof(Parent));
            return true;
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            // Registered under this generic base type with a default of 0, so derived records
            // serialize DisplayOrder without declaring it.
            fields.ForType<ChildRecord<TSelf, TParent>>()
                .Add(nameof(DisplayOrder), r => r.DisplayOrder, (r, v) => r.DisplayOrder = v, 0);
        }

        public int DisplayOrder
        {
            get => _displayOrder;
            set => Notifier.SetProperty(ref _displayOrder, value);
        }

        public TParent Parent
        {
            get => _parent;
            set => SetParentInternal(value);
        }

        IParentRecord IChildRecord.Parent
        {
            get => Parent;
            // A parent of the wrong type throws InvalidCastException here; null passes the cast
            // and clears the parent.
            set => Parent = (TParent)value;
        }

        IParent IChild.Parent
        {
            get => Parent;
            set => Parent = (TParent)value;
        }

        IParent IHasParent.Parent => Parent;

        public override bool HasParent => Parent != null;

        /// <summary>
        /// Derived records that allow moving to another parent override this.
        /// </summary>
        public virtual bool CanBeReparented => false;
    }

    public static class ChildRecordExtensions
    {
        public static async Task<bool> HasNextSibling(this IChildRecord child, IRepository repo)
        {
            if (child == null)
                return false;

            IParentRecord parent = child.Parent;
            if (parent == null)
            {
                // Only a Notebook may lack a parent; for any other record the guard reports a
                // broken hierarchy.
                Guard.IsOfType<Notebook>(child, "child");
                return false;
            }

            int index = await child.GetChildIndex(repo);
            // With ChildCount 4, index 2 gives 2 < 3, which is true, and the last index 3 gives
            // false.
            return index < parent.ChildCount - 1;
        }

        public static async Task<bool> HasPreviousSibling(this IChildRecord child, IRepository repo)
        {
            if (child == null)
                return false;

            if (child.Parent == null)
            {
                Guard.IsOfType<Notebook>(child, "child");
                return false;
            }

            int index = await child.GetChildIndex(repo);
            // The first child, at index 0, has no previous sibling.
            return index > 0;
        }

        public static async Task<int> GetChildIndex(this IChildRecord child, IRepository repo)
        {
            if (child == null) return -1;

            if (child.Parent is { } parent)
            {
                // Matching is by equivalence rather than reference, so a freshly loaded copy of
                // the same record is still found.
                int index = parent.Children.ReadOnly.IndexOfEquivalent(child);
                // Children are loaded at most once here: after HasLoadedChildren is true, a second
                // miss does not trigger another load.
                if (index < 0 && !parent.HasLoadedChildren)
                {
                    await parent.LoadChildren(repo);
                    index = parent.Children.ReadOnly.IndexOfEquivalent(child);
                }
                // A child that cannot be found returns -1 with a warning rather than throwing.
                if (index < 0) { Log.Warning("Cannot determine child index.", Feature.Record_State); }
                return index;
            }

            Guard.IsOfType<Notebook>(child, "child");
            return -1;
        }

        public static async Task<IChildRecord> GetChildAt(this IParentRecord parent, int index, IRepository repo)
        {
            IChildRecordList? children = parent.Children;
            int count = parent.ChildCount;
            // The range check uses ChildCount, which can exceed the number of entries already held
            // in Children, so the list may be only partly filled. For example, ChildCount 10 with
            // 4 cached entries still accepts index 6.
            if (index < 0 || index > count - 1)
            {
                string message = $"Child index {index} is out of range of count ({count}).";
                var exception = new ArgumentOutOfRangeException(nameof(index), message);
                Guard.Throw(exception);
                return null;
            }

            if (index < children.Count)
            {
                // A slot can exist but hold a null placeholder from earlier padding; in that case
                // the lookup falls through to the database query.
                if (children[index] is IChildRecord childRecord)
                {
                    return childRecord;
                }
            }

            IChildSource source = repo.GetChildSource(parent);
            // Fetches exactly the index-th child of this parent, bypassing the record cache.
            var range = new RecordRange
            {
                Filter = new ParentKeyFilter(source, parent.PrimaryKey),
                MaxCount = 1,
                Skip = index,
                IgnoreCache = true,
            };

            // Query database only
            var record = (await source.SelectRecords(range)).FirstOrDefault() as IChildRecord;

            if (record != null)
            {
                using TimedLocker @lock = TimedLocker.Lock(parent.Children.SyncRoot);

                // Re-check.
                children = parent.Children;
                count = parent.ChildCount;
                if (index < 0 || index > count - 1)
                {
                    string message = $"Child index {index} is out of range of count ({count}).";
                    var exception = new ArgumentOutOfRangeException(nameof(index), message);
                    Guard.Throw(exception);
                    return null;
                }

                // The list is padded with nulls up to ChildCount so the index can be assigned.
                // With count 10 and 4 entries, 6 null slots are appended and slot 6 is then filled
                // with the fetched record.
                if (children.Count < count)
                {
                    var replacementArray = new ReadOnlyArray<IChildRecord?>(new IChildRecord?[count - children.Count], true);
                    parent.Children.AddRange(replacementArray);
                }

                ((IList)parent.Children)[index] = record;
            }

            return record;
        }

        public static async Task<IChildRecord> GetNextSibling(this IChildRecord child, IRepository repo, bool doNotUseCache = false)
        {
            try
            {
                // The uncached path ignores list positions: it returns the first child of the same
                // parent whose DisplayOrder is greater than this one's, taken in ascending display
                // order.
                if (doNotUseCache)
                {
                    int parentPrimaryKey = child.ParentPrimaryKey;
                    int displayOrder = child.DisplayOrder;
                    var source = repo.GetSource(child as IRecord) as IChildSource;
                    Guard.IsNotNull(source, nameof(source));
                    var range = new RecordRange
                    {
                        Filter = new RecordFilterList(RecordFilterCombineMethod.And,
                            new ParentKeyFilter(source, parentPrimaryKey),
                            new DisplayOrderFilter(FilterOperator.GreaterThan, displayOrder)),
                        Order = RecordOrder.ByDisplayOrder(),
                        MaxCount = 1
                    };
                    return (await source.SelectRecords(range)).FirstOrDefault() as IChildRecord;
                }
                else
                {
                    int index = await child.GetChildIndex(repo);
                    IParentRecord parent = child?.Parent;
                    // A next sibling exists only for indexes 0 to ChildCount-2, which also rules
                    // out -1 for a child that was not found. With 5 children, index 3 leads to
                    // GetChildAt(4) and index 4 returns null.
                    if (parent == null || !index.IsBetween(0, parent.ChildCount - 2)) return null;
                    return await parent.GetChildAt(index + 1, repo);
                }
            }
            catch (ArgumentOutOfRangeException) { }
            return null;
        }

        public static async Task<IChildRecord> GetPreviousSibling(this IChildRecord child, IRepository repo, bool doNotUseCache = false)
        {
            try
            {
                if (doNotUseCache)
                {
                    int parentPrimaryKey = child.ParentPrimaryKey;
                    int displayOrder = child.DisplayOrder;
                    var source = repo.GetSource(child as IRecord) as IChildSource;
                    Guard.IsNotNull(source, nameof(source));
                    var range = new RecordRange
                    {
                        Filter = new RecordFilterList(RecordFilterCombineMethod.And,
                            new ParentKeyFilter(source, parentPrimaryKey),
                            new DisplayOrderFilter(FilterOperator.LessThan, displayOrder)),
                        Order = RecordOrder.ByDisplayOrder(true),
                        MaxCount = 1
                    };
                    return (await source.SelectRecords(range)).FirstOrDefault() as IChildRecord;
                }
                else
                {
                    int index = await child.GetChildIndex(repo);
                    IParentRecord parent = child?.Parent;
                    // A previous sibling exists only for indexes 1 to ChildCount-1.
                    if (parent == null || !index.IsBetween(1, parent.ChildCount - 1)) return null;
                    return await parent.GetChildAt(index - 1, repo);
                }
            }
            catch (ArgumentOutOfRangeException) { }
            return null;
        }

        /// <summary>
        /// The typed overloads below delegate to the untyped versions and cast the result; null
        /// stays null, and a record of another type throws InvalidCastException.
        /// </summary>
        public static async Task<TChild> GetChildAt<TChild, TParent>(this ParentRecord<TParent, TChild> parent, int index, IRepository repo)
            where TChild : class, IChildRecord<TChild, TParent>, new()
            where TParent : ParentRecord<TParent, TChild>, new()
        {
            return (TChild)await ((IParentRecord)parent).GetChildAt(index, repo);
        }

        public static async Task<TChild> GetNextSibling<TChild, TParent>(this TChild child, IRepository repo)
            where TChild : class, IChildRecord<TChild, TParent>
            where TParent : class, IParentRecord
        {
            return (TChild)await ((IChildRecord)child).GetNextSibling(repo);
        }

        public static async Task<TChild> GetPreviousSibling<TChild, TParent>(this TChild child, IRepository repo)
            where TChild : class, IChildRecord<TChild, TParent>
            where TParent : class, IParentRecord
        {
            return (TChild)await ((IChildRecord)child).GetPreviousSibling(repo);
        }
    }
}
