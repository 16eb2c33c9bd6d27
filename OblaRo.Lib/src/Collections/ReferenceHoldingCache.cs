/*
 * Keeps cached items alive by taking a reference on each item as it enters the cache and releasing
 * it as it leaves, so each add is paired with one remove.
 */
namespace OblaRo.Collections
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    using OblaRo.Extensions;

    public class ReferenceHoldingCache<TItem> : Cache<TItem>
        where TItem : IReferenceCounter
    {
        public ReferenceHoldingCache(TryGetCacheKeyDelegate<TItem> tryGetCacheKey) : base(tryGetCacheKey)
        {
        }

        protected override void OnItemsAdded(IReadOnlyList<TItem> added)
        {
            added.Foreach(i => i.AddReference(CancellationToken.None));
            base.OnItemsAdded(added);
        }

        protected override void OnItemsRemoved(IReadOnlyList<TItem> removed)
        {
            // The base handling runs before the reference is dropped, so it still sees live items.
            base.OnItemsRemoved(removed);
            removed.Foreach(i => i.RemoveReference());
        }
    }
}
